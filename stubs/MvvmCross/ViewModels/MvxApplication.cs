// Stand-in for MvvmCross: the view-model-side application and its first screen.
using System.Threading.Tasks;
using MvvmCross.Navigation;

namespace MvvmCross.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();
    }

    /// <summary>Shows the first screen when the platform setup starts the app.</summary>
    public interface IMvxAppStart
    {
        Task StartAsync();
    }

    public class MvxApplication : IMvxApplication
    {
        /// <summary>Registers the services; the setup runs it once, before InitializeLastChance.</summary>
        public virtual void Initialize()
        {
        }

        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
        {
            Mvx.IoCProvider.RegisterSingleton<IMvxAppStart>(new MvxAppStart<TViewModel>());
        }
    }

    internal sealed class MvxAppStart<TViewModel> : IMvxAppStart where TViewModel : IMvxViewModel
    {
        public Task StartAsync()
        {
            return Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate<TViewModel>();
        }
    }
}
