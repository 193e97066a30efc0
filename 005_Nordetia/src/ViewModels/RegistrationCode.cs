/*
 * Checks that a registration code is five groups of four characters from a fixed alphabet, joined
 * by hyphens.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Nordetia.Core;
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.ViewModels
{
    public class RegistrationCode
    {
        public const string RegistrationCodeDelimiter = "-";
        public const string RegistrationCodeValidCharacters = "ABCDEFGHJKLMNPQRTUVWXYZ1234567890";

        /// <summary>
        /// The pattern is anchored with ^ and $, so extra text fails, and it is case-sensitive, so
        /// lowercase letters fail; "ABCD-1234-EFGH-5678-JKLM" matches.
        /// </summary>
        public static readonly string RegistrationCodeValidationPattern =
            string.Format("^[{0}]{{4}}{1}[{0}]{{4}}{1}[{0}]{{4}}{1}[{0}]{{4}}{1}[{0}]{{4}}$", RegistrationCodeValidCharacters, RegistrationCodeDelimiter);
        
        public static readonly Regex RegistrationCodeValidator = new Regex(RegistrationCodeValidationPattern);

        public static bool IsValid(string registrationCode)
        {
            // The null or whitespace check runs first so null never reaches IsMatch, which throws
            // ArgumentNullException on null.
            var isValid = !String.IsNullOrWhiteSpace(registrationCode) && RegistrationCodeValidator.IsMatch(registrationCode);
            return isValid;
        }
    }
}
