/*
 * Reads connection and transfer options for a remote mobile web service from the application
 * settings, logs in to that service, and turns collection record JSON files into preview items and
 * IndexInfo list entries. Each setting getter first reads, through reflection, the object held by
 * a property named hiddenSettings on _settings. It then walks its own list of alternative property
 * names, querying that object first and _settings second, and takes the first usable value;
 * otherwise it returns a default, null, or throws. RunInBackgroundAsync combines the user name,
 * password and import URL getters to log in, and keeps the returned token in _settings.
 * TryLoadRecord reads a file, DetectRecordKind picks specimen or site from the top-level JSON
 * sections, and TryParseRecordDetailed builds the two display lines for that kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Help.Core;
using CalteMex.UI;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the first existing image file named by one of the promo path keys; otherwise a
        /// default image under the application folder; otherwise null.
        /// </summary>
        string FindPromoImagePath()
        {
            string[] pathKeys =
            {
                "FossilsMobilePromotionalImagePath",
                "FossilMobilePromotionalImagePath",
                "FossilsMobilePromoImagePath",
                "FossilMobilePromoImagePath"
            };

            // hiddenSettings is null when _settings is null or has no instance property with
            // exactly this name; GetStringProperty is then called with a null target before
            // _settings is tried.
            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in pathKeys)
            {
                // The ?? moves to _settings only when the hidden lookup yields null; a blank but
                // non-null hidden value is rejected by the check below, and the next key is tried
                // instead.
                string candidate = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                // A relative value such as "promo.png" is combined with AppContext.BaseDirectory
                // before the existence check; a configured file that is missing does not stop the
                // search, and the next key is tried.
                candidate = candidate.Trim();
                if (!Path.IsPathRooted(candidate))
                    candidate = Path.Combine(AppContext.BaseDirectory, candidate);

                if (File.Exists(candidate))
                    return candidate;
            }

            // Reached only when no configured key names an existing file.
            string defaultPath = Path.Combine(AppContext.BaseDirectory, "Images", "FossilsMobilePromo.png");
            return File.Exists(defaultPath) ? defaultPath : null;
        }
        /// <summary>
        /// Logs in with the configured credentials and stores the returned session token in
        /// _settings. Exceptions from the getters (GetImportUrl throws when no URL key is set) and
        /// from LoginAsync are not caught, so they reach the caller.
        /// </summary>
        private async Task RunInBackgroundAsync()
        {
            string username = GetUserName();
            // password may be null here; it is passed to LoginAsync as is.
            string password = GetPassword();
            string apiUrl = GetImportUrl();

            if (string.IsNullOrWhiteSpace(username))
                throw new InvalidOperationException("Unable to find the user name for the Fossils Mobile Web service in the settings.");

            // Rejects an import URL whose last path segment is result.json in any letter case; as
            // the message says, a login URL is expected instead.
            if (string.Equals(Path.GetFileName(apiUrl), "result.json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Fossils Mobile : use the authentication URL https://.../api/login, not result.json.");

            var sessionService = new CalteMex.UI.FossilMobileSessionService(apiUrl);
            // The login gets a fixed 30 second timeout, separate from the value returned by
            // GetTransferTimeout.
            var session = await sessionService.LoginAsync(username, password, TimeSpan.FromSeconds(30));

            // The settings are saved only when the token differs from the stored one, so a login
            // returning the same token writes nothing.
            if (_settings.Remembertoken != session.Token)
            {
                _settings.Remembertoken = session.Token;
                AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
            }
        }
        /// <summary>
        /// Returns the first non-blank user name under the listed keys, trimmed, or null;
        /// RunInBackgroundAsync turns null into an error.
        /// </summary>
        string GetUserName()
        {
            string[] userNameKeys =
            {
                "FossilsMobileUserName",
                "FossilMobileUserName",
                "FossilsMobileUser",
                "FossilMobileUser",
                "FossilsMobileLogin",
                "FossilMobileLogin",
                "FossilWebPlatformUserName",
                "WebPlatformUserName"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in userNameKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Unlike the user name, the password is returned untrimmed, so leading or trailing spaces
        /// in the setting are kept; returns null when no key has a non-blank value.
        /// </summary>
        string GetPassword()
        {
            string[] passwordKeys =
            {
                "FossilsMobilePassword",
                "FossilMobilePassword",
                "FossilsMobilePwd",
                "FossilMobilePwd",
                "FossilsMobilePass",
                "FossilMobilePass",
                "FossilWebPlatformPassword",
                "WebPlatformPassword"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in passwordKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return null;
        }
        /// <summary>
        /// A non-blank import URL key wins; otherwise GetBaseUrl is used, which throws when none of
        /// its keys is set. Either result passes through NormalizeUrl.
        /// </summary>
        string GetImportUrl()
        {
            string[] apiUrlKeys =
            {
                "FossilsMobileImportUrl",
                "FossilMobileImportUrl",
                "FossilsMobileWebServiceUrl",
                "FossilMobileWebServiceUrl",
                "FossilWebPlatformImportUrl",
                "WebPlatformImportUrl"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in apiUrlKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return NormalizeUrl(value);
            }

            return NormalizeUrl(GetBaseUrl());
        }
        /// <summary>
        /// Collapses repeated slashes and strips trailing ones, keeping the "://" after a scheme
        /// intact. Null or blank input returns an empty string.
        /// </summary>
        private static string NormalizeUrl(string url)
        {
            url = (url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url))
                return url;

            int schemeIndex = url.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex < 0)
            {
                // The loop is needed because one Replace pass turns "///" into "//". For example,
                // "api///login/" becomes "api//login/", then "api/login/", and TrimEnd gives
                // "api/login".
                while (url.Contains("//", StringComparison.Ordinal))
                    url = url.Replace("//", "/", StringComparison.Ordinal);

                return url.TrimEnd('/');
            }

            // scheme keeps everything up to and including "://", so only the remainder is
            // collapsed and the scheme separator survives.
            string scheme = url.Substring(0, schemeIndex + 3);
            string rest = url.Substring(schemeIndex + 3);
            while (rest.Contains("//", StringComparison.Ordinal))
                rest = rest.Replace("//", "/", StringComparison.Ordinal);

            return (scheme + rest).TrimEnd('/');
        }
        /// <summary>
        /// Only an exact upper-case ".JPG" ending becomes ".jpg", so "photo.JPG" gives "photo.jpg".
        /// Endings such as ".Jpg" or ".JPEG", and blank names, are returned unchanged.
        /// </summary>
        private static string NormalizeJpegExtension(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return fileName;

            if (fileName.EndsWith(".JPG", StringComparison.Ordinal))
                return fileName.Substring(0, fileName.Length - 4) + ".jpg";

            return fileName;
        }
        /// <summary>
        /// Asks FossilMobileJsonTransferHelper for a filtered copy of the source file in
        /// targetFolder, then makes sure the result sits at targetFolder plus the source file name.
        /// When the helper returns a different path (compared ignoring case), that file is copied
        /// over the target, replacing any existing file. The returned value is always the target
        /// path, not the helper's path.
        /// </summary>
        private static string CopyFilteredTransferFile(string sourcePath, CalteMex.UI.FossilMobileExportSectionOptions options, string targetFolder)
        {
            string filteredPath = CalteMex.UI.FossilMobileJsonTransferHelper.CreateFilteredTransferCopy(sourcePath, options, targetFolder);
            string targetPath = Path.Combine(targetFolder, Path.GetFileName(sourcePath));
            if (!string.Equals(filteredPath, targetPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(filteredPath, targetPath, true);

            return targetPath;
        }
        /// <summary>
        /// Recursively deletes the directory if it exists. Blank input does nothing, and any
        /// exception during deletion is swallowed, so callers get no signal that files remain.
        /// </summary>
        private static void DeleteDirectorySafely(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                return;

            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds one preview item per path, in input order; because each goes through
        /// ReadPreviewItem, an unreadable file still yields an item, with an image found by file
        /// name or none.
        /// </summary>
        private List<CalteMex.UI.FossilMobilePreviewItem> BuildPreviewItems(IEnumerable<string> paths)
        {
            var items = new List<CalteMex.UI.FossilMobilePreviewItem>();
            foreach (string path in paths)
                items.Add(ReadPreviewItem(path));

            return items;
        }
        /// <summary>
        /// Finds the image for a record file and hands both paths to BuildPreviewItem.
        /// Path.GetFullPath runs outside the try block, so an invalid path throws to the caller
        /// instead of falling back.
        /// </summary>
        private CalteMex.UI.FossilMobilePreviewItem ReadPreviewItem(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string imagePath = null;

            try
            {
                using FileStream stream = File.OpenRead(fullPath);
                using JsonDocument doc = JsonDocument.Parse(stream);
                JsonElement root = doc.RootElement;

                // Image fields are tried in this order, nested source_and_assets paths before
                // top-level ones; the first non-blank text wins even if it later fails to resolve.
                string declaredImage = FirstNonEmpty(
                    GetJsonPathText(root, "source_and_assets", "images", "extracted_file"),
                    GetJsonPathText(root, "source_and_assets", "images", "original_file"),
                    GetJsonPathText(root, "source_and_assets", "images", "path"),
                    GetJsonPathText(root, "source_and_assets", "image", "extracted_file"),
                    GetJsonPathText(root, "source_and_assets", "image", "path"),
                    GetJsonPathText(root, "images", "extracted_file"),
                    GetJsonPathText(root, "images", "original_file"),
                    GetJsonPathText(root, "images", "path"),
                    GetJsonPathText(root, "image", "path"),
                    GetJsonPathText(root, "image_path"),
                    GetJsonPathText(root, "imagePath"));

                // A declared image that does not resolve to an existing file falls back to the
                // image beside the JSON that has the same base name.
                imagePath = ResolveImagePath(fullPath, declaredImage) ?? FindImageWithSameName(fullPath);
            }
            catch
            {
                // If opening or parsing the JSON fails (missing file, invalid syntax), a same-name
                // image is still looked up rather than failing the preview.
                imagePath = FindImageWithSameName(fullPath);
            }

            return CalteMex.UI.FossilMobileJsonTransferHelper.BuildPreviewItem(fullPath, imagePath);
        }
        /// <summary>
        /// Returns the first non-blank URL from the listed keys, trimmed. The list starts with
        /// import URL keys, so those are preferred over base URL keys. With none set it throws
        /// InvalidOperationException, which GetImportUrl passes on.
        /// </summary>
        string GetBaseUrl()
        {
            string[] urlKeys =
            {
                "FossilsMobileImportUrl",
                "FossilMobileImportUrl",
                "FossilWebPlatformImportUrl",
                "MobileWebsiteImportUrl",
                "FossilsMobileImportEndpoint",
                "FossilMobileImportEndpoint",
                "FossilsMobileBaseUrl",
                "FossilMobileBaseUrl",
                "FossilWebPlatformBaseUrl",
                "WebPlatformBaseUrl",
                "MobileWebsiteBaseUrl"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in urlKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            throw new InvalidOperationException("Unable to find the Fossils Mobile URL in the settings. Add hiddenSettings.FossilsMobileBaseUrl or hiddenSettings.FossilsMobileImportUrl.");
        }
        /// <summary>
        /// Returns the first non-blank API key, trimmed, or null; a missing key raises no
        /// exception.
        /// </summary>
        string GetApiKey()
        {
            string[] apiKeyKeys =
            {
                "FossilsMobileApiKey",
                "FossilMobileApiKey",
                "FossilWebPlatformApiKey",
                "WebPlatformApiKey",
                "MobileWebsiteApiKey"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in apiKeyKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }
        /// <summary>
        /// Maps the configured mode text to one of two fixed values. Matching ignores case after
        /// trimming: "ftp" gives "Ftp", while "webservice", "web service", "http", "httpapi" or
        /// "api" give "WebService". A value matching neither is skipped and the next key is tried.
        /// </summary>
        string GetTransferMode()
        {
            string[] modeKeys =
            {
                "FossilsMobileTransferMode",
                "FossilMobileTransferMode",
                "FossilWebPlatformTransferMode",
                "MobileWebsiteTransferMode"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in modeKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                string normalized = value.Trim();
                if (normalized.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                    return "Ftp";

                if (normalized.Equals("webservice", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("web service", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("httpapi", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("api", StringComparison.OrdinalIgnoreCase))
                {
                    return "WebService";
                }
            }

            // When no mode is recognised, an FTP host decides: a non-blank value under this single
            // key gives "Ftp", otherwise "WebService". The other host key names read by GetFtpHost
            // are not consulted here.
            string ftpHost = GetStringProperty(hiddenSettings, "FossilsMobileFtpHost") ?? GetStringProperty(_settings, "FossilsMobileFtpHost");
            return string.IsNullOrWhiteSpace(ftpHost) ? "WebService" : "Ftp";
        }
        /// <summary>
        /// Returns the first non-blank FTP host, trimmed, or throws InvalidOperationException when
        /// no key has one.
        /// </summary>
        string GetFtpHost()
        {
            string[] hostKeys =
            {
                "FossilsMobileFtpHost",
                "FossilMobileFtpHost",
                "FossilWebPlatformFtpHost",
                "MobileWebsiteFtpHost"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in hostKeys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            throw new InvalidOperationException("Impossible de trouver le serveur FTP de Fossils Mobile dans les settings.");
        }
        /// <summary>
        /// Returns the first positive port found, else 21, the standard FTP control port. Zero,
        /// negative values and non-integer text are skipped. For example, a hidden value "0" is
        /// non-null, so _settings is not asked for that key and the next key is tried.
        /// </summary>
        int GetFtpPort()
        {
            string[] portKeys =
            {
                "FossilsMobileFtpPort",
                "FossilMobileFtpPort",
                "FossilWebPlatformFtpPort",
                "MobileWebsiteFtpPort"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in portKeys)
            {
                int? value = GetNullableIntSetting(hiddenSettings, key) ?? GetNullableIntSetting(_settings, key);
                if (value.HasValue && value.Value > 0)
                    return value.Value;
            }

            return 21;
        }

        /// <summary>
        /// Same lookup for the FTP user name; throws InvalidOperationException when no key has a
        /// non-blank value.
        /// </summary>
        string GetFtpUserName()
        {
            string[] keys =
            {
                "FossilsMobileFtpUserName",
                "FossilsMobileFtpUsername",
                "FossilMobileFtpUserName",
                "FossilMobileFtpUsername",
                "FossilWebPlatformFtpUserName",
                "MobileWebsiteFtpUserName"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            throw new InvalidOperationException("Impossible de trouver le nom d'utilisateur FTP de Fossils Mobile dans les settings.");
        }

        /// <summary>
        /// Any non-null value is accepted, including an empty or whitespace string, so a configured
        /// empty password counts as found and is returned untrimmed. It throws only when every key
        /// yields null.
        /// </summary>
        string GetFtpPassword()
        {
            string[] keys =
            {
                "FossilsMobileFtpPassword",
                "FossilMobileFtpPassword",
                "FossilWebPlatformFtpPassword",
                "MobileWebsiteFtpPassword"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (value != null)
                    return value;
            }

            throw new InvalidOperationException("Impossible de trouver le mot de passe FTP de Fossils Mobile dans les settings.");
        }

        /// <summary>
        /// Remote folder for JSON uploads, trimmed; a fixed default folder is returned when no key
        /// is set.
        /// </summary>
        string GetFtpJsonFolder()
        {
            string[] keys =
            {
                "FossilsMobileFtpJsonRemoteFolder",
                "FossilMobileFtpJsonRemoteFolder",
                "FossilsMobileFtpJsonFolder",
                "FossilMobileFtpJsonFolder"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "/site1/Data/fossils";
        }

        /// <summary>
        /// Remote folder for images, trimmed, with its own fixed default when no key is set.
        /// </summary>
        string GetFtpImageFolder()
        {
            string[] keys =
            {
                "FossilsMobileFtpImageRemoteFolder",
                "FossilMobileFtpImageRemoteFolder",
                "FossilsMobileFtpImageFolder",
                "FossilMobileFtpImageFolder"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                string value = GetStringProperty(hiddenSettings, key) ?? GetStringProperty(_settings, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "/site1/wwwroot/images/fossils";
        }

        /// <summary>
        /// Returns true when no key holds a bool or parseable "true"/"false" text.
        /// </summary>
        bool GetFtpUseBinary()
        {
            string[] keys = { "FossilsMobileFtpUseBinary", "FossilMobileFtpUseBinary" };
            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                bool? value = GetNullableBoolSetting(hiddenSettings, key) ?? GetNullableBoolSetting(_settings, key);
                if (value.HasValue)
                    return value.Value;
            }

            return true;
        }

        /// <summary>
        /// Same rule as GetFtpUseBinary: an unset or unparseable value returns true.
        /// </summary>
        bool GetFtpUsePassive()
        {
            string[] keys = { "FossilsMobileFtpUsePassive", "FossilMobileFtpUsePassive" };
            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                bool? value = GetNullableBoolSetting(hiddenSettings, key) ?? GetNullableBoolSetting(_settings, key);
                if (value.HasValue)
                    return value.Value;
            }

            return true;
        }

        /// <summary>
        /// Returns false when unset. Values parse as in GetNullableBoolSetting, so text such as
        /// "yes" or "1" is ignored and the next key is tried.
        /// </summary>
        bool GetOverwriteExistingDefault()
        {
            string[] keys =
            {
                "FossilsMobileOverwriteExistingDefault",
                "FossilMobileOverwriteExistingDefault",
                "FossilsMobileOverwriteDefault",
                "FossilMobileOverwriteDefault"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                bool? value = GetNullableBoolSetting(hiddenSettings, key) ?? GetNullableBoolSetting(_settings, key);
                if (value.HasValue)
                    return value.Value;
            }

            return false;
        }

        /// <summary>
        /// Reads a whole number of seconds, and only positive values count. For example, 120 gives
        /// two minutes, while 0, negatives or non-numeric text are skipped; with nothing usable the
        /// timeout is five minutes.
        /// </summary>
        TimeSpan GetTransferTimeout()
        {
            string[] keys =
            {
                "FossilsMobileTransferTimeoutSeconds",
                "FossilMobileTransferTimeoutSeconds",
                "FossilsMobileTimeoutSeconds",
                "FossilMobileTimeoutSeconds"
            };

            object hiddenSettings = _settings?
                .GetType()
                .GetProperty("hiddenSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(_settings);

            foreach (string key in keys)
            {
                int? seconds = GetNullableIntSetting(hiddenSettings, key) ?? GetNullableIntSetting(_settings, key);
                if (seconds.HasValue && seconds.Value > 0)
                    return TimeSpan.FromSeconds(seconds.Value);
            }

            return TimeSpan.FromMinutes(5);
        }
        /// <summary>
        /// Reads a property by name, ignoring case and visibility, and converts int, long, short,
        /// byte or integer text to int?. A null target, missing property, null value, any other
        /// type (such as double or decimal) or unparseable text gives null.
        /// </summary>
        static int? GetNullableIntSetting(object target, string propertyName)
        {
            if (target == null)
                return null;

            try
            {
                object value = target.GetType()
                    .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)?
                    .GetValue(target);

                if (value == null)
                    return null;

                switch (value)
                {
                    case int intValue:
                        return intValue;
                    case long longValue:
                        // checked makes a long outside the int range throw OverflowException,
                        // which the catch turns into null; for example, 3000000000 yields null
                        // instead of a wrapped negative number.
                        return checked((int)longValue);
                    case short shortValue:
                        return shortValue;
                    case byte byteValue:
                        return byteValue;
                    case string text when int.TryParse(text, out int parsedInt):
                        return parsedInt;
                    default:
                        return null;
                }
            }
            catch
            {
                // Exceptions from the property getter, or an AmbiguousMatchException when two
                // properties differ only by case, also end here as null.
                return null;
            }
        }
        /// <summary>
        /// Same lookup as GetNullableIntSetting, for booleans. A bool is returned as is, and text
        /// is parsed with bool.TryParse, which accepts "true" or "false" in any letter case;
        /// everything else, including numbers, gives null.
        /// </summary>
        static bool? GetNullableBoolSetting(object target, string propertyName)
        {
            if (target == null)
                return null;

            try
            {
                object value = target.GetType()
                    .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)?
                    .GetValue(target);

                if (value == null)
                    return null;

                switch (value)
                {
                    case bool boolValue:
                        return boolValue;
                    case string text when bool.TryParse(text, out bool parsedBool):
                        return parsedBool;
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, unchanged and
        /// untrimmed; returns null when all are blank or none are given.
        /// </summary>
        static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return null;
        }
        /// <summary>
        /// Guid.Empty is treated like a missing id, as are null and unparseable text.
        /// </summary>
        private static Guid? ParseGuidOrNull(string value)
        {
            if (Guid.TryParse(value, out Guid result) && result != Guid.Empty)
                return result;

            return null;
        }
        /// <summary>
        /// Turns an image path declared inside a record JSON into an existing full path, or null.
        /// Surrounding whitespace and double quotes are removed first, so "\"img.jpg\"" becomes
        /// img.jpg.
        /// </summary>
        private static string ResolveImagePath(string jsonPath, string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
                return null;

            try
            {
                string candidate = imagePath.Trim().Trim('"');
                // A rooted path is used only when that exact file exists; no other folder is
                // searched.
                if (Path.IsPathRooted(candidate))
                {
                    string full = Path.GetFullPath(candidate);
                    return File.Exists(full) ? full : null;
                }

                string baseDirectory = Path.GetDirectoryName(jsonPath);
                // Relative paths are resolved by CollectionDataPathProvider.ResolvePath from the
                // JSON file's folder and the images folder constant; the result counts only when
                // it names an existing file.
                string resolved = CollectionDataPathProvider.ResolvePath(candidate,
                baseDirectory,
                CollectionDataPathProvider.ImagesFolder);
                return !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved) ? Path.GetFullPath(resolved) : null;
            }
            catch
            {
                // Any exception during path handling ends as null, which lets ReadPreviewItem fall
                // back to a same-name image.
                return null;
            }
        }
        /// <summary>
        /// Looks beside the JSON file for an image with the same base name, trying extensions in
        /// the listed order. For "A12.json" with both A12.png and A12.jpg present, A12.jpg is
        /// returned because .jpg is tried first. Returns null when the folder is missing or no
        /// candidate exists.
        /// </summary>
        private static string FindImageWithSameName(string jsonPath)
        {
            string directory = Path.GetDirectoryName(jsonPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return null;

            string jsonName = Path.GetFileNameWithoutExtension(jsonPath);
            string[] extensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

            foreach (string extension in extensions)
            {
                string candidate = Path.Combine(directory, jsonName + extension);
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }
        /// <summary>
        /// Loads one record file into an IndexInfo, detecting its kind from the content with
        /// Specimens as the fallback. item is preset by IndexInfo.Create, so it has a value even
        /// when reading throws; after a parse failure it holds the placeholder set by
        /// TryParseRecordDetailed. The JSON text is parsed twice, once to detect the kind and once
        /// to build the entry.
        /// </summary>
        private static bool TryLoadRecord(string filePathName, out IndexInfo item)
        {
            item = IndexInfo.Create(filePathName, CollectionKind.Specimens);

            try
            {
                string json = File.ReadAllText(filePathName, System.Text.Encoding.UTF8);
                CollectionKind resolvedEntryType = DetectRecordKind(json, CollectionKind.Specimens);
                return TryParseRecord(json, filePathName, resolvedEntryType, out item);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as TryParseRecordDetailed, with the error message discarded.
        /// </summary>
        private static bool TryParseRecord(string json, string filePathName, CollectionKind entryType, out IndexInfo item)
        {
            return TryParseRecordDetailed(json, filePathName, entryType, out item, out _);
        }

        /// <summary>
        /// Builds an IndexInfo with two display lines from record JSON. CollectionKind.Specimens
        /// takes the specimen branch, and every other kind is handled as a site. When parsing or
        /// any later step throws, it returns false, sets a message, and leaves the IndexInfo.Create
        /// placeholder in item.
        /// </summary>
        private static bool TryParseRecordDetailed(string json, string filePathName, CollectionKind entryType, out IndexInfo item, out string errorMessage)
        {
            item = IndexInfo.Create(filePathName, entryType);
            errorMessage = null;

            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;

                if (entryType == CollectionKind.Specimens)
                {
                    string inventoryNumber = GetJsonPathText(root, "record_identity", "inventory_number");


                    // Unparseable, missing or empty ids become null through ParseGuidOrNull, so
                    // the entry then has no structure link.
                    Guid? structureUniqueId = ParseGuidOrNull(GetJsonPathText(root, "record_identity", "unique_id"));
                    Guid? structureParentUniqueId = ParseGuidOrNull(GetJsonPathText(root, "specimen_structure", "parent_specimen_unique_id"));

                    string kingdom = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "kingdom");
                    string phylum = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "phylum");
                    string endClass = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "class");
                    string order = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "order");
                    string family = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "family");
                    string genus = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "genus");
                    string species = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "species");
                    string commonName = GetJsonPathText(root, "taxonomy_and_identification", "scientific_classification", "common_name");

                    // Building the taxon line according to the display settings

                    string line2Added = string.Empty;

                    // Short form keeps only the most specific rank present among species, genus,
                    // family, order and class, followed by ", ", and puts phylum in front. For
                    // example, an empty species, genus "G" and phylum "P" give "P, G, " before
                    // trimming. With no rank and no phylum the common name is used instead.
                    if (_taxonShort == true)
                    {
                        if (!string.IsNullOrEmpty(species))
                            line2Added += $"{species}, ";
                        if (string.IsNullOrEmpty(line2Added) == true && !string.IsNullOrEmpty(genus))
                            line2Added += $"{genus}, ";
                        if (string.IsNullOrEmpty(line2Added) == true && !string.IsNullOrEmpty(family))
                            line2Added += $"{family}, ";
                        if (string.IsNullOrEmpty(line2Added) == true && !string.IsNullOrEmpty(order))
                            line2Added += $"{order}, ";
                        if (string.IsNullOrEmpty(line2Added) == true && !string.IsNullOrEmpty(endClass))
                            line2Added += $"{endClass}, ";
                        if (!string.IsNullOrEmpty(phylum))
                            line2Added = $"{phylum}, {line2Added}";
                        if (string.IsNullOrEmpty(line2Added))
                            line2Added = commonName;
                    }
                    else
                    {
                        // Full form, used for any _taxonShort value other than true: every present
                        // rank from species to class is added with ", " after it, and phylum comes
                        // last without a separator, so all ranks give "S, G, F, O, C, P". The
                        // common name is not used here.
                        if (!string.IsNullOrEmpty(species))
                            line2Added += $"{species}, ";
                        if (!string.IsNullOrEmpty(genus))
                            line2Added += $"{genus}, ";
                        if (!string.IsNullOrEmpty(family))
                            line2Added += $"{family}, ";
                        if (!string.IsNullOrEmpty(order))
                            line2Added += $"{order}, ";
                        if (!string.IsNullOrEmpty(endClass))
                            line2Added += $"{endClass}, ";
                        if (!string.IsNullOrEmpty(phylum))
                            line2Added += $"{phylum}";
                    }

                    // Parenthesised author text is stripped from the whole built line, e.g. "S
                    // (Author), G" becomes "S, G".
                    if (_taxonWithoutAuthor == true)
                        line2Added = RemoveTextBetweenParentheses(line2Added);

                    // Blank inventory or taxon lines get fixed placeholder texts. LastWriteTimeUtc
                    // is DateTime.MinValue when filePathName does not exist on disk.
                    item = new IndexInfo
                    {
                        Kind = CollectionKind.Specimens,
                        Path = Path.GetFullPath(filePathName),
                        FileName = Path.GetFileName(filePathName),
                        DisplayLine1 = string.IsNullOrWhiteSpace(inventoryNumber)
                            ? "(inventory not completed)"
                            : inventoryNumber.Trim(),
                        DisplayLine2 = string.IsNullOrWhiteSpace(line2Added)
                            ? "(taxon not specified)"
                            : line2Added.Trim(),
                        LastWriteTimeUtc = File.Exists(filePathName) ? File.GetLastWriteTimeUtc(filePathName) : DateTime.MinValue,
                        StructureUniqueId = structureUniqueId,
                        StructureParentUniqueId = structureParentUniqueId
                    };
                }
                else
                {
                    // The ?? chain falls through only on null, so the file name without extension
                    // is used when neither designation nor inventory number is returned. If
                    // GetJsonPathText returns a blank non-null designation, that blank wins and
                    // DisplayLine1 becomes the site placeholder.
                    string siteDesignation = GetJsonPathText(root, "record_identity", "designation")
                        ?? GetJsonPathText(root, "record_identity", "inventory_number")
                        ?? Path.GetFileNameWithoutExtension(filePathName);

                    // Period, region and formation each take the first non-blank of their
                    // alternative JSON paths, in the order listed.
                    string period = FirstNonEmpty(
                        GetJsonPathText(root, "geology_and_context", "lithostratigraphy", "geological_period"),
                        GetJsonPathText(root, "geology_and_context", "lithostratigraphy", "period"),
                        GetJsonPathText(root, "geology_and_context", "geological_age", "period"));

                    string region = FirstNonEmpty(
                        GetJsonPathText(root, "geology_and_context", "lithostratigraphy", "region"),
                        GetJsonPathText(root, "provenance", "region"),
                        GetJsonPathText(root, "site_direction", "region"),
                        GetJsonPathText(root, "localisation", "region"));

                    string formation = FirstNonEmpty(
                        GetJsonPathText(root, "geology_and_context", "lithostratigraphy", "formation"),
                        GetJsonPathText(root, "geology_and_context", "formation"));

                    // Blank parts are dropped and the rest trimmed and joined with ", "; for
                    // example, period "Jurassic", no region and formation " Formation A " give
                    // "Jurassic, Formation A".
                    string lithostratigraphyLine = string.Join(", ",
                        new[] { period, region, formation }
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Select(v => v.Trim()));

                    item = new IndexInfo
                    {
                        Kind = CollectionKind.Sites,
                        Path = Path.GetFullPath(filePathName),
                        FileName = Path.GetFileName(filePathName),
                        DisplayLine1 = string.IsNullOrWhiteSpace(siteDesignation)
                            ? "(site not completed)"
                            : siteDesignation.Trim(),
                        DisplayLine2 = string.IsNullOrWhiteSpace(lithostratigraphyLine)
                            ? "(lithostratigraphy not specified)"
                            : lithostratigraphyLine,
                        LastWriteTimeUtc = File.Exists(filePathName) ? File.GetLastWriteTimeUtc(filePathName) : DateTime.MinValue
                    };
                }

                return true;
            }
            catch (JsonException ex)
            {
                string context = ex.LineNumber.HasValue || ex.BytePositionInLine.HasValue
                    ? $" (line {ex.LineNumber?.ToString() ?? "?"}, byte {ex.BytePositionInLine?.ToString() ?? "?"})"
                    : string.Empty;
                errorMessage = ex.Message + context;
                return false;
            }
            catch (Exception ex)
            {
                // Other failures inside the try, such as full-path or last-write-time errors,
                // return only the exception message.
                errorMessage = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Removes each parenthesised group together with the whitespace before it, then trims the
        /// ends; for example, "Genus (Author) species" becomes "Genus species". The lazy match ends
        /// at the first ")", and null or empty input is returned as is.
        /// </summary>
        public static string RemoveTextBetweenParentheses(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            return Regex.Replace(input, @"\s*\(.*?\)", "").Trim();
        }
        /// <summary>
        /// Chooses the record kind from top-level JSON sections. An object-valued
        /// taxonomy_and_identification means Specimens and is checked first, so it wins when both
        /// sections exist; an object-valued geology_and_context means Sites. A non-object root or
        /// neither section returns fallback.
        /// </summary>
        private static CollectionKind DetectRecordKind(string json, CollectionKind fallback)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return fallback;

                if (root.TryGetProperty("taxonomy_and_identification", out JsonElement taxonomy) && taxonomy.ValueKind == JsonValueKind.Object)
                    return CollectionKind.Specimens;

                if (root.TryGetProperty("geology_and_context", out JsonElement geology) && geology.ValueKind == JsonValueKind.Object)
                    return CollectionKind.Sites;
            }
            catch
            {
                // Fallback on the current collection/export type when JSON cannot be inspected.
            }

            return fallback;
        }
    }
}
