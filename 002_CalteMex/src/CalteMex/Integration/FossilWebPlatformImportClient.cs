using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalteMex.Integration
{
    /// <summary>
    /// HTTP client that posts a local fossil JSON/image package to the Fossil Web Platform.
    /// </summary>
    public sealed class FossilWebPlatformImportClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _importUrl;
        private readonly string _apiKey;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// Creates a new import client.
        /// </summary>
        /// <param name="httpClient">Shared HttpClient instance.</param>
        /// <param name="baseUrl">
        /// Web platform base URL, for example:
        /// http://localhost:3000 or https://fossils.example.com.
        /// The POST endpoint is /api/fossils/import.
        /// </param>
        /// <param name="apiKey">Optional API key, sent as X-Api-Key.</param>
        /// <param name="userName">Optional Basic Auth user name for the web platform.</param>
        /// <param name="password">Optional Basic Auth password for the web platform.</param>
        public FossilWebPlatformImportClient(HttpClient httpClient, string baseUrl, string? apiKey = null, string? userName = null, string? password = null)
        {
            // The HttpClient is shared and is never disposed by this class.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("The Fossils Mobile URL is required.", nameof(baseUrl));
            }

            _importUrl = BuildImportUrl(baseUrl);
            // Blank values become null so ApplyAuthentication skips that header. The password is
            // not trimmed, so leading or trailing spaces stay part of it.
            _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
            _userName = string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
            _password = string.IsNullOrWhiteSpace(password) ? null : password;
        }

        /// <summary>
        /// Sends a JSON file and an optional image file to the web platform.
        /// </summary>
        /// <param name="jsonFilePath">Path to the fossil JSON payload.</param>
        /// <param name="imageFilePath">Optional path to the fossil image.</param>
        /// <param name="overwriteExisting">If true, asks the server to overwrite an existing fossil with the same inventory number.</param>
        /// <param name="cancellationToken">Token used to cancel the HTTP request.</param>
        public async Task<FossilImportResult> ImportFossilAsync(
            string jsonFilePath,
            string? imageFilePath = null,
            bool overwriteExisting = false,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(jsonFilePath))
            {
                throw new ArgumentException("The JSON file path is required.", nameof(jsonFilePath));
            }

            // These checks run outside the try block, so a blank or missing path throws to the
            // caller instead of returning a failed result.
            if (!File.Exists(jsonFilePath))
            {
                throw new FileNotFoundException("The JSON file was not found.", jsonFilePath);
            }

            // A blank image path means no image is sent, so it is not checked.
            if (!string.IsNullOrWhiteSpace(imageFilePath) && !File.Exists(imageFilePath))
            {
                throw new FileNotFoundException("The image file was not found.", imageFilePath);
            }

            try
            {
                using HttpRequestMessage request = new(HttpMethod.Post, _importUrl);

                // The API key and Basic credentials are independent, and both headers are sent
                // when both are set.
                ApplyAuthentication(request);

                using MultipartFormDataContent form = new();

                // Both files are read fully into memory before sending, so large images raise
                // memory use and request size.
                byte[] jsonBytes = await File.ReadAllBytesAsync(jsonFilePath, cancellationToken).ConfigureAwait(false);
                ByteArrayContent jsonContent = new(jsonBytes);
                jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // The form field names "jsonFile", "imageFile" and "overwriteExisting" must match
                // what the import service expects.
                form.Add(jsonContent, "jsonFile", Path.GetFileName(jsonFilePath));

                if (!string.IsNullOrWhiteSpace(imageFilePath))
                {
                    byte[] imageBytes = await File.ReadAllBytesAsync(imageFilePath, cancellationToken).ConfigureAwait(false);
                    ByteArrayContent imageContent = new(imageBytes);
                    imageContent.Headers.ContentType = new MediaTypeHeaderValue(GetContentTypeFromExtension(imageFilePath));
                    form.Add(imageContent, "imageFile", Path.GetFileName(imageFilePath));
                }

                // Sent as the lowercase text "true" or "false".
                form.Add(new StringContent(overwriteExisting ? "true" : "false", Encoding.UTF8), "overwriteExisting");

                request.Content = form;

                using HttpResponseMessage response = await _httpClient
                    .SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                // The body is read before the status check so an error response can include the
                // server's text in the message.
                string responseText = await response.Content
                    .ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return new FossilImportResult
                    {
                        Success = false,
                        StatusCode = (int)response.StatusCode,
                        RawResponse = responseText,
                        Message = BuildFriendlyHttpMessage(response, responseText)
                    };
                }

                return ParseSuccessResult(responseText, (int)response.StatusCode);
            }
            catch (HttpRequestException ex)
            {
                // StatusCode 0 marks a request that got no HTTP response.
                return new FossilImportResult
                {
                    Success = false,
                    StatusCode = 0,
                    Message = $"HTTP transfer failed while sending the fossil to Fossils Mobile. Check the URL, API key, website protection, and file size. {ex.Message}",
                    RawResponse = ex.ToString()
                };
            }
            catch (IOException ex)
            {
                // FileNotFoundException derives from IOException, so a file removed or locked
                // after the checks above is reported here.
                return new FossilImportResult
                {
                    Success = false,
                    StatusCode = 0,
                    Message = $"File read error while preparing the Fossils Mobile transfer. Check that the JSON file and image are not locked or missing. {ex.Message}",
                    RawResponse = ex.ToString()
                };
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Only reached when the caller's token was not signalled, so the cancellation came
                // from elsewhere, such as the HttpClient timeout. This catch must stay above the
                // general Exception catch.
                return new FossilImportResult
                {
                    Success = false,
                    StatusCode = 0,
                    Message = $"The Fossils Mobile transfer timed out. Try again with a smaller image or increase the transfer timeout. {ex.Message}",
                    RawResponse = ex.ToString()
                };
            }
            catch (Exception ex)
            {
                return new FossilImportResult
                {
                    Success = false,
                    StatusCode = 0,
                    Message = $"Unexpected error while sending the fossil to Fossils Mobile. {ex.Message}",
                    RawResponse = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Adds authentication headers supported by the web platform.
        /// </summary>
        private void ApplyAuthentication(HttpRequestMessage request)
        {
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                request.Headers.Add("X-Api-Key", _apiKey);
            }

            if (!string.IsNullOrWhiteSpace(_userName))
            {
                // A user name without a password is still sent as "user:" with an empty password
                // part.
                string credentialPair = $"{_userName}:{_password ?? string.Empty}";
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentialPair));

                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encoded);
            }
        }

        /// <summary>
        /// Converts a base URL into the import endpoint.
        /// </summary>
        private static string BuildImportUrl(string baseUrl)
        {
            string value = baseUrl.Trim();

            while (value.Contains("//api/", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Replace("//api/", "/api/", StringComparison.OrdinalIgnoreCase);
            }

            // Trailing slashes are removed after collapsing, so the suffix check below matches and
            // the appended path never produces "//api".
            value = value.TrimEnd('/');

            // A base URL that already names the endpoint is used as is, so the suffix is never
            // added twice.
            if (value.EndsWith("/api/fossils/import", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            return value + "/api/fossils/import";
        }

        /// <summary>
        /// Parses the successful server response.
        /// </summary>
        private static FossilImportResult ParseSuccessResult(string responseText, int statusCode)
        {
            try
            {
                // Fields are matched case-insensitively. StatusCode and RawResponse are then
                // overwritten with the actual response values.
                FossilImportResult? parsed = JsonSerializer.Deserialize<FossilImportResult>(
                    responseText,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // The JSON literal null deserializes to null. An empty or non-JSON body throws.
                // Both cases fall through to the generic success result.
                if (parsed != null)
                {
                    parsed.StatusCode = statusCode;
                    parsed.RawResponse = responseText;
                    return parsed;
                }
            }
            catch
            {
                // A response that is not JSON is still treated as a successful import.
            }

            return new FossilImportResult
            {
                Success = true,
                StatusCode = statusCode,
                RawResponse = responseText,
                Message = "Import completed."
            };
        }

        /// <summary>
        /// Builds a friendlier message for common HTTP errors.
        /// </summary>
        private static string BuildFriendlyHttpMessage(HttpResponseMessage response, string responseText)
        {
            // ReasonPhrase can be null, which gives text such as "HTTP error 500: ".
            string baseMessage = $"HTTP error {(int)response.StatusCode}: {response.ReasonPhrase}";

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                baseMessage += " — Authentication failed. Check the Fossils Mobile user name, password, or API key.";
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                baseMessage += " — Access denied. The user may not have permission to call the import service.";
            }

            if (!string.IsNullOrWhiteSpace(responseText))
            {
                baseMessage += Environment.NewLine + responseText;
            }

            return baseMessage;
        }

        /// <summary>
        /// Gets an image MIME type from the file extension.
        /// </summary>
        private static string GetContentTypeFromExtension(string path)
        {
            // Lowercasing lets ".JPG" match. A missing or unknown extension falls back to
            // application/octet-stream.
            string extension = Path.GetExtension(path).ToLowerInvariant();

            return extension switch
            {
                ".jpg" => "image/jpeg",
                ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "application/octet-stream"
            };
        }
    }

    /// <summary>
    /// Common result wrapper for website transfers.
    /// </summary>
    public sealed class FossilImportResult
    {
        /// <summary>
        /// True if the server accepted the fossil.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// HTTP status code returned by the server. Zero means the request never completed.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Server-created fossil ID, if returned.
        /// </summary>
        public string? FossilId { get; set; }

        /// <summary>
        /// Normalized inventory number, if returned.
        /// </summary>
        public string? InventoryNumber { get; set; }

        /// <summary>
        /// Path where the web app saved the JSON file, if returned.
        /// </summary>
        public string? SavedJsonPath { get; set; }

        /// <summary>
        /// Path where the web app saved the image file, if returned.
        /// </summary>
        public string? SavedImagePath { get; set; }

        /// <summary>
        /// User-friendly result message.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Raw response body for diagnostics.
        /// </summary>
        public string RawResponse { get; set; } = string.Empty;
    }
}
