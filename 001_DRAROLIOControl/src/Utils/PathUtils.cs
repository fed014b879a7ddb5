using System;
using System.IO;

namespace DRAROLIO.Control.Utils
{
    public static class PathUtils
    {
        /// <summary>
        /// The folder under the program's folder in the user's local application data, created
        /// when missing.
        /// </summary>
        public static string EnsureApplicationPath(string folder)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROLIO.Control", folder);
            return Directory.CreateDirectory(path).FullName;
        }
    }
}
