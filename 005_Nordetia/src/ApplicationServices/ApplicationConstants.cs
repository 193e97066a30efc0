namespace Nordetia.ApplicationServices
{
    /// <summary>
    /// Fixed values the platform layer shows to the user.
    /// </summary>
    public static class ApplicationConstants
    {
        /// <summary>
        /// The support link offered with an unhandled-exception dialog.
        /// </summary>
        public const string REGISTRATION_URL = "https://photoapp.example/register";
    }
}
