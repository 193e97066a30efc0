using System.Text.RegularExpressions;

namespace Nordetia.ViewModels
{
    public class RegistrationCode
    {
        // The following characters are allowed for RegistrationCodes.
        public const string RegistrationCodeValidCharacters = "ABCDEFGHJKLMNPQRTUVWXYZ1234567890";
        public const string RegistrationCodeDelimiter = "-";

        /// <summary>
        /// Five groups of five allowed characters joined by the delimiter, anchored at both ends,
        /// so "ABCDE-FGHJK-LMNPQ-RTUVW-XYZ12" matches while lowercase letters, extra groups or
        /// surrounding spaces do not.
        /// </summary>
        public static readonly string RegistrationCodeValidationPattern =
            $"^[{RegistrationCodeValidCharacters}]{{5}}{RegistrationCodeDelimiter}[{RegistrationCodeValidCharacters}]{{5}}{RegistrationCodeDelimiter}[{RegistrationCodeValidCharacters}]{{5}}{RegistrationCodeDelimiter}[{RegistrationCodeValidCharacters}]{{5}}{RegistrationCodeDelimiter}[{RegistrationCodeValidCharacters}]{{5}}$";

        public static readonly Regex RegistrationCodeValidator = new Regex(RegistrationCodeValidationPattern);

        /// <summary>
        /// Validates a registration code
        /// </summary>
        /// <param name="registrationCode">The registration code.</param>
        /// <returns>
        /// true if registrationCode is valid, false otherwise.
        /// </returns>
        public static bool IsValid(string registrationCode)
        {
            // Null and blank input return false here instead of reaching the regex, which would
            // throw on null.
            return !string.IsNullOrWhiteSpace(registrationCode) && RegistrationCodeValidator.IsMatch(registrationCode);
        }
    }
}
