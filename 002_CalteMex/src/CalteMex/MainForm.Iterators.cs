/*
 * Enumerator classes that give MainForm lazy string sequences: JSON file paths under a taxonomy
 * root, candidate paths for a typed path, string values found by property name in JSON or in
 * object graphs, two configured folders, file base names from folders, and ancestor directories.
 * Each class is both the sequence and its cursor. GetEnumerator hands out the same instance when
 * its state is -2 on the creating thread, and a new instance otherwise, copying the public input
 * fields into private working fields. MoveNext switches on an integer state, and any inner
 * enumerators it holds are disposed innermost first when iteration ends, fails or is abandoned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;

namespace CalteMex;

public partial class MainForm : Form
{
    private sealed partial class JsonFileEnumerator : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// Reset is not supported; a new pass has to come from GetEnumerator, which starts a cursor
        /// at state 0.
        /// </summary>
        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        /// <summary>
        /// Non-generic Current returns the same path as the typed Current property.
        /// </summary>
        object? System.Collections.IEnumerator.Current => Current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            JsonFileEnumerator enumerator;
            // This object is reused as the cursor only in state -2 on the thread that built it;
            // any other call, such as a second foreach over the same sequence, gets its own
            // instance so two passes never share fileEnumerator or State.
            if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
            {
                State = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new JsonFileEnumerator(0);
            }
            // The root is copied into the cursor here, so a later change to RootPath only affects
            // enumerators obtained afterwards.
            enumerator.taxonomyRoot = RootPath;
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }


    /// <summary>
    /// Yields the *.json files below the taxonomy root, all subfolders included, skipping names
    /// that start with "~" (as EnumerateTaxonomyJsonFiles does).
    /// </summary>
    private sealed partial class JsonFileEnumerator
    {
        /// <summary>
        /// State values: 0 not started, 1 walking files, -1 finished, -2 set by Dispose and
        /// accepted by GetEnumerator for reuse.
        /// </summary>
        private int State;
        /// <summary>
        /// Thread that constructed the instance; GetEnumerator compares it before reusing this
        /// object.
        /// </summary>
        private int ThreadId;
        /// <summary>
        /// Working copy of RootPath read by MoveNext; filled in only by GetEnumerator.
        /// </summary>
        private string taxonomyRoot;
        public string RootPath;
        /// <summary>
        /// Lazy recursive file walk, opened on the first MoveNext; null before that and after
        /// Dispose.
        /// </summary>
        private IEnumerator<string>? fileEnumerator;

        public JsonFileEnumerator(int initialState)
        {
            State = initialState;
            ThreadId = Environment.CurrentManagedThreadId;
        }

        public string Current { get; private set; }

        public bool MoveNext()
        {
            // The directory walk starts on the first MoveNext, not in GetEnumerator, so nothing
            // touches the disk until enumeration begins, and errors from the walk, such as a
            // missing root, propagate out of MoveNext.
            if (State == 0)
            {
                State = 1;
                fileEnumerator = Directory.EnumerateFiles(taxonomyRoot, "*.json", SearchOption.AllDirectories).GetEnumerator();
            }
            // Finished or disposed cursors yield nothing more.
            if (State != 1) return false;
            while (fileEnumerator!.MoveNext())
            {
                string file = fileEnumerator.Current;
                // Only the file name is tested, so a folder whose name starts with "~" does not
                // hide its contents: root\~old\a.json is yielded, root\~a.json is not.
                if (Path.GetFileName(file).StartsWith("~", StringComparison.OrdinalIgnoreCase)) continue;
                Current = file;
                return true;
            }
            // Exhausted: release the walk, then overwrite the -2 that Dispose leaves with -1, so
            // GetEnumerator will not hand this spent instance out as a fresh cursor.
            Dispose();
            State = -1;
            return false;
        }

        /// <summary>
        /// Calling Dispose again finds fileEnumerator null and only resets State to -2.
        /// </summary>
        public void Dispose()
        {
            fileEnumerator?.Dispose();
            fileEnumerator = null;
            State = -2;
        }
    }

    /// <summary>
    /// Turns one path text into the paths to try: the text itself when it is fully qualified,
    /// otherwise the text joined to each path from Owner.GetSiteFilePaths().
    /// </summary>
    private sealed class CandidatePathResolver : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// States: 0 start, 1 after yielding a fully qualified path, 2 after yielding a combined
        /// path, -3 walking site paths, -1 finished, -2 disposed.
        /// </summary>
        private int state;
        private string current;
        private int threadId;
        /// <summary>
        /// Working copy of Candidate, filled in by GetEnumerator and read by MoveNext.
        /// </summary>
        private string candidate;
        public string Candidate;
        /// <summary>
        /// Must be set whenever the candidate is relative, because MoveNext then calls
        /// Owner.GetSiteFilePaths().
        /// </summary>
        public MainForm Owner;
        private string? trimmedCandidate;
        private IEnumerator<string>? rootEnumerator;

        public CandidatePathResolver(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            int previousState = state;
            // Only states -3 and 2 hold an open site-path enumerator, so only they need it
            // disposed.
            if (previousState == -3 || previousState == 2)
            {
                DisposeRootEnumerator();
            }
            trimmedCandidate = null;
            rootEnumerator = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        // The state is marked finished first, so every early return below leaves
                        // the cursor ended.
                        state = -1;
                        if (string.IsNullOrWhiteSpace(candidate))
                        {
                            return false;
                        }
                        // Whitespace is trimmed before quotes, so the text   "notes.json"
                        // becomes notes.json, while " notes.json " keeps the spaces that sat
                        // inside the quotes.
                        trimmedCandidate = candidate.Trim().Trim('"');
                        // Text made only of quotes and spaces ends the sequence with no results.
                        if (string.IsNullOrWhiteSpace(trimmedCandidate))
                        {
                            return false;
                        }
                        // A fully qualified path (drive or UNC root) is the only result; the site
                        // paths are not consulted.
                        if (Path.IsPathFullyQualified(trimmedCandidate))
                        {
                            current = trimmedCandidate;
                            state = 1;
                            return true;
                        }
                        // Relative text: site paths are walked lazily, one combination per path.
                        rootEnumerator = Owner.GetSiteFilePaths().GetEnumerator();
                        state = -3;
                        break;
                    // Resuming after the fully qualified path: nothing follows it.
                    case 1:
                        state = -1;
                        return false;
                    // Resuming after a combined path: continue with the next site path.
                    case 2:
                        state = -3;
                        break;
                    default:
                        return false;
                }

                if (rootEnumerator.MoveNext())
                {
                    // Results are not checked for existence. Site paths D:\r1 and D:\r2 with
                    // sub\a.json give D:\r1\sub\a.json, then D:\r2\sub\a.json; a rooted but not
                    // fully qualified text such as \a.json comes back unchanged once per site
                    // path, since Path.Combine returns a rooted second argument as is.
                    current = Path.Combine(rootEnumerator.Current, trimmedCandidate);
                    state = 2;
                    return true;
                }
                // No site paths left: the enumerator is released and DisposeRootEnumerator leaves
                // the state at -1.
                DisposeRootEnumerator();
                rootEnumerator = null;
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                // Any exception, for example from GetSiteFilePaths or from Path.Combine on a null
                // site path, first disposes this cursor, releasing the site-path enumerator, and
                // is then rethrown unchanged.
                throw;
            }
        }

        private void DisposeRootEnumerator()
        {
            // Setting -1 before disposing means a later Dispose call no longer sees state -3 or 2
            // and won't dispose the enumerator a second time.
            state = -1;
            if (rootEnumerator != null)
            {
                rootEnumerator.Dispose();
            }
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            CandidatePathResolver enumerator;
            // A new instance copies Owner explicitly; a reused one already has it. In both cases
            // candidate is refreshed from Candidate.
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new CandidatePathResolver(0);
                enumerator.Owner = Owner;
            }
            enumerator.candidate = Candidate;
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }


    /// <summary>
    /// Walks a JsonElement depth-first and yields trimmed, non-blank string values of properties
    /// named in PropertyNames, plus whatever the ScanJsonValues sequences yield for each property
    /// value and each array item.
    /// </summary>
    private sealed class JsonPropertyValueIterator : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// States: 0 start; -3 reading object properties; -4 draining a nested scan of a property
        /// value; -5 reading array items; -6 draining a nested scan of an item; 1, 2 and 3
        /// suspended after a direct match, an object-nested value and an array-nested value; -1
        /// finished; -2 disposed.
        /// </summary>
        private int state;
        private string current;
        private int threadId;
        private JsonElement element;
        public JsonElement Element;
        /// <summary>
        /// Name filter; Contains uses this set's own comparer, so whether matching ignores case
        /// depends on how the caller built the set.
        /// </summary>
        private HashSet<string> propertyNames;
        public HashSet<string> PropertyNames;
        /// <summary>
        /// Struct enumerators over the element; they are set back to default once disposed.
        /// </summary>
        private JsonElement.ObjectEnumerator objectEnumerator;
        private JsonProperty currentProperty;
        private IEnumerator<string>? nestedEnumerator;
        private JsonElement.ArrayEnumerator arrayEnumerator;

        public JsonPropertyValueIterator(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            int previousState = state;
            // Object-side states dispose a live nested scan (only -4 and 2 hold one) and then the
            // property enumerator; the finally releases the outer enumerator even if the nested
            // Dispose throws. The array-side states mirror this with the item enumerator.
            switch (previousState)
            {
                case -4:
                case -3:
                case 1:
                case 2:
                    try
                    {
                        if (previousState == -4 || previousState == 2)
                        {
                            DisposeNestedForObject();
                        }
                    }
                    finally
                    {
                        DisposeObjectEnumerator();
                    }
                    break;
                case -6:
                case -5:
                case 3:
                    try
                    {
                        if (previousState == -6 || previousState == 3)
                        {
                            DisposeNestedForArray();
                        }
                    }
                    finally
                    {
                        DisposeArrayEnumerator();
                    }
                    break;
            }
            objectEnumerator = default;
            currentProperty = default;
            nestedEnumerator = null;
            arrayEnumerator = default;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Only objects and arrays have children; a string, number, boolean or null
                        // element yields nothing at this level.
                        if (element.ValueKind == JsonValueKind.Object)
                        {
                            objectEnumerator = element.EnumerateObject().GetEnumerator();
                            state = -3;
                        }
                        else if (element.ValueKind == JsonValueKind.Array)
                        {
                            arrayEnumerator = element.EnumerateArray().GetEnumerator();
                            state = -5;
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    case 1:
                        state = -3;
                        // Resuming after a direct match: the matched property's value is still
                        // handed to ScanJsonValues, just like an unmatched one.
                        nestedEnumerator = ScanJsonValues(currentProperty.Value, propertyNames).GetEnumerator();
                        state = -4;
                        break;
                    case 2:
                        // Resuming after a value from an object-level nested scan: keep draining
                        // it.
                        state = -4;
                        break;
                    case 3:
                        state = -6;
                        break;
                    default:
                        return false;
                }

                // States -3 and -4 belong to the object walk; any other state reaching this point
                // is -5 or -6, the array walk below.
                if (state == -3 || state == -4)
                {
                    while (true)
                    {
                        if (state == -4)
                        {
                            if (nestedEnumerator.MoveNext())
                            {
                                current = nestedEnumerator.Current;
                                state = 2;
                                return true;
                            }
                            // The nested scan is spent: it is disposed (state back to -3) and the
                            // walk moves to the next property.
                            DisposeNestedForObject();
                            nestedEnumerator = null;
                            currentProperty = default;
                        }

                        if (!objectEnumerator.MoveNext())
                        {
                            break;
                        }
                        currentProperty = objectEnumerator.Current;
                        // A direct match needs the name in the set and a JSON string value: with
                        // {"Name": "  Quartz "} and the set {"Name"}, Quartz is yielded. A
                        // matching name holding a number or a blank string is not yielded here but
                        // still gets the nested scan below.
                        if (propertyNames.Contains(currentProperty.Name) && currentProperty.Value.ValueKind == JsonValueKind.String)
                        {
                            string? text = currentProperty.Value.GetString();
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                current = text.Trim();
                                state = 1;
                                return true;
                            }
                        }
                        // Every property not yielded directly gets a nested scan of its value,
                        // whatever its kind.
                        nestedEnumerator = ScanJsonValues(currentProperty.Value, propertyNames).GetEnumerator();
                        state = -4;
                    }
                    // Object exhausted: the property enumerator is released and
                    // DisposeObjectEnumerator leaves the state at -1.
                    DisposeObjectEnumerator();
                    objectEnumerator = default;
                    return false;
                }

                // Array items are never matched directly; each item is only passed to
                // ScanJsonValues, so a string directly inside an array appears only if that scan
                // yields it.
                while (true)
                {
                    if (state == -6)
                    {
                        if (nestedEnumerator.MoveNext())
                        {
                            current = nestedEnumerator.Current;
                            state = 3;
                            return true;
                        }
                        DisposeNestedForArray();
                        nestedEnumerator = null;
                    }

                    if (!arrayEnumerator.MoveNext())
                    {
                        break;
                    }
                    // Each item's nested scan is started fresh; state -6 drains it on the next
                    // pass of the loop.
                    nestedEnumerator = ScanJsonValues(arrayEnumerator.Current, propertyNames).GetEnumerator();
                    state = -6;
                }
                DisposeArrayEnumerator();
                arrayEnumerator = default;
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                // On any exception the cursor disposes its nested and outer enumerators before the
                // exception is rethrown.
                throw;
            }
        }

        private void DisposeObjectEnumerator()
        {
            // Each Dispose helper sets the state of the enclosing level before disposing, so a
            // repeated Dispose does not release the same enumerator twice.
            state = -1;
            objectEnumerator.Dispose();
        }

        private void DisposeNestedForObject()
        {
            state = -3;
            if (nestedEnumerator != null)
            {
                nestedEnumerator.Dispose();
            }
        }

        private void DisposeArrayEnumerator()
        {
            state = -1;
            arrayEnumerator.Dispose();
        }

        private void DisposeNestedForArray()
        {
            state = -5;
            if (nestedEnumerator != null)
            {
                nestedEnumerator.Dispose();
            }
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            JsonPropertyValueIterator enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new JsonPropertyValueIterator(0);
            }
            // Element and PropertyNames are copied into the cursor here; the set itself is shared
            // by reference, not duplicated.
            enumerator.element = Element;
            enumerator.propertyNames = PropertyNames;
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Reflection-based counterpart of the JSON walk: reads the public instance properties of
    /// Source, yields trimmed, non-blank string values of properties named in NameFilter, and hands
    /// reference-typed values to ScanObjectValues.
    /// </summary>
    private sealed class ObjectValueIterator : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// States: 0 start; 1 after a direct match; 2 after a nested value; -3 draining a nested
        /// scan; -1 finished; -2 disposed.
        /// </summary>
        private int state;
        private string current;
        private int threadId;
        private object source;
        public object Source;
        /// <summary>
        /// Level of this object below the starting object; nested scans receive depth + 1.
        /// </summary>
        private int depth;
        public int Depth;
        private HashSet<string> propertyNames;
        public HashSet<string> NameFilter;
        private PropertyInfo[]? properties;
        /// <summary>
        /// Position in properties of the property being handled; advanced whenever a property is
        /// finished, skipped or fails to read.
        /// </summary>
        private int propertyIndex;
        private object? propertyValue;
        private IEnumerator<string>? nestedEnumerator;

        public ObjectValueIterator(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            int previousState = state;
            // Only states -3 and 2 hold a nested scan that needs disposing.
            if (previousState == -3 || previousState == 2)
            {
                DisposeNestedEnumerator();
            }
            properties = null;
            propertyValue = null;
            nestedEnumerator = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            try
            {
                bool scanValue = false;
                switch (state)
                {
                    case 0:
                        state = -1;
                        // A null source, or a depth above 4, ends this level at once.
                        if (source == null || depth > 4)
                        {
                            return false;
                        }
                        Type type = source.GetType();
                        // Strings and value types such as int, DateTime or any struct are leaves
                        // with no properties to read.
                        if (type == typeof(string) || type.IsValueType)
                        {
                            return false;
                        }
                        // Public instance properties, inherited ones included, are read; fields
                        // and static members are ignored.
                        properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                        propertyIndex = 0;
                        break;
                    case 1:
                        // Resuming after a direct match: the value is a string, so the scanValue
                        // branch skips it and moves to the next property.
                        state = -1;
                        scanValue = true;
                        break;
                    case 2:
                        state = -3;
                        break;
                    default:
                        return false;
                }

                while (true)
                {
                    if (scanValue)
                    {
                        scanValue = false;
                        // Only non-null, non-string reference values are descended into: a
                        // List<string> value goes to ScanObjectValues, an int or DateTime is
                        // skipped.
                        if (propertyValue != null && !(propertyValue is string) && !propertyValue.GetType().IsValueType)
                        {
                            nestedEnumerator = ScanObjectValues(propertyValue, propertyNames, depth + 1).GetEnumerator();
                            state = -3;
                        }
                        else
                        {
                            propertyValue = null;
                            propertyIndex++;
                            continue;
                        }
                    }

                    if (state == -3)
                    {
                        if (nestedEnumerator.MoveNext())
                        {
                            current = nestedEnumerator.Current;
                            state = 2;
                            return true;
                        }
                        // Nested scan finished: it is released and the walk advances to the next
                        // property.
                        DisposeNestedEnumerator();
                        nestedEnumerator = null;
                        propertyValue = null;
                        propertyIndex++;
                        continue;
                    }

                    // All properties read; the cursor falls through to finish.
                    if (propertyIndex >= properties.Length)
                    {
                        break;
                    }
                    PropertyInfo property = properties[propertyIndex];
                    try
                    {
                        // A throwing getter is skipped, and so is an indexer such as List<T>.Item,
                        // which GetValue rejects without index arguments; neither error reaches
                        // the caller.
                        propertyValue = property.GetValue(source);
                    }
                    catch
                    {
                        propertyIndex++;
                        continue;
                    }
                    // A direct match needs the name in NameFilter and a non-blank string value; a
                    // matching name holding anything else falls through to scanValue.
                    if (propertyNames.Contains(property.Name) && propertyValue is string text && !string.IsNullOrWhiteSpace(text))
                    {
                        current = text.Trim();
                        state = 1;
                        return true;
                    }
                    // Non-matching values loop back to the scanValue branch, which decides whether
                    // to recurse or advance.
                    scanValue = true;
                }
                properties = null;
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private void DisposeNestedEnumerator()
        {
            // Setting -1 before disposing means a later Dispose skips the nested scan.
            state = -1;
            if (nestedEnumerator != null)
            {
                nestedEnumerator.Dispose();
            }
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            ObjectValueIterator enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new ObjectValueIterator(0);
            }
            // All three inputs are copied per cursor, so a reused or new instance reads the
            // current Source, NameFilter and Depth.
            enumerator.source = Source;
            enumerator.propertyNames = NameFilter;
            enumerator.depth = Depth;
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Sequence of at most one item: CollectionDataPathProvider.DropdownFolder, omitted when blank.
    /// </summary>
    private sealed class DropdownFolderEnumerable : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        private int state;
        private string current;
        private int threadId;

        public DropdownFolderEnumerable(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Holds no resources, so Dispose only marks state -2.
        /// </summary>
        void System.IDisposable.Dispose()
        {
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                    state = -1;
                    // The setting is read when enumeration starts, not when the sequence is
                    // created, so each new pass sees its current value.
                    string folder = CollectionDataPathProvider.DropdownFolder;
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        return false;
                    }
                    current = folder;
                    state = 1;
                    return true;
                // Second call after the single item: the sequence ends.
                case 1:
                    state = -1;
                    return false;
            }
            return false;
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            DropdownFolderEnumerable enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new DropdownFolderEnumerable(0);
            }
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Yields the trimmed base names of files that pass IsCandidateFile, taken from the top level
    /// of each folder returned by Owner.GetDistinctPaths(Owner.GetSiteFileNames()).
    /// </summary>
    private sealed class SpecimenNameEnumerable : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// States: 0 start; -3 between folders; -4 reading one folder's file list; 1 suspended
        /// after a yield; -1 finished; -2 disposed.
        /// </summary>
        private int state;
        private string current;
        private int threadId;
        public MainForm Owner;
        private IEnumerator<string>? folderEnumerator;
        private IEnumerator<string>? fileEnumerator;

        public SpecimenNameEnumerable(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            int previousState = state;
            // States -4 and 1 hold a file enumerator, disposed first; the finally then releases
            // the folder enumerator, which -3 also holds.
            if (previousState == -4 || previousState == -3 || previousState == 1)
            {
                try
                {
                    if (previousState == -4 || previousState == 1)
                    {
                        DisposeFileEnumerator();
                    }
                }
                finally
                {
                    DisposeFolderEnumerator();
                }
            }
            folderEnumerator = null;
            fileEnumerator = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // The folder list is built on the first MoveNext, so Owner must be set by
                        // then.
                        folderEnumerator = Owner.GetDistinctPaths(Owner.GetSiteFileNames()).GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -4;
                        break;
                    default:
                        return false;
                }

                while (true)
                {
                    if (state == -4)
                    {
                        // Names are not de-duplicated: the same base name in two folders, or
                        // a.json and a.txt in one folder if both pass IsCandidateFile, is yielded
                        // once per file.
                        while (fileEnumerator.MoveNext())
                        {
                            string file = fileEnumerator.Current;
                            if (!IsCandidateFile(file))
                            {
                                continue;
                            }
                            // C:\s\ Basalt .json gives " Basalt " and is yielded as Basalt; a file
                            // named .json has an empty base name and is skipped.
                            string name = Path.GetFileNameWithoutExtension(file);
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }
                            current = name.Trim();
                            state = 1;
                            return true;
                        }
                        // Folder finished: the file enumerator is released (state -3) and the next
                        // folder is taken.
                        DisposeFileEnumerator();
                        fileEnumerator = null;
                    }

                    if (!folderEnumerator.MoveNext())
                    {
                        break;
                    }
                    IEnumerable<string> files;
                    try
                    {
                        // ToList lists the folder completely inside the try, so any error while
                        // listing skips only that folder instead of escaping later from MoveNext.
                        files = Directory.EnumerateFiles(folderEnumerator.Current, "*.*", SearchOption.TopDirectoryOnly).ToList();
                    }
                    catch
                    {
                        // An unreadable or missing folder is skipped and the walk moves on to the
                        // next one.
                        continue;
                    }
                    fileEnumerator = files.GetEnumerator();
                    state = -4;
                }
                // No folders left: the folder enumerator is released and the state ends at -1.
                DisposeFolderEnumerator();
                folderEnumerator = null;
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private void DisposeFolderEnumerator()
        {
            state = -1;
            if (folderEnumerator != null)
            {
                folderEnumerator.Dispose();
            }
        }

        private void DisposeFileEnumerator()
        {
            state = -3;
            if (fileEnumerator != null)
            {
                fileEnumerator.Dispose();
            }
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            SpecimenNameEnumerable enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new SpecimenNameEnumerable(0);
                enumerator.Owner = Owner;
            }
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Sequence of at most one item: CollectionDataPathProvider.GeologyFolder, read when
    /// enumeration starts and omitted when blank.
    /// </summary>
    private sealed class GeologyFolderEnumerable : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        private int state;
        private string current;
        private int threadId;

        public GeologyFolderEnumerable(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                    state = -1;
                    string folder = CollectionDataPathProvider.GeologyFolder;
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        return false;
                    }
                    current = folder;
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    return false;
            }
            return false;
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            GeologyFolderEnumerable enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new GeologyFolderEnumerable(0);
            }
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Same folder-then-file walk as SpecimenNameEnumerable, but the folders come from
    /// Owner.GetRecordFileNames() and only top-level *.json files are listed before IsCandidateFile
    /// filters them.
    /// </summary>
    private sealed class GeologyProfileNamesIterator : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        private int state;
        private string current;
        private int threadId;
        public MainForm Owner;
        private IEnumerator<string>? folderEnumerator;
        private IEnumerator<string>? fileEnumerator;

        public GeologyProfileNamesIterator(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            int previousState = state;
            if (previousState == -4 || previousState == -3 || previousState == 1)
            {
                try
                {
                    if (previousState == -4 || previousState == 1)
                    {
                        DisposeFileEnumerator();
                    }
                }
                finally
                {
                    DisposeFolderEnumerator();
                }
            }
            folderEnumerator = null;
            fileEnumerator = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Built on the first MoveNext, so Owner must be set by then; the same base
                        // name in several folders is yielded each time.
                        folderEnumerator = Owner.GetDistinctPaths(Owner.GetRecordFileNames()).GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -4;
                        break;
                    default:
                        return false;
                }

                while (true)
                {
                    if (state == -4)
                    {
                        while (fileEnumerator.MoveNext())
                        {
                            string file = fileEnumerator.Current;
                            if (!IsCandidateFile(file))
                            {
                                continue;
                            }
                            string name = Path.GetFileNameWithoutExtension(file);
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }
                            current = name.Trim();
                            state = 1;
                            return true;
                        }
                        DisposeFileEnumerator();
                        fileEnumerator = null;
                    }

                    if (!folderEnumerator.MoveNext())
                    {
                        break;
                    }
                    IEnumerable<string> files;
                    try
                    {
                        // Listing is completed inside the try, so a folder that can't be read is
                        // skipped without ending the whole walk.
                        files = Directory.EnumerateFiles(folderEnumerator.Current, "*.json", SearchOption.TopDirectoryOnly).ToList();
                    }
                    catch
                    {
                        continue;
                    }
                    fileEnumerator = files.GetEnumerator();
                    state = -4;
                }
                DisposeFolderEnumerator();
                folderEnumerator = null;
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private void DisposeFolderEnumerator()
        {
            state = -1;
            if (folderEnumerator != null)
            {
                folderEnumerator.Dispose();
            }
        }

        private void DisposeFileEnumerator()
        {
            state = -3;
            if (fileEnumerator != null)
            {
                fileEnumerator.Dispose();
            }
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            GeologyProfileNamesIterator enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new GeologyProfileNamesIterator(0);
                enumerator.Owner = Owner;
            }
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    private sealed partial class AncestorDirectoryEnumerable : System.Collections.Generic.IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// States: 0 start; -3 between roots; 1 after yielding a directory; -1 finished; -2
        /// disposed.
        /// </summary>
        private int state;
        private string current;
        private int threadId;
        public MainForm Owner;
        private IEnumerator<string>? rootEnumerator;
        /// <summary>
        /// Directory to yield next; null means the current root's chain is done and the next root
        /// is taken.
        /// </summary>
        private DirectoryInfo? currentDirectory;

        public AncestorDirectoryEnumerable(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void System.IDisposable.Dispose()
        {
            int previousState = state;
            if (previousState == -3 || previousState == 1)
            {
                DisposeRootEnumerator();
            }
            rootEnumerator = null;
            currentDirectory = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Roots in this order: the application base directory, the process working
                        // directory, then four repository roots held by Owner; each root's whole
                        // chain is yielded before the next root starts.
                        List<string> roots = new List<string>();
                        roots.Add(AppContext.BaseDirectory);
                        roots.Add(Directory.GetCurrentDirectory());
                        roots.Add(Owner._currentRepositoryRoot);
                        roots.Add(Owner._specimensRepositoryRoot);
                        roots.Add(Owner._sitesRepositoryRoot);
                        roots.Add(Owner._dropdownRepositoryRoot);
                        // Roots pass through the HasText15 predicate before use; the list is built
                        // once per pass, so later changes to Owner's fields don't affect a walk
                        // already running.
                        rootEnumerator = roots.Where(DelegateCache2.Instance.HasText15).GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -3;
                        // Resuming: step to the parent; at a filesystem root Parent is null, which
                        // moves the loop on to the next root.
                        currentDirectory = currentDirectory.Parent;
                        break;
                    default:
                        return false;
                }

                while (true)
                {
                    if (currentDirectory != null)
                    {
                        // For a root D:\data\sites this yields D:\data\sites, D:\data and D:\ in
                        // turn. Ancestors shared by several roots are yielded again for each one.
                        current = currentDirectory.FullName;
                        state = 1;
                        return true;
                    }

                    if (!rootEnumerator.MoveNext())
                    {
                        break;
                    }
                    string root = rootEnumerator.Current;
                    try
                    {
                        currentDirectory = new DirectoryInfo(root);
                        // The path need not exist: a missing directory still yields its own chain.
                        // A root that names an existing file starts the chain at the folder
                        // containing it.
                        if (currentDirectory.Exists && (currentDirectory.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                        {
                            currentDirectory = currentDirectory.Parent;
                        }
                    }
                    catch
                    {
                        // A root that DirectoryInfo or its Attributes lookup rejects is skipped.
                        currentDirectory = null;
                        continue;
                    }
                }
                // No roots left: the root enumerator is released and the state ends at -1.
                DisposeRootEnumerator();
                rootEnumerator = null;
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private void DisposeRootEnumerator()
        {
            state = -1;
            if (rootEnumerator != null)
            {
                rootEnumerator.Dispose();
            }
        }

        string System.Collections.Generic.IEnumerator<string>.Current => current;

        void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();

        object? System.Collections.IEnumerator.Current => current;

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            AncestorDirectoryEnumerable enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                // A new instance copies Owner, which MoveNext needs for the repository roots.
                enumerator = new AncestorDirectoryEnumerable(0);
                enumerator.Owner = Owner;
            }
            return enumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }
}
