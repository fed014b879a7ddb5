using System;
using System.Web;

namespace DRAROLIO.Core.Web
{
    public static class UrlUtils
    {
        /// <summary>
        /// An app-relative url ("~/x") becomes absolute against the current request when there is
        /// one; anything else comes back as it is.
        /// </summary>
        public static string ToAbsoluteUrl(string url)
        {
            var context = HttpContext.Current;
            if (url == null || !url.StartsWith("~") || context == null)
            {
                return url;
            }

            var request = context.Request.Url;
            return new Uri(request, VirtualPathUtility.ToAbsolute(url, context.Request.ApplicationPath)).ToString();
        }

        /// <summary>
        /// The client's address: the first of X-Forwarded-For, else UserHostAddress.
        /// </summary>
        public static string GetClientIpAddress(this HttpRequest request)
        {
            var forwarded = request.Headers["X-Forwarded-For"];
            if (!StringHelpers.IsNullOrEmpty(forwarded))
            {
                return forwarded.Split(',')[0].Trim();
            }
            return request.UserHostAddress;
        }
    }
}
