namespace CalteMex.Storage;

/// <summary>
/// Runs a file operation on shared storage, retrying briefly while another process holds the
/// file. A file that stays busy or a location that stays unreachable becomes
/// <see cref="SharedStorageUnavailableException"/>; access denial passes through unchanged.
/// </summary>
public static class SharedFileLockService
{
    private const int Attempts = 5;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(120);

    public static void RunWithRetries(Action action, string operation, string path)
    {
        RunWithRetries<object?>(() => { action(); return null; }, operation, path);
    }

    public static T RunWithRetries<T>(Func<T> action, string operation, string path)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return action();
            }
            catch (IOException ex) when (ex is not SharedStorageUnavailableException
                                             and not SharedFileConcurrencyException
                                             and not FileNotFoundException)
            {
                if (attempt >= Attempts)
                    throw new SharedStorageUnavailableException(operation, path, ex);
                Thread.Sleep(RetryDelay);
            }
        }
    }
}
