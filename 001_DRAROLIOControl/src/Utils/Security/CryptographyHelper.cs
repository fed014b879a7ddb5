using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DRAROLIO.Control.Utils.Security
{
    /// <summary>
    /// Keeps "user|password" in the application folder, encrypted with Windows data protection so
    /// that only the current Windows user can read it back.
    /// </summary>
    public static class CryptographyHelper
    {
        static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.CONFIG_FILE_NAME);

        public static void EncryptAndSaveCredentials(string user, string password)
        {
            var data = Encoding.UTF8.GetBytes(user + Constants.CONFIG_SEPARATOR + password);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Null when no credentials are saved.
        /// </summary>
        public static Task<string[]> DecryptCredentials()
        {
            return Task.Run(() =>
            {
                if (!File.Exists(FilePath))
                    return null;
                var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data).Split(new[] { Constants.CONFIG_SEPARATOR }, 2, StringSplitOptions.None);
            });
        }

        public static void DeleteSavedCredentials()
        {
            File.Delete(FilePath);
        }
    }
}
