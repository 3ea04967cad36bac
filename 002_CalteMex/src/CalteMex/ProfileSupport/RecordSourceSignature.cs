/*
 * Builds a value-equal fingerprint of the three profile sources (dropdown, geology, taxonomy)
 * behind a specimen record: each cleaned profile name, its resolved full path, last-write ticks
 * and length, plus the collection path generation. Create cleans the names, resolves paths through
 * a static cache keyed by generation and names, then stamps each file through a second,
 * short-lived cache. Because record equality compares every component, an edited file or a new
 * generation yields an unequal signature. ClearResolvedPathCache empties both caches.
 */
namespace CalteMex.ProfileSupport;

using CalteMex.Collections;
using CalteMex.Entities;

using System;
using System.Collections.Concurrent;
using System.IO;

public sealed record RecordSourceSignature(
        string DropdownProfile,
        string DropdownFile,
        long DropdownLastWriteUtcTicks,
        long DropdownLength,
        string GeologyProfile,
        string GeologyFile,
        long GeologyLastWriteUtcTicks,
        long GeologyLength,
        string TaxonomyProfile,
        string TaxonomyFile,
        long TaxonomyLastWriteUtcTicks,
        long TaxonomyLength,
        long CollectionPathGeneration)
{// Avoid repeatedly opening and verifying profile files.
 private sealed record ResolvedSourcePaths(
        string DropdownFile,
        string GeologyFile,
		string TaxonomyFile);
	
	/// <summary>
	/// Entries persist until removed or cleared; a new generation simply produces new keys.
	/// </summary>
	private static readonly ConcurrentDictionary<string, ResolvedSourcePaths> ResolvedPathCache =
		new(StringComparer.OrdinalIgnoreCase);

	private sealed record CachedSourceStamp(
		FileStamp Stamp,
		DateTime CheckedUtc);

	private static readonly ConcurrentDictionary<string, CachedSourceStamp> SourceStampCache =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// A file edit can go unseen for up to this long.
	/// </summary>
	private static readonly TimeSpan SourceStampCacheDuration = TimeSpan.FromSeconds(1);

	public static RecordSourceSignature Create(MuseumSpecimenRecord? record)
	{
		string dropdownProfile = Clean(record?.RecordIdentity?.DropdownProfile);

		// Blank geology falls back to the dropdown profile, so dropdown "A" with geology " " gives
		// geology "A".
		string geologyProfile = Clean(
			string.IsNullOrWhiteSpace(record?.RecordIdentity?.GeologyProfile)
				? record?.RecordIdentity?.DropdownProfile
				: record?.RecordIdentity?.GeologyProfile);

		string taxonomyProfile = Clean(record?.RecordIdentity?.TaxonomyProfile);
		long collectionPathGeneration =
			CollectionDataPathProvider.Generation;

		// Generation 3 with profiles "A", "A" and none gives key "3|A|A|".
		string requestKey =
			collectionPathGeneration + "|" +
			dropdownProfile + "|" +
			geologyProfile + "|" +
			taxonomyProfile;

		// Empty string marks a path that failed to resolve.
		ResolvedSourcePaths resolved = ResolvedPathCache.GetOrAdd(requestKey, _ =>
			new ResolvedSourcePaths(
				ResolveOrDefault(
					() => ProfileAwareDropdownResolver.ResolveDropdownProfileFile(dropdownProfile)) ?? string.Empty,
				ResolveOrDefault(
					() => GeologyProfileResolver.ResolveGeologyProfileFile(geologyProfile)) ?? string.Empty,
				ResolveOrDefault(
					() => ProfileAwareDropdownResolver.ResolveTaxonomyProfileFile(taxonomyProfile)) ?? string.Empty));

		// Do not retain a failed path resolution. Missing profile data should be
		// re-evaluated rather than pinning the record to incomplete normalization.
		if ((!string.IsNullOrWhiteSpace(dropdownProfile) && string.IsNullOrWhiteSpace(resolved.DropdownFile)) ||
			(!string.IsNullOrWhiteSpace(geologyProfile) && string.IsNullOrWhiteSpace(resolved.GeologyFile)) ||
			(!string.IsNullOrWhiteSpace(taxonomyProfile) && string.IsNullOrWhiteSpace(resolved.TaxonomyFile)))
		{
			// Removal happens after the lookup, so this call still stamps the empty path.
			ResolvedPathCache.TryRemove(requestKey, out _);
		}

		// A blank path yields the default stamp: null path, zero ticks and length.
		FileStamp dropdownStamp = GetFileStamp(resolved.DropdownFile);
		FileStamp geologyStamp = GetFileStamp(resolved.GeologyFile);
		FileStamp taxonomyStamp = GetFileStamp(resolved.TaxonomyFile);

		return new RecordSourceSignature(
			dropdownProfile,
			dropdownStamp.Path,
			dropdownStamp.LastWriteUtcTicks,
			dropdownStamp.Length,
			geologyProfile,
			geologyStamp.Path,
			geologyStamp.LastWriteUtcTicks,
			geologyStamp.Length,
			taxonomyProfile,
			taxonomyStamp.Path,
			taxonomyStamp.LastWriteUtcTicks,
			taxonomyStamp.Length,
			collectionPathGeneration);
	}

	public static void ClearResolvedPathCache()
	{
		ResolvedPathCache.Clear();
		SourceStampCache.Clear();
	}
	private readonly record struct FileStamp(
		string Path,
		long LastWriteUtcTicks,
		long Length)
	{
		public static FileStamp ReadFileStamp(string? path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return default;
			}

			try
			{
				string fullPath = System.IO.Path.GetFullPath(path);

				FileInfo info = new(fullPath);

				return info.Exists
					? new FileStamp(
						fullPath,
						info.LastWriteTimeUtc.Ticks,
						info.Length)
					: new FileStamp(fullPath, 0, 0);
			}
			catch
			{
				// Failure keeps the raw, unnormalized path.
				return new FileStamp(path, 0, 0);
			}
		}
	}
	private static FileStamp GetFileStamp(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return default;
		}

		string key;

		try
		{
			// Normalizing lets relative and absolute spellings share one cache entry.
			key = Path.GetFullPath(path);
		}
		catch
		{
			key = path;
		}

		DateTime now = DateTime.UtcNow;

		if (SourceStampCache.TryGetValue(key, out CachedSourceStamp? cached) &&
			(now - cached.CheckedUtc) < SourceStampCacheDuration)
		{
			return cached.Stamp;
		}

		FileStamp stamp = FileStamp.ReadFileStamp(key);

		// Concurrent callers may both read the file; the later write wins.
		SourceStampCache[key] = new CachedSourceStamp(
			stamp,
			now);

		return stamp;
	}
	private static string Clean(string? value)
	{
		// Outer whitespace is trimmed before quotes, so `  "Main" ` becomes `Main`.
		return string.IsNullOrWhiteSpace(value)
			? string.Empty
			: value.Trim().Trim('"');
	}

	private static string? ResolveOrDefault(Func<string?> resolver)
	{
		try
		{
			string? value = resolver();
			// Blank results and exceptions both become null, which Create turns into an empty
			// path.
			return string.IsNullOrWhiteSpace(value)
				? null
				: Path.GetFullPath(value);
		}
		catch
		{
			return null;
		}
	}
}
