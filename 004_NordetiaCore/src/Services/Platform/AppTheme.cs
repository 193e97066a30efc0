/*
 * Theme returned by IPlatformServices.GetPreferredAppThemeMode; Light is the default value.
 */
namespace Nordetia.Core.Services.Platform
{
    public enum AppTheme
    {
        Light,
        Dark,
    }
}
