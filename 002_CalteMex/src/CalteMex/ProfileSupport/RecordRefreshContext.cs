/*
 * Keeps two pieces of ambient refresh state behind disposable scopes. The first is the current
 * source-change info, which flows across async calls. The second is a per-thread depth counter
 * that marks programmatic model refreshes. Push and BeginProgrammaticModelRefresh each return a
 * scope, and disposing that scope undoes the change.
 */
using System;

namespace CalteMex.ProfileSupport
{
    public static class RecordRefreshContext
    {
        private static readonly System.Threading.AsyncLocal<RecordSourceChangeInfo?> CurrentValue =
            new();

        [System.ThreadStatic]
        private static int _programmaticModelRefreshDepth;

        /// <summary>
        /// If nothing has been pushed, this returns a default value whose change flags are all
        /// false.
        /// </summary>
        public static RecordSourceChangeInfo Current =>
            CurrentValue.Value ?? default;

        public static bool IsProgrammaticModelRefresh =>
            _programmaticModelRefreshDepth > 0;

        public static IDisposable Push(RecordSourceChangeInfo value)
        {
            // The returned scope restores this earlier value when disposed, so nested pushes must
            // be disposed innermost first.
            RecordSourceChangeInfo? previous = CurrentValue.Value;
            CurrentValue.Value = value;
            return new RestoreScope(previous);
        }

        public static IDisposable BeginProgrammaticModelRefresh()
        {
            // The depth counts nested refreshes on this thread only. Because the counter is
            // thread-static, the scope must be disposed on the thread that began it.
            _programmaticModelRefreshDepth++;
            return new ProgrammaticRefreshScope();
        }

        private sealed class RestoreScope : IDisposable
        {
            private readonly RecordSourceChangeInfo? _previous;
            private bool _disposed;

            public RestoreScope(RecordSourceChangeInfo? previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                CurrentValue.Value = _previous;
            }
        }

        private sealed class ProgrammaticRefreshScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                if (_programmaticModelRefreshDepth > 0)
                {
                    _programmaticModelRefreshDepth--;
                }
            }
        }
    }
}
