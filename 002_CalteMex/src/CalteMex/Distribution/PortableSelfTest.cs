using CalteMex.Storage;

namespace CalteMex.Distribution;

/// <summary>
/// Command-line check of a portable package, run without a window: "CalteMex.exe --self-test".
/// Startup has already checked the build identity, the payload and the writable layout; the
/// self-test then opens the local storage layout and proves that each of its folders takes a
/// file. It prints one line per check and sets exit code 0 when all pass, 1 otherwise.
/// </summary>
public static class PortableSelfTest
{
    private static readonly string[] Switches = { "--self-test", "/self-test", "-self-test" };

    public static bool HasSelfTestSwitch(string[]? args) =>
        args != null && args.Any(arg => Switches.Contains(arg?.Trim(), StringComparer.OrdinalIgnoreCase));

    public static bool TryRunSelfTest(string[]? args, out int exitCode)
    {
        exitCode = 0;
        if (!HasSelfTestSwitch(args))
            return false;

        var failures = new List<string>();
        try
        {
            CalteMexStoragePaths.Reload();
            CalteMexStoragePaths.EnsureFreeLocalStorageReady();
        }
        catch (Exception ex)
        {
            failures.Add("Local storage: " + ex.Message);
        }

        if (failures.Count == 0)
        {
            StoragePathSnapshot paths = CalteMexStoragePaths.Current;
            foreach (string folder in new[]
                     {
                         CalteMexPaths.DataRoot, paths.SystemDataRoot, paths.CollectionsRoot, paths.SecurityRoot,
                         paths.TemplatesRoot, paths.UsersRoot, paths.BackupRoot, paths.ExportRoot, paths.ImportRoot
                     })
            {
                StorageFolderValidationResult result = StorageFolderValidator.Validate(folder, createIfMissing: false);
                if (!result.IsValid)
                    failures.Add(folder + ": " + result.Message);
            }
        }

        Console.WriteLine("CalteMex {0} self-test, data folder {1}", CalteMexDistribution.DistributionId, CalteMexPaths.DataRoot);
        foreach (string failure in failures)
            Console.WriteLine("FAILED " + failure);
        Console.WriteLine(failures.Count == 0 ? "PASSED" : "FAILED");
        exitCode = failures.Count == 0 ? 0 : 1;
        return true;
    }
}
