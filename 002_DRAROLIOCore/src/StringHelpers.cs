using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DRAROLIO.Core
{
    public static class StringHelpers
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return String.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The value, or the alternative when the value is null or empty.
        /// </summary>
        public static string IsNullOrEmptyThen(this string value, string alternative)
        {
            return String.IsNullOrEmpty(value) ? alternative : value;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text.
        /// </summary>
        public static byte[] Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }

        /// <summary>
        /// SHA-1 of the UTF-8 text.
        /// </summary>
        public static byte[] Hash2(string value)
        {
            using (var sha = SHA1.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }

        /// <summary>
        /// Removes the accents of the text ("canción" becomes "cancion").
        /// </summary>
        public static string AccentFold(string value)
        {
            if (value == null) return null;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Keeps letters, digits, '_', '-' and '.'.
        /// </summary>
        public static string RemoveSpecialCharacters(string value)
        {
            return value == null ? null : Regex.Replace(value, @"[^\p{L}\p{Nd}_\-\.]", "");
        }

        /// <summary>
        /// Keeps letters, digits, '_', '-', '.' and spaces.
        /// </summary>
        public static string RemoveSpecialCharactersWithoutSpace(this string value)
        {
            return value == null ? null : Regex.Replace(value, @"[^\p{L}\p{Nd}_\-\. ]", "");
        }

        public static bool ValidateEmail(this string value)
        {
            return !String.IsNullOrEmpty(value) &&
                Regex.IsMatch(value.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }
}
