/*
 * Decides how the program may use a collection's data folder and returns a CollectionAccessResult
 * that holds a state, the resolved paths and a message for the user. Evaluate runs its checks in a
 * fixed order, cheapest and most fundamental first, and returns at the first one that fails: no
 * collection, then a folder path that cannot be parsed, then a folder that is missing or cannot be
 * listed, then licence and configuration limits, and finally an optional write test. Only the
 * write test touches the disk to write; every earlier step only reads. The current edition is
 * taken from FeatureManager unless the caller supplies one.
 */
using CalteMex.Licensing;
using System;
using System.IO;

namespace CalteMex.Collections
{
    public sealed class CollectionAccessEvaluator
    {
        /// <summary>
        /// Exceptions other than the filtered types in each catch propagate to the caller. When
        /// testWriteAccess is false, a collection that passes every other check is reported
        /// ReadWrite without any proof that writing works.
        /// </summary>
        public CollectionAccessResult Evaluate(
            CollectionDefinition? collection,
            bool testWriteAccess = true,
            CalteMexEdition? editionOverride = null)
        {
            if (collection == null)
            {
                return CollectionAccessResult.NoCollection;
            }

            // Building CollectionPaths is the first point where a malformed DataFolder string
            // fails, so it is wrapped here and turned into an Invalid result that has no Paths.
            CollectionPaths paths;
            try
            {
                paths = new CollectionPaths(collection.DataFolder);
            }
            catch (Exception ex) when (
                ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return new CollectionAccessResult
                {
                    State = CollectionAccessState.Invalid,
                    Message = "The collection data folder is invalid: " + ex.Message
                };
            }

            if (!Directory.Exists(paths.DataFolder))
            {
                return new CollectionAccessResult
                {
                    State = CollectionAccessState.Unavailable,
                    Paths = paths,
                    Message =
                        "The collection data folder is unavailable. The drive may be " +
                        "disconnected or the network location may be offline."
                };
            }

            try
            {
                // This detects offline network shares and revoked permissions
                // without loading the potentially long collection record list.
                using var entries =
                    Directory.EnumerateFileSystemEntries(paths.DataFolder).GetEnumerator();

                // The call that creates the enumerator and the first MoveNext are both inside the
                // try, so a failure raised by either is caught. The result of MoveNext is
                // discarded because an empty folder is still readable.
                _ = entries.MoveNext();
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                return new CollectionAccessResult
                {
                    State = CollectionAccessState.Unavailable,
                    Paths = paths,
                    Message = "The collection folder cannot be read: " + ex.Message
                };
            }

            // editionOverride lets a caller evaluate access as if another edition were active.
            var edition = editionOverride ?? FeatureManager.CurrentEdition;

            // The ownership check comes before IsReadOnly, so an institutional collection opened
            // without the Institutional edition always gets the licence message, even when it is
            // also configured as read-only.
            if (collection.OwnershipCategory == CollectionOwnershipCategory.Institutional &&
                edition != CalteMexEdition.Institutional)
            {
                return new CollectionAccessResult
                {
                    State = CollectionAccessState.ReadOnly,
                    Paths = paths,
                    Message =
                        "This collection is institution-owned. It remains readable, but " +
                        "changes require an active CalteMex Institutional licence."
                };
            }

            if (collection.IsReadOnly)
            {
                return new CollectionAccessResult
                {
                    State = CollectionAccessState.ReadOnly,
                    Paths = paths,
                    Message = "The collection is configured as read-only."
                };
            }

            if (!testWriteAccess)
            {
                return new CollectionAccessResult
                {
                    State = CollectionAccessState.ReadWrite,
                    Paths = paths,
                    Message = "The collection folder is available."
                };
            }

            // A fresh GUID in the file name keeps each probe from clashing with existing files or
            // with concurrent probes.
            var probePath = Path.Combine(
                paths.DataFolder,
                $".caltemex_access_probe_{Guid.NewGuid():N}.tmp");

            try
            {
                // CreateNew never overwrites an existing file. WriteThrough together with
                // Flush(flushToDisk: true) pushes the single byte to storage, so a disk or share
                // that accepts the open but fails on the actual write is still detected here.
                using (var stream = new FileStream(
                           probePath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None,
                           bufferSize: 1,
                           FileOptions.WriteThrough))
                {
                    stream.WriteByte(0);
                    stream.Flush(flushToDisk: true);
                }

                // If this delete throws after the write has succeeded, control moves to the catch
                // below: the folder is reported ReadOnly and TryDelete tries once more to remove
                // the probe.
                File.Delete(probePath);

                return new CollectionAccessResult
                {
                    State = CollectionAccessState.ReadWrite,
                    Paths = paths,
                    Message = "The collection folder is available for reading and writing."
                };
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                TryDelete(probePath);

                return new CollectionAccessResult
                {
                    State = CollectionAccessState.ReadOnly,
                    Paths = paths,
                    Message =
                        "The collection folder is readable but CalteMex cannot " +
                        "write to it: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Best-effort removal of a leftover probe file. Any exception is swallowed so that cleanup
        /// can never replace the access result being returned.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }
    }
}
