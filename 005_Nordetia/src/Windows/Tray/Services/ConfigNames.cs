namespace Nordetia.Windows.Tray.Services
{
    /// <summary>
    /// Names of the tray app's own configuration places.
    /// </summary>
    public static class ConfigNames
    {
        public static class RegistryKey
        {
            /// <summary>
            /// The key (under HKCU or HKLM) the installer and the app keep their values in; App
            /// reads the installed build from it too.
            /// </summary>
            public const string WindowsTray = @"Software\TorroTix\tagmyday";
        }
    }
}
