/*
 * Uploads a fossil record's JSON file and optional image to two folders on an FTP server, and
 * deletes them again, reporting each outcome as a FossilImportResult. Both public methods turn
 * local file names into remote paths with CombineRemotePath. Every FTP request goes through
 * BuildFtpUri and uses the credentials, transfer mode, passive flag and timeout fixed in the
 * constructor. Before an upload without overwrite, and before each delete, RemoteFileExistsAsync
 * probes the file by asking for its size and treats a 550 reply as missing. Errors after the
 * argument checks are caught and returned as failed results rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CalteMex.Integration
{
    /// <summary>
    /// Holds only read-only settings and creates a new request for every operation, so one instance
    /// keeps no per-call state between imports and deletes.
    /// </summary>
    public sealed class FossilMobileFtpUploadClient
    {
        private readonly string _host;
        private readonly int _port;
        private readonly NetworkCredential _credentials;
        private readonly string _jsonRemoteFolder;
        private readonly string _imageRemoteFolder;
        private readonly bool _useBinary;
        private readonly bool _usePassive;
        private readonly int _timeoutMs;

        public FossilMobileFtpUploadClient(
            string host,
            int port,
            string userName,
            string password,
            string jsonRemoteFolder,
            string imageRemoteFolder,
            bool useBinary = true,
            bool usePassive = true,
            TimeSpan? timeout = null)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("Le serveur FTP est requis.", nameof(host));

            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("Le nom d'utilisateur FTP est requis.", nameof(userName));

            _host = host.Trim();
            // A zero or negative port falls back to 21, the standard FTP control port; a positive
            // value is kept as given.
            _port = port <= 0 ? 21 : port;
            _credentials = new NetworkCredential(userName, password ?? string.Empty);
            // Folders are stored normalized, e.g. " data\json\ " becomes "/data/json", and a blank
            // or root folder becomes an empty string, which later yields paths like "/f1.json".
            _jsonRemoteFolder = NormalizeRemoteFolder(jsonRemoteFolder, "/");
            _imageRemoteFolder = NormalizeRemoteFolder(imageRemoteFolder, "/");
            _useBinary = useBinary;
            _usePassive = usePassive;
            // Default is five minutes, 300000 ms, used as both the connect and the read/write
            // timeout of every request.
            _timeoutMs = (int)(timeout ?? TimeSpan.FromMinutes(5)).TotalMilliseconds;
        }

        /// <summary>
        /// The local-file checks run before the try block, so a blank JSON path or a missing JSON
        /// or image file throws instead of returning a failed result.
        /// </summary>
        public async Task<FossilImportResult> ImportFossilAsync(
            string jsonFilePath,
            string? imageFilePath = null,
            bool overwriteExisting = false,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(jsonFilePath))
                throw new ArgumentException("Le chemin du fichier JSON est requis.", nameof(jsonFilePath));

            if (!File.Exists(jsonFilePath))
                throw new FileNotFoundException("Le fichier JSON est introuvable.", jsonFilePath);

            if (!string.IsNullOrWhiteSpace(imageFilePath) && !File.Exists(imageFilePath))
                throw new FileNotFoundException("Le fichier image est introuvable.", imageFilePath);

            // Only the file name is kept: C:\in\f1.json with the JSON folder "/data/json" becomes
            // "/data/json/f1.json"; the image path stays null when no image is given.
            var remoteJsonPath = CombineRemotePath(_jsonRemoteFolder, Path.GetFileName(jsonFilePath));
            var remoteImagePath = string.IsNullOrWhiteSpace(imageFilePath)
                ? null
                : CombineRemotePath(_imageRemoteFolder, Path.GetFileName(imageFilePath));

            try
            {
                // Without overwrite, an existing remote JSON or image stops the import before
                // anything is uploaded; the JSON is checked first.
                if (!overwriteExisting)
                {
                    if (await RemoteFileExistsAsync(remoteJsonPath, cancellationToken))
                    {
                        return new FossilImportResult
                        {
                            Success = false,
                            Message = $"Le fichier distant existe déjà: {remoteJsonPath}",
                            SavedJsonPath = remoteJsonPath
                        };
                    }

                    if (!string.IsNullOrWhiteSpace(remoteImagePath) && await RemoteFileExistsAsync(remoteImagePath, cancellationToken))
                    {
                        return new FossilImportResult
                        {
                            Success = false,
                            Message = $"Le fichier image distant existe déjà: {remoteImagePath}",
                            SavedJsonPath = remoteJsonPath,
                            SavedImagePath = remoteImagePath
                        };
                    }
                }

                // The JSON is sent before the image; if the image upload then throws, the JSON
                // already on the server stays there while the result reports failure.
                await UploadFileAsync(jsonFilePath, remoteJsonPath, cancellationToken);

                // remoteImagePath is non-null exactly when imageFilePath is not blank, so the
                // second test only backs the null-forgiving operators.
                if (!string.IsNullOrWhiteSpace(imageFilePath) && !string.IsNullOrWhiteSpace(remoteImagePath))
                    await UploadFileAsync(imageFilePath!, remoteImagePath!, cancellationToken);

                return new FossilImportResult
                {
                    Success = true,
                    Message = "Import FTP complété.",
                    SavedJsonPath = remoteJsonPath,
                    SavedImagePath = remoteImagePath,
                    RawResponse = $"FTP upload OK | JSON={remoteJsonPath} | IMAGE={remoteImagePath}"
                };
            }
            catch (Exception ex)
            {
                // Any exception from the try block, including cancellation and FTP errors, becomes
                // a failed result, with the full exception text in RawResponse.
                return new FossilImportResult
                {
                    Success = false,
                    Message = ex.Message,
                    SavedJsonPath = remoteJsonPath,
                    SavedImagePath = remoteImagePath,
                    RawResponse = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Needs no local files: only the file names of the given paths are used to locate the
        /// remote copies.
        /// </summary>
        public async Task<FossilImportResult> DeleteRemoteFossilAsync(
            string jsonFilePath,
            string? imageFilePath = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(jsonFilePath))
                throw new ArgumentException("Le chemin du fichier JSON est requis.", nameof(jsonFilePath));

            var remoteJsonPath = CombineRemotePath(_jsonRemoteFolder, Path.GetFileName(jsonFilePath));
            var remoteImagePath = string.IsNullOrWhiteSpace(imageFilePath)
                ? null
                : CombineRemotePath(_imageRemoteFolder, Path.GetFileName(imageFilePath));

            try
            {
                // A missing file is not an error; the flags record whether each file was actually
                // deleted, so Success is true even when neither file existed.
                var deletedJson = await DeleteRemoteFileIfExistsAsync(remoteJsonPath, cancellationToken);
                var deletedImage = false;

                if (!string.IsNullOrWhiteSpace(remoteImagePath))
                    deletedImage = await DeleteRemoteFileIfExistsAsync(remoteImagePath!, cancellationToken);

                return new FossilImportResult
                {
                    Success = true,
                    Message = $"Suppression FTP complétée. JSON supprimé={deletedJson}, image supprimée={deletedImage}",
                    SavedJsonPath = remoteJsonPath,
                    SavedImagePath = remoteImagePath,
                    RawResponse = $"FTP delete OK | JSON={remoteJsonPath} | IMAGE={remoteImagePath}"
                };
            }
            catch (Exception ex)
            {
                return new FossilImportResult
                {
                    Success = false,
                    Message = ex.Message,
                    SavedJsonPath = remoteJsonPath,
                    SavedImagePath = remoteImagePath,
                    RawResponse = ex.ToString()
                };
            }
        }

        /// <summary>
        /// The token is checked only before starting and during the copy; opening the request
        /// stream and waiting for the reply do not observe it.
        /// </summary>
        private async Task UploadFileAsync(string localFilePath, string remotePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

                var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(remotePath));
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = _credentials;
                request.UseBinary = _useBinary;
                request.UsePassive = _usePassive;
                // With KeepAlive off, each request closes its control connection when done, so no
                // connection is shared between calls.
                request.KeepAlive = false;
                request.Timeout = _timeoutMs;
                request.ReadWriteTimeout = _timeoutMs;

            using (var fileStream = File.OpenRead(localFilePath))
            {
                request.ContentLength = fileStream.Length;

                using (var requestStream = await request.GetRequestStreamAsync())
                {
                    // Copies in 81920-byte chunks; the request stream is disposed before the reply
                    // is read, since the upload only completes once the data stream is closed.
                    await fileStream.CopyToAsync(requestStream, 81920, cancellationToken);
                }

                // Waiting for the reply makes a server-side upload error surface here as a
                // WebException; the response itself is not inspected.
                using (var _ = (FtpWebResponse)await request.GetResponseAsync())
                {
                }
            }
        }

        /// <summary>
        /// Any successful size reply means the file exists, a file-missing error means it does not,
        /// and every other failure, such as bad credentials or a timeout, propagates.
        /// </summary>
        private async Task<bool> RemoteFileExistsAsync(string remotePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(remotePath));
                request.Method = WebRequestMethods.Ftp.GetFileSize;
                request.Credentials = _credentials;
                request.UseBinary = _useBinary;
                request.UsePassive = _usePassive;
                request.KeepAlive = false;
                request.Timeout = _timeoutMs;
                request.ReadWriteTimeout = _timeoutMs;

                using (var _ = (FtpWebResponse)await request.GetResponseAsync())
                {
                    return true;
                }
            }
            catch (WebException ex) when (IsFtpFileMissingError(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without sending a delete when the probe finds no file, and true after a
        /// successful delete; a failing delete throws. Probe and delete are two separate requests.
        /// </summary>
        private async Task<bool> DeleteRemoteFileIfExistsAsync(string remotePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!await RemoteFileExistsAsync(remotePath, cancellationToken))
                return false;

                var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(remotePath));
                request.Method = WebRequestMethods.Ftp.DeleteFile;
                request.Credentials = _credentials;
                request.UseBinary = _useBinary;
                request.UsePassive = _usePassive;
                request.KeepAlive = false;
                request.Timeout = _timeoutMs;
                request.ReadWriteTimeout = _timeoutMs;

            using (var _ = (FtpWebResponse)await request.GetResponseAsync())
            {
                return true;
            }
        }

        private Uri BuildFtpUri(string remotePath)
        {
            var normalizedRemotePath = NormalizeRemoteFolder(remotePath, "/").TrimStart('/');
            return new Uri($"ftp://{_host}:{_port}/{normalizedRemotePath}");
        }

        private static bool IsFtpFileMissingError(WebException ex)
        {
            // 550 is the FTP reply for an unavailable file, which is what a missing file produces.
            if (ex.Response is FtpWebResponse ftpResponse &&
                ftpResponse.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                return true;
            }

            // Fallback when no FTP response is attached: any message containing "550" counts as
            // missing, and a null message compares as false.
            return ex.Message?.IndexOf("550", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Converts backslashes, forces one leading slash, collapses repeated slashes and strips
        /// trailing ones. BuildFtpUri also applies it to full file paths.
        /// </summary>
        private static string NormalizeRemoteFolder(string folder, string fallback)
        {
            var normalized = string.IsNullOrWhiteSpace(folder) ? fallback : folder.Trim();
            normalized = normalized.Replace('\\', '/');

            if (!normalized.StartsWith('/'))
                normalized = "/" + normalized;

            // Loops because a single Replace turns "///" into "//", not "/".
            while (normalized.Contains("//"))
                normalized = normalized.Replace("//", "/");

            return normalized.TrimEnd('/');
        }

        /// <summary>
        /// Re-normalizes the folder so raw values are accepted; the file name is appended as given.
        /// </summary>
        private static string CombineRemotePath(string folder, string fileName)
        {
            var normalizedFolder = NormalizeRemoteFolder(folder, "/");
            return normalizedFolder + "/" + fileName;
        }
    }
}
