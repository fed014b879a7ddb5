using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace DRAROLIO.Control.Utils.UI
{
    /// <summary>
    /// People's photos are personal data: they are kept under rsc encrypted with Windows data
    /// protection for the current user, and decrypted only to be shown.
    /// </summary>
    public static class ImageHelper
    {
        static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// WPF downloads the image itself and shows it when it arrives. Null for an empty url.
        /// </summary>
        public static Task<BitmapImage> GetBitmapImageFromUrl(string url)
        {
            return Task.FromResult(string.IsNullOrEmpty(url) ? null : new BitmapImage(new Uri(url)));
        }

        public static async Task<byte[]> GetEncryptedImageFromURLAsync(string url, CancellationToken ct)
        {
            using (var response = await http.GetAsync(url, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var image = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return ProtectedData.Protect(image, null, DataProtectionScope.CurrentUser);
            }
        }

        public static byte[] GetEncryptedImageFromURLAsyncNo(string url, CancellationToken ct)
        {
            return Core.AsyncHelpers.RunSync(() => GetEncryptedImageFromURLAsync(url, ct));
        }

        public static Task<System.Drawing.Image> GetEncryptedImage(string path)
        {
            return Task.Run(() =>
            {
                var image = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                return System.Drawing.Image.FromStream(new MemoryStream(image));
            });
        }
    }
}
