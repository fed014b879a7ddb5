/*
 * Stores files as objects in one S3 bucket, with endpoint and credentials fixed when the instance
 * is built. Every path first passes through SafePath to become a key with forward slashes and no
 * leading slash. GetSafeFileName, or its async twin, cleans the name and can probe Exists for a
 * free key before uploads, moves and copies. Folders are only key prefixes, listed page by page
 * under a prefix ending in a slash. Canned ACLs set public or private access, and GetUrl reads
 * them back to choose the kind of URL.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using DRAROLIO.Core.Logging;

namespace DRAROLIO.Core.IO
{
    public class S3FileHostingService : IFileHostingService
    {
        private const string default_bucket = "q10academico";
        private IAmazonS3 client;
        private string bucket;
        private TransferUtility transferUtility;

        public S3FileHostingService()
            : this(null)
        {
        }

        public S3FileHostingService(string bucket)
        {
            Logger.Instance.Debug($"Contstructor", "AMAZON_S3", false);

            // Sets the process-wide default proxy for WebRequest to none, which affects every
            // later WebRequest in the process, not only this client.
            WebRequest.DefaultWebProxy = null ;
            var amazonS3Config = new AmazonS3Config
            {
                RegionEndpoint = RegionEndpoint.USEast1,
                BufferSize = 65536,
                UseHttp = false,
                ConnectionLimit = 128
            };
            var serviceUrl = Config.GetValue("S3", "ServiceUrl");
            // A configured ServiceUrl replaces the regional endpoint, and path-style addressing
            // then puts the bucket name in the URL path instead of the host name.
            if (!string.IsNullOrEmpty(serviceUrl)) { amazonS3Config.ServiceURL = serviceUrl; amazonS3Config.ForcePathStyle = true; }
            // Credentials are read from the S3 AccessKey and SecretAccessKey settings; the client
            // is shared by every call on this instance.
            client = new AmazonS3Client(Config.GetValue("S3", "AccessKey"), Config.GetValue("S3", "SecretAccessKey"), amazonS3Config);

            transferUtility = new TransferUtility(client, new TransferUtilityConfig{ConcurrentServiceRequests = 20});

            this.bucket = bucket ?? default_bucket;
        }

        /// <summary>
        /// Uploads the stream under a cleaned key and returns that key. S3 objects cannot be
        /// appended to, so append only turns off the free-name search, and the upload replaces any
        /// object with the same key.
        /// </summary>
        public string SaveFile(string filePath, Stream fileContents, bool isPublic = false, bool append = false, bool renameIfExists = false, bool ignoreNameSafe = false)
        {
            Logger.Instance.Debug($"SaveFile: {filePath}", "AMAZON_S3", false);

            // The content type comes from the extension of the name as given, before the name is
            // cleaned.
            var contentType = MimeMapping.GetMimeMapping(filePath);
            var path = SafePath(filePath);
            // With renameIfExists and no append, the name is probed until free, for example N,
            // then N_0, then N_1, where N is the cleaned name; otherwise it is only cleaned.
            path = GetSafeFileName(path, renameIfExists && !append, ignoreNameSafe);

            // The object is sent as public-read when isPublic is set, else as private, with the
            // content type found above.
            transferUtility.Upload(new TransferUtilityUploadRequest()
            {
                BucketName = bucket,
                CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private,
                Key = path,
                ContentType = contentType,
                InputStream = fileContents
            });
            
            // A public upload returns the key with ?v= and GetUniqueId appended, so the returned
            // value is no longer a plain key.
            if (isPublic) path += "?v=" + GetUniqueId();
            return path;
        }

        /// <summary>
        /// Same steps as SaveFile, but the free-name search awaits ExistsAsync and the upload is
        /// awaited.
        /// </summary>
        public async Task<string> SaveFileAsync(string filePath, Stream fileContents, bool isPublic = false, bool append = false, bool renameIfExists = false, bool ignoreNameSafe = false)
        {
            Logger.Instance.Debug($"SaveFileAsync: {filePath}", "AMAZON_S3", false);

            var contentType = MimeMapping.GetMimeMapping(filePath);
            var path = SafePath(filePath);
            path = await GetSafeFileNameAsync(path, renameIfExists && !append, ignoreNameSafe);

            await transferUtility.UploadAsync(new TransferUtilityUploadRequest()
            {
                BucketName = bucket,
                CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private,
                Key = path,
                ContentType = contentType,
                InputStream = fileContents
            }).ConfigureAwait(false);

            if (isPublic) path += "?v=" + GetUniqueId();
            return path;

        }

        /// <summary>
        /// Returns a presigned URL when an attachment download is asked for or no grant lets all
        /// users read the object, otherwise the public CDN URL; reading the ACL costs one request
        /// per call.
        /// </summary>
        public string GetUrl(string filePath, bool expires = true, bool attachment = false, string replaceFilename = null)
        {
            var u = string.Empty;
            var path = SafePath(filePath);

            Logger.Instance.Debug($"GetUrl: {filePath}", "AMAZON_S3", false);

            try
            {
                // A missing key or an unreadable ACL makes this throw an AmazonS3Exception, and
                // the catch below then gives the public URL.
                var acl = client.GetACL(new GetACLRequest
                {
                    BucketName = bucket,
                    Key = path
                });

                // For example, a private object with attachment false and expires true gets a
                // presigned URL valid for 3 minutes.
                if (attachment || !acl.AccessControlList.Grants.Any(ReadableByAllUsers))
                {
                    var request = new GetPreSignedUrlRequest
                    {
                        BucketName = bucket,
                        Key = path,
                        Expires = DateTime.Now.AddMinutes(3)
                    };
                    if (attachment)
                    {
                        var filename = Path.GetFileName(path);
                        // The download name is replaceFilename cleaned the way file names are, or
                        // else the last segment of the key.
                        request.ResponseHeaderOverrides.ContentDisposition = "attachment; filename=" + (replaceFilename != null ? StringHelpers.RemoveSpecialCharacters(StringHelpers.AccentFold(replaceFilename).Replace(" ", "_")) : filename);
                    }
                    if (!expires)
                    {
                        request.Expires = DateTime.Now.AddHours(3);
                    }
                    u = client.GetPreSignedURL(request);
                }
                else
                {
                    u = GetPublicUrl(filePath);
                }
            }
            catch (AmazonS3Exception)
            {
                u = GetPublicUrl(filePath);
            }

            return u;
        }

        /// <summary>
        /// Builds the URL from the key alone on a fixed CDN host; no request goes to S3 and nothing
        /// checks that the object exists.
        /// </summary>
        public string GetPublicUrl(string filePath)
        {
            var path = SafePath(filePath);
            // Each segment of the key is escaped, so spaces or reserved characters stay part of the
            // name.
            return $"https://cdn.files.example/{string.Join("/", path.Split('/').Select(Uri.EscapeDataString))}";
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it, since it reads from the open
        /// HTTP response; a missing key throws an AmazonS3Exception.
        /// </summary>
        public Stream GetFile(string filePath)
        {
            var response = client.GetObject(new GetObjectRequest
            {
                BucketName = bucket,
                Key = SafePath(filePath)
            });
            return response.ResponseStream;
        }

        public async Task<Stream> GetFileAsync(string filePath)
        {
            var response = await client.GetObjectAsync(new GetObjectRequest
            {
                BucketName = bucket,
                Key = SafePath(filePath)
            });
            return response.ResponseStream;
        }

        /// <summary>
        /// S3 does not report a missing key as an error, so deleting an absent file succeeds.
        /// </summary>
        public void Delete(string filePath)
        {
            var deleteObjectRequest = new DeleteObjectRequest
            {
                BucketName = bucket,
                Key = SafePath(filePath)
            };
            client.DeleteObject(deleteObjectRequest);
        }

        public async Task DeleteAsync(string filePath)
        {
            var deleteObjectRequest = new DeleteObjectRequest
            {
                BucketName = bucket,
                Key = SafePath(filePath)
            };
            await client.DeleteObjectAsync(deleteObjectRequest);
        }

        /// <summary>
        /// Sends a HEAD request for the object's metadata; only a 404 answer means false, and any
        /// other S3 error, such as access denied, is rethrown.
        /// </summary>
        public bool Exists(string filePath)
        {
            try
            {
                var response = client.GetObjectMetadata(new GetObjectMetadataRequest()
                {
                    BucketName = bucket,
                    Key = SafePath(filePath)
                });
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;

                throw;
            }
        }

        public async Task<bool> ExistsAsync(string filePath)
        {
            try
            {
                var response = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest()
                {
                    BucketName = bucket,
                    Key = SafePath(filePath)
                }).ConfigureAwait(false);
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                    return false;

                throw;
            }
        }

        /// <summary>
        /// Copy, then delete, not one atomic step: if the copy fails the source stays, and if the
        /// delete fails both objects remain. The destination name is always cleaned here.
        /// </summary>
        public string Move(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false)
        {
            var path = SafePath(filePath);
            var destFile = SafePath(destinationPath);
            destFile = GetSafeFileName(destFile, renameIfExists);
            client.CopyObject(new CopyObjectRequest
            {
                SourceBucket = bucket,
                SourceKey = path,
                DestinationBucket = bucket,
                DestinationKey = destFile,
                CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private
            });
            Delete(path);
            if (isPublic) destFile += "?v=" + GetUniqueId();

            return destFile;
        }

        public async Task<string> MoveAsync(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false)
        {
            var original = SafePath(filePath);
            var destFile = SafePath(destinationPath);
            // Name probing here goes through the blocking GetSafeFileName, so Exists runs
            // synchronously inside this async method.
            destFile = GetSafeFileName(destFile, renameIfExists);
            await client.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = bucket,
                SourceKey = original,
                DestinationBucket = bucket,
                DestinationKey = destFile,
                CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private
            });
            await DeleteAsync(original);
            if (isPublic) destFile += "?v=" + GetUniqueId();

            return destFile;
        }

        /// <summary>
        /// Server-side copy inside the bucket; the source stays, and the new key is returned, with
        /// ?v= appended when public.
        /// </summary>
        public string Copy(string filePath, string destinationPath, bool isPublic = false, bool renameIfExists = false, bool ignoreNameSafe = false)
        {
            var path = SafePath(filePath);
            var destFile = SafePath(destinationPath);
            destFile = GetSafeFileName(destFile, renameIfExists, ignoreNameSafe);
            client.CopyObject(new CopyObjectRequest
            {
                SourceBucket = bucket,
                SourceKey = path,
                DestinationBucket = bucket,
                DestinationKey = destFile,
                CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private
            });
            if (isPublic) destFile += "?v=" + GetUniqueId();

            return destFile;
        }

        public async Task CopyFolder(string folderPath, string destinationPath, bool isPublic = false, bool renameIfExists = false)
        {
            // S3 is a distributinoal system, so it does not support directories at a system level.
            // However, you could use a library to abstract it as a directory system.
            // The API in this library considers a folder existing when there are files with the same path.
            // So to copy a folder, you simply copy all the files contained in that path.

            var dir = new S3DirectoryInfo(client, bucket, folderPath);
            // Lists the files and subfolders directly under the folder; the recursive call below
            // handles the subfolders.
            var entries = dir.GetFileSystemInfos();
            foreach (var fso in entries)
            {
                if (fso.Type == FileSystemType.Directory)
                {
                    await CopyFolder(fso.FullName.Replace($"{bucket}:\\", ""), $"{destinationPath}/{fso.Name}", true);
                }
                else
                {
                    // For a FullName of the form bucket:\docs\a.pdf, this yields \docs\a.pdf,
                    // which SafePath turns into docs/a.pdf.
                    var path = SafePath(fso.FullName.Replace($"{bucket}:", ""));
                    var acl = client.GetACL(new GetACLRequest
                    {
                        BucketName = bucket,
                        Key = path
                    });
                    // A file is copied as public only if all users may read it, as GetUrl decides.
                    // When there is no ACL data, it stays private.
                    Copy(path, $"{destinationPath}/{fso.Name}", acl?.AccessControlList?.Grants?.Any(ReadableByAllUsers) ?? false, false, ignoreNameSafe: true);
                }
            }
        }

        /// <summary>
        /// Turns a path into a key: \docs\a.pdf and /docs/a.pdf both become docs/a.pdf. Applying it
        /// twice gives the same key, and a null path throws.
        /// </summary>
        public string SafePath(string path)
        {
            Logger.Instance.Debug($"SafePath: {path}", "AMAZON_S3", false);

            return path.Replace("\\", "/").TrimStart('/');
        }

        /// <summary>
        /// Ticks of the local clock since a fixed base moment, in 100-nanosecond units and
        /// lowercase hex, so later uploads get a larger ?v= value.
        /// </summary>
        public static string GetUniqueId()
        {
            var uniqueReference = 0L;
            var baseDate = new DateTime(2016, 1, 1).Ticks;
            var ticks = DateTime.Now.Ticks - baseDate;
            uniqueReference = ticks;
            var key = uniqueReference.ToString("x");
            return key;
        }

        #region Private Members

        /// <summary>
        /// A grant that lets all users read the object, which is what makes it public.
        /// </summary>
        private static bool ReadableByAllUsers(S3Grant g)
        {
            return g.Grantee.URI == "http://acs.amazonaws.com/groups/global/AllUsers" && (g.Permission == S3Permission.FULL_CONTROL || g.Permission == S3Permission.READ);
        }

        /// <summary>
        /// Cleans the file name and, when unique is set, finds a free key by calling Exists once
        /// per candidate; the folder part and the extension are kept.
        /// </summary>
        public string GetSafeFileName(string filePath, bool unique, bool ignoreNameSafe = false)
        {
            // GetDirectoryName can return the folder with backslashes, for example docs\sub for
            // docs/sub/a.pdf on Windows, which is why the result swaps them back to slashes.
            var pathOnly = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(fileName);
            var filenameOnly = Path.GetFileNameWithoutExtension(fileName);
            // Spaces become underscores before special characters are removed; with ignoreNameSafe
            // the name is used as it is.
            string fileNameSafe = ignoreNameSafe ? filenameOnly : StringHelpers.RemoveSpecialCharacters(StringHelpers.AccentFold(filenameOnly).Replace(" ", "_"));
            var fileRenamed = fileNameSafe;

            if (unique)
            {
                int i = 0;
                // Each suffix is built from the cleaned base, not from the last try, so a.pdf goes
                // to a_0.pdf and then a_1.pdf. With no folder part the probe is /a.pdf, which
                // SafePath trims to a.pdf.
                while (Exists($"{pathOnly}/{fileRenamed}{extension}"))
                    fileRenamed = string.Format("{0}_{1}", fileNameSafe, i++);
            }

            // With no folder part, the key is the bare name, as SafePath gives it.
            return (string.IsNullOrEmpty(pathOnly) ? "" : pathOnly.Replace("\\", "/") + "/") + fileRenamed + extension;
        }

        public async Task<string> GetSafeFileNameAsync(string filePath, bool unique, bool ignoreNameSafe = false)
        {
            var pathOnly = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(fileName);
            var filenameOnly = Path.GetFileNameWithoutExtension(fileName);
            string filenameSafe = ignoreNameSafe ? filenameOnly : StringHelpers.RemoveSpecialCharacters(StringHelpers.AccentFold(filenameOnly).Replace(" ", "_"));
            var fileRenamed = filenameSafe;

            if (unique)
            {
                int i = 0;
                while (await ExistsAsync($"{pathOnly}/{fileRenamed}{extension}"))
                    fileRenamed = string.Format("{0}_{1}", filenameSafe, i++);
            }

            return (string.IsNullOrEmpty(pathOnly) ? "" : pathOnly.Replace("\\", "/") + "/") + fileRenamed + extension;
        }

        /// <summary>
        /// S3 has no folders: every object whose key starts with the folder's prefix is deleted,
        /// those in subfolders included.
        /// </summary>
        public void DeleteFolder(string folderPath)
        {
            // The listing has no delimiter, so it returns every key under the prefix at any depth,
            // and then one delete request is sent per key.
            foreach (var key in ListKeys(folderPath, null))
                Delete(key);
        }

        public async Task DeleteFolderAsync(string folderPath)
        {
            foreach (var key in await ListKeysAsync(folderPath, null))
                await DeleteAsync(key);
        }

        public bool ExistsFolder(string folderPath)
        {
            // As in CopyFolder, a folder exists while some object lies under its prefix.
            var response = client.ListObjectsV2(new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = SafePath(folderPath).TrimEnd('/') + "/",
                MaxKeys = 1
            });
            // MaxKeys 1 keeps this to one small listing. An empty folder path gives the prefix /,
            // which keys made by SafePath never start with.
            return response.KeyCount > 0;
        }

        /// <summary>
        /// The keys of the files directly in the folder, not those in its subfolders.
        /// </summary>
        public List<string> GetFilesFolder(string folderPath)
        {
            // The / delimiter makes S3 group deeper keys into common prefixes, which are not in
            // S3Objects; full keys such as docs/a.pdf are returned.
            return ListKeys(folderPath, "/");
        }

        /// <summary>
        /// The prefix always ends in exactly one slash, so docs, docs/ and \docs\ all list under
        /// docs/, and docs never matches docs2/x.
        /// </summary>
        private ListObjectsV2Request ListRequest(string folderPath, string delimiter)
        {
            return new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = SafePath(folderPath).TrimEnd('/') + "/",
                Delimiter = delimiter
            };
        }

        private List<string> ListKeys(string folderPath, string delimiter)
        {
            var request = ListRequest(folderPath, delimiter);
            var keys = new List<string>();
            ListObjectsV2Response response;
            do
            {
                // A listing gives at most 1000 keys; the token asks for the next page.
                response = client.ListObjectsV2(request);
                keys.AddRange(response.S3Objects.Select(o => o.Key));
                // The same request object carries the token into the next call, so each page
                // resumes after the last key of the one before.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);
            return keys;
        }

        private async Task<List<string>> ListKeysAsync(string folderPath, string delimiter)
        {
            var request = ListRequest(folderPath, delimiter);
            var keys = new List<string>();
            ListObjectsV2Response response;
            do
            {
                response = await client.ListObjectsV2Async(request).ConfigureAwait(false);
                keys.AddRange(response.S3Objects.Select(o => o.Key));
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);
            return keys;
        }

        #endregion Private Members
    }
}
