// Stand-in for MvvmCross: the static entry point to the IoC container.
using MvvmCross.IoC;

namespace MvvmCross
{
    /// <summary>
    /// Holds the one IoC container of the process.
    /// </summary>
    public static class Mvx
    {
        public static IMvxIoCProvider IoCProvider { get; } = new MvxIoCContainer();

        public static T Resolve<T>() where T : class => IoCProvider.Resolve<T>();
    }
}
