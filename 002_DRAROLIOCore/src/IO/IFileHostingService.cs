/*
 * Declares a file store addressed by path strings: saving, reading, URLs, deletion, existence
 * checks, listing, moving, copying and safe names. Most operations come as a synchronous and an
 * awaitable pair with the same parameters and defaults. Copy has only a synchronous form, and
 * CopyFolder only an awaitable one.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DRAROLIO.Core.IO
{
    public interface IFileHostingService
    {
        /// <summary>
        /// Every optional flag defaults to false, so a call with only a path and a stream sets none
        /// of them; the string returned is the implementation's to define.
        /// </summary>
        string SaveFile(string filePath, Stream fileContents, bool isPublic = false, bool append = false, bool renameIfExists = false, bool ignoreNameSafe = false);

        Task<string> SaveFileAsync(string filePath, Stream fileContents, bool isPublic = false, bool append = false, bool renameIfExists = false, bool ignoreNameSafe = false);

        Stream GetFile(string filePath);

        Task<Stream> GetFileAsync(string filePath);

        /// <summary>
        /// Unlike the other flags, expires defaults to true, and replaceFilename to null.
        /// </summary>
        string GetUrl(string filePath, bool expires = true, bool attachment = false, string replaceFilename = null);

        string GetPublicUrl(string filePath);

        void Delete(string filePath);

        Task DeleteAsync(string filePath);

        void DeleteFolder(string folderPath);

        Task DeleteFolderAsync(string folderPath);

        List<string> GetFilesFolder(string folderPath);

        bool Exists(string filePath);

        bool ExistsFolder(string folderPath);

        string Move(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false);

        Task<string> MoveAsync(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false);

        string Copy(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false, bool ignoreNameSafe = false);

        Task CopyFolder(string folderPath, string destinationPath, bool isPublic = false, bool renameIfExists = false);

        string GetSafeFileName(string filePath, bool unique, bool ignoreNameSafe = false);

        Task<string> GetSafeFileNameAsync(string filePath, bool unique, bool ignoreNameSafe = false);
    }
}
