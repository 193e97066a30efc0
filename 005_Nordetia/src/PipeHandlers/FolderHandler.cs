/*
 * Answers a pipe request asking whether a licensed feature is available. The payload must exactly
 * match one of three resource strings, and each one maps to a licensing feature. The license
 * manager, resolved from the MvvmCross IoC container, then decides which of two replies is sent.
 * An unrecognised payload is logged as an error and gets a third reply, without any license check.
 * All three replies use the same command name, resource 718.
 */
using PipeHandlers.Base;

namespace PipeHandlers
{
	internal class FolderHandler : PipeHandlerBase
	{
		private static NLog.ILogger logger;
		public override string CommandName
		{
			get { return StringTable.StringTable.GetResourceString(738); }
		}

		public override Nordetia.Windows.Ipc.PipeMessage HandleMessage(Nordetia.Windows.Ipc.PipeMessage message)
		{
			logger.Debug(StringTable.StringTable.GetResourceString(86186), message.ToString());
			string payload=message.Payload;
			Nordetia.Core.Services.Licensing.ILicenseManagerService licenseManager=MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Licensing.ILicenseManagerService>();
			Nordetia.Core.Services.Licensing.SupportedFeature feature;
			// The == comparison is ordinal and case-sensitive, so a payload differing only in case
			// or whitespace falls through to the error branch.
			if (payload == StringTable.StringTable.GetResourceString(86230))
			{
				feature=Nordetia.Core.Services.Licensing.SupportedFeature.CompleteLibraryMonitoring;
			}
			else if (payload == StringTable.StringTable.GetResourceString(86284))
			{
				feature=Nordetia.Core.Services.Licensing.SupportedFeature.AddLibrary;
			}
			else if (payload == StringTable.StringTable.GetResourceString(86308))
			{
				feature=Nordetia.Core.Services.Licensing.SupportedFeature.ExportMetadata;
			}
			else
			{
				logger.Error(StringTable.StringTable.GetResourceString(86342));
				return Nordetia.Windows.Ipc.PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			bool supported=licenseManager.IsFeatureSupported(feature);
			// The reply body is resource 86490 when the feature is supported and 86440 when it is
			// not; ImageListHandler also sends 86490 on success.
			return Nordetia.Windows.Ipc.PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), supported?StringTable.StringTable.GetResourceString(86490):StringTable.StringTable.GetResourceString(86440));
		}

		/// <summary>
		/// The static constructor sets the shared logger once, before HandleMessage can first run.
		/// </summary>
		static FolderHandler()
		{
			logger=NLog.LogManager.GetCurrentClassLogger();
		}
	}
}
