using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace DRAROLIO.Core.IO
{
    /// <summary>
    /// Stores files under a single root folder on local disk; every path passed in is taken
    /// relative to that root.
    /// </summary>
    public class FileSystemHostingService : IFileHostingService
    {
        private string rootPath;

        public FileSystemHostingService()
            : this(null)
        {
        }

        /// <summary>
        /// A null or empty root falls back to the configured Files/RootPath, then to a fixed drive
        /// folder. A relative root is mapped through the current web request, or outside a request
        /// taken from the application's folder.
        /// </summary>
        public FileSystemHostingService(string rootPath)
        {
            var p = rootPath;
            if (string.IsNullOrEmpty(p))
            {
                var filesRoot = Config.GetValue("Files", "RootPath");
                p = string.IsNullOrEmpty(filesRoot) ? "C:\\Archivos" : filesRoot;
            }

            this.rootPath = Path.IsPathRooted(p) ? p : HttpContext.Current?.Server.MapPath(p) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
        }

        public string SaveFile(string filePath, Stream fileContents, bool isPublic = false, bool append = false, bool renameIfExists = false, bool ignoreNameSafe = false)
        {
            // Renaming is skipped when appending, because appending must write into the existing
            // file rather than a fresh one.
            var f = renameIfExists && !append ? GetSafeFileName(filePath) : filePath;
            var p = ResolvePath(f);
            var directory = Path.GetDirectoryName(p);
            // Missing folders are created first so that FileStream does not fail on a new
            // subfolder.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            using (var writer = new FileStream(p, append ? FileMode.Append : FileMode.Create))
            {
                fileContents.CopyTo(writer);
            }

            // Returns the name actually used, which can differ from the requested one when
            // renameIfExists picked a free name.
            return f;
        }

        public async Task<Stream> GetFileAsync(string filePath)
        {
            var p = ResolvePath(filePath);
            // The caller owns the returned stream and must dispose it, since it holds the file
            // open for reading, which other readers share.
            return new FileStream(p, FileMode.Open, FileAccess.Read);
        }

        public Stream GetFile(string filePath)
        {
            var p = ResolvePath(filePath);
            return new FileStream(p, FileMode.Open, FileAccess.Read);
        }

        public string GetUrl(string filePath, bool expires = true, bool attachment = false, string replaceFilename = null)
        {
            throw new NotImplementedException();
        }

        public string GetPublicUrl(string filePath)
        {
            throw new NotImplementedException();
        }

        public void Delete(string filePath)
        {
            var f = ResolvePath(filePath);
            File.Delete(f);
        }

        public bool Exists(string filePath)
        {
            var p = ResolvePath(filePath);
            return File.Exists(p);
        }

        public string Move(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false)
        {
            var filename = Path.GetFileName(filePath);
            var f = renameIfExists ? GetSafeFileName(destinationPath) : destinationPath;
            // File.Move throws if the destination already exists, so without renameIfExists the
            // destination must be free. A missing destination folder is created, as in SaveFile.
            var destination = ResolvePath(f);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Move(ResolvePath(filePath), destination);
            return f;
        }

        public async Task<string> MoveAsync(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false)
        {
            var result = Move(filePath, destinationPath, isPublic, renameIfExists);
            return await Task.FromResult(result);
        }

        public string Copy(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false, bool ignoreNameSafe = false)
        {
            var filename = Path.GetFileName(filePath);
            var f = renameIfExists ? GetSafeFileName(destinationPath) : destinationPath;
            var destination = ResolvePath(f);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(ResolvePath(filePath), destination);
            return f;
        }

        /// <summary>
        /// Every public operation goes through this check. Relative segments such as ".." are
        /// collapsed before the prefix test, so a path cannot leave the root.
        /// </summary>
        private string ResolvePath(string filePath)
        {
            var combined = Path.Combine(rootPath, (filePath ?? string.Empty).TrimStart('/', '\\'));
            var root = Path.GetFullPath(rootPath.Length == 0 ? "." : rootPath);
            // The trailing separator stops a sibling folder sharing the same prefix (root "C:\A"
            // versus "C:\AB") from passing the check.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            var full = Path.GetFullPath(combined);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("The path is outside the storage root.");

            return full;
        }

        /// <summary>
        /// Adds _0, _1, ... before the extension until the name is free. For example, "docs\a.pdf"
        /// becomes "docs\a_0.pdf" when "a.pdf" exists.
        /// </summary>
        private string GetSafeFileName(string filePath)
        {
            var pathOnly = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(fileName);
            var filenameOnly = Path.GetFileNameWithoutExtension(fileName);
            var fileRenamed = filenameOnly;

            int i = 0;
            while (Exists($@"{pathOnly}\{fileRenamed}{extension}"))
                fileRenamed = string.Format("{0}_{1}", filenameOnly, i++);

            return $@"{pathOnly}\{fileRenamed}{extension}";
        }

        #region IStorageService Members

        public async Task<string> SaveFileAsync(string filePath, Stream fileContents, bool isPublic = false, bool append = false, bool renameIfExists = false, bool ignoreNameSafe = false)
        {
            // ignoreNameSafe is always passed as false here, whatever the caller gives.
            var result = SaveFile(filePath, fileContents, isPublic, append, renameIfExists, false);
            return await Task.FromResult(result);
        }

        public async Task DeleteAsync(string filePath)
        {
            Delete(filePath);
            await Task.FromResult(0);
        }

        /// <summary>
        /// Copies the folder's files and subfolders into destinationPath, creating it when missing.
        /// Each file goes through Copy, so an existing destination file throws unless
        /// renameIfExists is set.
        /// </summary>
        public async Task CopyFolder(string folderPath, string destinationPath, bool isPublic = false, bool renameIfExists = false)
        {
            var p = ResolvePath(folderPath);
            Directory.CreateDirectory(ResolvePath(destinationPath));

            foreach (var directory in Directory.GetDirectories(p))
            {
                var name = Path.GetFileName(directory);
                await CopyFolder($"{folderPath}/{name}", $"{destinationPath}/{name}", isPublic, renameIfExists);
            }

            foreach (var file in Directory.GetFiles(p))
            {
                var name = Path.GetFileName(file);
                Copy($"{folderPath}/{name}", $"{destinationPath}/{name}", isPublic, renameIfExists);
            }
        }

        public string GetSafeFileName(string filePath, bool unique, bool ignoreNameSafe = false)
        {
            var result = GetSafeFileNameAsync(filePath, unique, ignoreNameSafe).GetAwaiter().GetResult();
            return result;
        }

        /// <summary>
        /// Accent-folds the name, turns spaces into underscores and strips special characters,
        /// unless ignoreNameSafe keeps it. It always returns forward slashes, so "x\Año 1.pdf"
        /// becomes "x/Ano_1.pdf".
        /// </summary>
        public async Task<string> GetSafeFileNameAsync(string filePath, bool unique, bool ignoreNameSafe = false)
        {
            var pathOnly = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(fileName);
            var filenameOnly = Path.GetFileNameWithoutExtension(fileName);
            string fileNameSafe = ignoreNameSafe ? filenameOnly : StringHelpers.RemoveSpecialCharacters(StringHelpers.AccentFold(filenameOnly).Replace(" ", "_"));
            var fileRenamed = fileNameSafe;

            if (unique)
            {
                int i = 0;
                while (Exists($"{pathOnly}/{fileRenamed}{extension}"))
                    fileRenamed = string.Format("{0}_{1}", fileNameSafe, i++);
            }

            return pathOnly.Replace("\\", "/") + "/" + fileRenamed + extension;
        }

        /// <summary>
        /// Deletes the folder with everything in it. Like Delete, a missing folder is not an
        /// error.
        /// </summary>
        public void DeleteFolder(string folderPath)
        {
            var p = ResolvePath(folderPath);
            if (Directory.Exists(p))
                Directory.Delete(p, true);
        }

        public async Task DeleteFolderAsync(string folderPath)
        {
            DeleteFolder(folderPath);
            await Task.FromResult(0);
        }

        public bool ExistsFolder(string folderPath)
        {
            var p = ResolvePath(folderPath);
            return Directory.Exists(p);
        }

        /// <summary>
        /// The files directly in the folder, as paths relative to the root ("docs/a.pdf"), so
        /// they can be passed back to GetFile or Delete. Subfolders are not listed.
        /// </summary>
        public List<string> GetFilesFolder(string folderPath)
        {
            var p = ResolvePath(folderPath);
            var folder = (folderPath ?? string.Empty).TrimEnd('/', '\\');
            var files = new List<string>();
            foreach (var file in Directory.GetFiles(p))
                files.Add($"{folder}/{Path.GetFileName(file)}");

            return files;
        }

        #endregion IStorageService Members
    }
}
