/*
 * Configures the MvvmCross WPF startup for the app view model Nordetia.ViewModels.App, and gives
 * the window's content control a presenter that handles multiple regions. When the framework
 * reaches last-chance initialization, the base step runs first, and then the app's services are
 * registered in the IoC container. Some services are registered per resolve and others as
 * singletons that are built lazily. Between these registrations, the platform's local data folder
 * is read and handed to the database context factory.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Zejji.Entity;
using LicenseManagement;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using Startup;
using Nordetia.Core.Services.App;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Windows.Tray.Infrastructure;
using Nordetia.Windows.Tray.Ipc;
using Nordetia.Windows.Tray.Services;
using Nordetia.Windows.Tray.Services.Imaging;

namespace Nordetia.Windows.Tray
{
	internal class AppSetup : MvxWpfSetup<Nordetia.ViewModels.App>
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public AppSetup()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override IMvxWpfViewPresenter CreateViewPresenter(ContentControl contentControl)
		{
			// The multi-region presenter lets views be placed into named regions inside the
			// content control, not only into the window itself.
			return new MvxMultiRegionWpfViewPresenter(contentControl);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void InitializeFirstChance()
		{
			base.InitializeFirstChance();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void InitializeLastChance()
		{
			// The base call comes first so that the framework's own registrations are in place
			// before the ones added below.
			base.InitializeLastChance();
			IMvxIoCProvider iocProvider = Mvx.IoCProvider;
			iocProvider.RegisterType<IImageMetadataReader, WindowsImageMetadataReader>();
			iocProvider.RegisterType<IImageMetadataWriter, WindowsImageMetadataWriter>();
			iocProvider.RegisterType<IJpegImageConverter, JpegImageConverter>();
			// ExifToolService is registered per resolve under two interfaces, so each of these two
			// resolutions gets its own instance.
			iocProvider.RegisterType<IMetadataRepairService, ExifToolService>();
			iocProvider.RegisterType<IIfdMetadataWriterService, ExifToolService>();
			iocProvider.RegisterType<IHardwareIdentificationService, HardwareIdentificationService>();
			iocProvider.RegisterType<IPlatformRegistryService, PlatformRegistryService>();
			iocProvider.RegisterType<IWorkspaceViewStateManagerService, WorkspaceViewStateManagerService>();
			// Lazy singletons are built on the first resolve and then shared by every later
			// resolve.
			iocProvider.LazyConstructAndRegisterSingleton<IDirectoryEnumeratorService, FastDirectoryEnumerator>();
			iocProvider.LazyConstructAndRegisterSingleton<IDialogService, DialogService>();
			iocProvider.LazyConstructAndRegisterSingleton<INavigationUtilitiesService, NavigationUtilitiesService>();
			iocProvider.LazyConstructAndRegisterSingleton<IAppExecutionParametersService, AppExecutionParametersService>();
			iocProvider.LazyConstructAndRegisterSingleton<IPlatformServices, PlatformServices>();
			iocProvider.LazyConstructAndRegisterSingleton<IPipeServer, PipeServer>();
			// Resolving here builds the PlatformServices singleton at once, which is why its
			// registration has to come before this line.
			string localDataFolder = iocProvider.Resolve<IPlatformServices>().LocalDataFolder;
			// The cast to the concrete DbContextFactory exposes the DbFolderPath setter, which the
			// interface does not offer.
			DbContextFactory dbContextFactory = iocProvider.Resolve<IDbContextFactory>() as DbContextFactory;
			dbContextFactory.DbFolderPath = localDataFolder;
			iocProvider.LazyConstructAndRegisterSingleton<ILicenseManagerService, LicenseManager2>();
			iocProvider.RegisterType<ISubscriptionActivationService, SubscriptionActivationService>();
			iocProvider.RegisterType<IUpdateService, UpdateService>();
			iocProvider.RegisterType<IUserNotificationService, UserNotificationService>();
		}
	}
}
