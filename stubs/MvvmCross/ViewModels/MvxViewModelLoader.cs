// Stand-in for MvvmCross: builds view models through the IoC container and runs Prepare/Initialize.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using MvvmCross.Navigation.EventArguments;

namespace MvvmCross.ViewModels
{
    public interface IMvxViewModelLoader
    {
        IMvxViewModel LoadViewModel(MvxViewModelRequest request, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs = null);

        IMvxViewModel LoadViewModel<TParameter>(MvxViewModelRequest request, TParameter param, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs = null);
    }

    public class MvxViewModelLoader : IMvxViewModelLoader
    {
        public IMvxViewModel LoadViewModel(MvxViewModelRequest request, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs = null)
        {
            IMvxViewModel viewModel = Construct(request);
            viewModel.Prepare();
            StartInitialize(viewModel);
            return viewModel;
        }

        public IMvxViewModel LoadViewModel<TParameter>(MvxViewModelRequest request, TParameter param, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs = null)
        {
            IMvxViewModel viewModel = Construct(request);
            viewModel.Prepare();
            PrepareWithParameter(viewModel, param);
            StartInitialize(viewModel);
            return viewModel;
        }

        /// <summary>Runs Prepare and Initialize again on a view model that is navigated to as an instance.</summary>
        internal static void Reload(IMvxViewModel viewModel)
        {
            viewModel.Prepare();
            StartInitialize(viewModel);
        }

        private static IMvxViewModel Construct(MvxViewModelRequest request)
        {
            return request.ViewModelInstance
                ?? (IMvxViewModel)Mvx.IoCProvider.IoCConstruct(request.ViewModelType);
        }

        private static void PrepareWithParameter<TParameter>(IMvxViewModel viewModel, TParameter param)
        {
            if (viewModel is IMvxViewModel<TParameter> typed)
            {
                typed.Prepare(param);
                return;
            }

            // The view model may take a base type of the argument's static type.
            Type parameterInterface = viewModel.GetType().GetInterfaces().FirstOrDefault(i =>
                i.IsGenericType
                && i.GetGenericTypeDefinition() == typeof(IMvxViewModel<>)
                && (param == null ? !i.GenericTypeArguments[0].IsValueType : i.GenericTypeArguments[0].IsInstanceOfType(param)));
            if (parameterInterface == null)
            {
                throw new InvalidOperationException(viewModel.GetType().FullName + " takes no parameter of type " + typeof(TParameter).FullName);
            }

            try
            {
                parameterInterface.GetMethod(nameof(IMvxViewModel<object>.Prepare)).Invoke(viewModel, new object[] { param });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private static void StartInitialize(IMvxViewModel viewModel)
        {
            Task initialize = viewModel.Initialize();
            initialize?.ContinueWith(
                t => Trace.TraceError("{0}.Initialize failed: {1}", viewModel.GetType().Name, t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
