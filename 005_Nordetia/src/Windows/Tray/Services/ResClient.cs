namespace Nordetia.Windows.Tray.Services
{
    /// <summary>
    /// Reads the platform layer's named values (folder and file names, registry names, theme paths,
    /// log texts) from the application's own resources (Properties/Resources.resx).
    /// </summary>
    internal static class ResClient
    {
        /// <summary>
        /// A key the resources do not hold gives null, like ResourceManager.GetString.
        /// </summary>
        public static string GetResourceString(string key)
        {
            return global::Nordetia.Windows.Tray.Properties.Resources.ResourceManager.GetString(key, global::Nordetia.Windows.Tray.Properties.Resources.Culture);
        }
    }
}
