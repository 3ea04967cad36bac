namespace CalteMex.Geology.Persistence;

using System.Text.Json;
using CalteMex.Geology.Domain;
using CalteMex.Licensing;
using CalteMex.Storage;

/// <summary>
/// Describes one JSON geology profile file.
/// </summary>
public sealed class GeologyProfileFileInfo
{
    /// <summary>
    /// Gets the absolute file path.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the profile name derived from the filename.
    /// </summary>
    public string ProfileName { get; init; } = string.Empty;

    /// <inheritdoc />
    public override string ToString()
    {
        return this.ProfileName;
    }
}

/// <summary>
/// Result of loading one geology JSON profile.
/// </summary>
public sealed class GeologyCatalogLoadResult
{
    /// <summary>
    /// Gets the loaded geology catalog.
    /// </summary>
    public GeologyCatalog Catalog { get; init; } = new GeologyCatalog();

    /// <summary>
    /// Gets a value indicating whether the file existed.
    /// </summary>
    public bool FileExists { get; init; }

    /// <summary>
    /// Gets a value indicating whether parsing succeeded.
    /// </summary>
    public bool IsValidJson { get; init; } = true;

    /// <summary>
    /// Gets the parse error, when present.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Loads and saves JSON geology profiles.
/// </summary>
public sealed class JsonGeologyCatalogStore : IGeologyCatalogStore
{
    /// <summary>
    /// These options serve both reading and writing: reads accept comments, trailing commas and any
    /// property case; writes omit nulls; enums use their names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter(),
        },
    };

    /// <summary>
    /// Discovers geology profiles in a directory or beside a JSON file.
    /// </summary>
    /// <param name="pathOrDirectory">File path or directory path.</param>
    /// <returns>Discovered geology profiles.</returns>
    public IReadOnlyList<GeologyProfileFileInfo> DiscoverProfiles(string pathOrDirectory)
    {
        string directory = ResolveSearchDirectory(pathOrDirectory);
        // A missing folder gives an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return Array.Empty<GeologyProfileFileInfo>();
        }

        // Only the top folder is searched, so the dated copies in the Backups subfolder never
        // appear as profiles.
        return Directory
            .EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new GeologyProfileFileInfo
            {
                FilePath = Path.GetFullPath(path),
                ProfileName = Path.GetFileNameWithoutExtension(path),
            })
            .OrderBy(item => item.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Loads one JSON geology profile.
    /// </summary>
    /// <param name="profileJsonPath">Profile JSON path.</param>
    /// <returns>Load result.</returns>
    public GeologyCatalogLoadResult Load(string profileJsonPath)
    {
        if (string.IsNullOrWhiteSpace(profileJsonPath))
        {
            // A blank path is rejected the same way as null.
            throw new ArgumentNullException(nameof(profileJsonPath));
        }

        string profileName = Path.GetFileNameWithoutExtension(profileJsonPath);
        try
        {
            // A failed read is reported as a missing file with a default catalog, and IsValidJson
            // stays true.
            if (!SharedJsonFileStore.TryReadText(profileJsonPath, out string? json))
            {
                var emptyCatalog = CreateDefaultCatalog(profileName);
                return new GeologyCatalogLoadResult
                {
                    Catalog = emptyCatalog,
                    FileExists = false,
                };
            }

            json ??= string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                return new GeologyCatalogLoadResult
                {
                    Catalog = CreateDefaultCatalog(profileName),
                    FileExists = true,
                    IsValidJson = false,
                    ErrorMessage = "The geology profile file is empty.",
                };
            }

            // The JSON literal null deserializes to null, so it falls back to a default catalog.
            var catalog = JsonSerializer.Deserialize<GeologyCatalog>(json, SerializerOptions)
                          ?? CreateDefaultCatalog(profileName);
            catalog.Normalize(profileName);
            return new GeologyCatalogLoadResult
            {
                Catalog = catalog,
                FileExists = true,
            };
        }
        catch (SharedStorageUnavailableException)
        {
            // Storage outages are thrown to the caller instead of being reported as an invalid
            // file.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON, returns a default catalog marked as
            // existing but invalid.
            return new GeologyCatalogLoadResult
            {
                Catalog = CreateDefaultCatalog(profileName),
                FileExists = true,
                IsValidJson = false,
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Saves one JSON geology profile.
    /// </summary>
    /// <param name="profileJsonPath">Profile JSON path.</param>
    /// <param name="catalog">Catalog to save.</param>
    /// <param name="createBackup">When true, backs up the previous file.</param>
    public void Save(string profileJsonPath, GeologyCatalog catalog, bool createBackup = true)
    {
        if (string.IsNullOrWhiteSpace(profileJsonPath))
        {
            throw new ArgumentNullException(nameof(profileJsonPath));
        }

        if (catalog is null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        // The check runs before any folder is created or file is written, so a refused save leaves
        // the disk unchanged.
        CollectionMutationGuard.Demand("save a geology profile");

        string fullPath = Path.GetFullPath(profileJsonPath);
        string? directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Load normalizes against the file name too, so a saved profile and one read back get the
        // same name.
        catalog.Normalize(Path.GetFileNameWithoutExtension(fullPath));
        string json = JsonSerializer.Serialize(catalog, SerializerOptions);
        // The dated copy below is made only when a ".bak" file sits beside the target after this
        // write.
        SharedJsonFileStore.WriteJsonText(fullPath, json, false, true);

        if (createBackup && !string.IsNullOrWhiteSpace(directory))
        {
            string backupPath = fullPath + ".bak";
            if (File.Exists(backupPath))
            {
                string backupDirectory = Path.Combine(directory, "Backups");
                Directory.CreateDirectory(backupDirectory);
                // The stamp is local time to the millisecond; a profile named Basalt gets
                // "Basalt_", eight date digits, an underscore and nine time digits.
                string destination = $"{Path.GetFileNameWithoutExtension(fullPath)}_{DateTime.Now:yyyyMMdd_HHmmssfff}.json";
                string destinationPath = Path.Combine(backupDirectory, destination);
                // If a copy with the same stamp already exists, it is kept and no new copy is
                // made.
                if (!File.Exists(destinationPath))
                {
                    File.Copy(backupPath, destinationPath, overwrite: false);
                }
            }
        }
    }

    /// <summary>
    /// Builds a safe JSON profile file path using the profile name as the filename.
    /// </summary>
    /// <param name="pathOrDirectory">File path or directory path.</param>
    /// <param name="profileName">Profile name.</param>
    /// <returns>Fully qualified path.</returns>
    public string BuildProfileFilePath(string pathOrDirectory, string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new ArgumentNullException(nameof(profileName));
        }

        string directory = ResolveSearchDirectory(pathOrDirectory);
        if (string.IsNullOrWhiteSpace(directory))
        {
            // With no usable folder, the profile is placed in the application folder.
            directory = AppContext.BaseDirectory;
        }

        string fileName = SanitizeProfileFileName(profileName.Trim()) + ".json";
        return Path.Combine(directory, fileName);
    }

    private static GeologyCatalog CreateDefaultCatalog(string profileName)
    {
        var catalog = new GeologyCatalog
        {
            Profile = { Name = string.IsNullOrWhiteSpace(profileName) ? "Default" : profileName },
        };
        catalog.Normalize(profileName);
        return catalog;
    }

    private static string ResolveSearchDirectory(string? pathOrDirectory)
    {
        if (string.IsNullOrWhiteSpace(pathOrDirectory))
        {
            return string.Empty;
        }

        // Surrounding double quotes from a pasted path are removed.
        string trimmed = pathOrDirectory.Trim().Trim('"');
        // A path ending in ".json" counts as a file even if it does not exist, and its folder is
        // searched.
        if (File.Exists(trimmed) || string.Equals(Path.GetExtension(trimmed), ".json", StringComparison.OrdinalIgnoreCase))
        {
            // A root path has no parent directory, so the application folder is used.
            return Path.GetDirectoryName(Path.GetFullPath(trimmed)) ?? AppContext.BaseDirectory;
        }

        return Path.GetFullPath(trimmed);
    }

    private static string SanitizeProfileFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become underscores and trailing dots are dropped, so "a/b." becomes
        // "a_b".
        string sanitized = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        // A name with nothing usable left is saved as "Geology".
        return string.IsNullOrWhiteSpace(sanitized) ? "Geology" : sanitized;
    }
}
