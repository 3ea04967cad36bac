/*
 * Checks startup guards and storage setup. Build stamps are verified against in-memory assemblies,
 * and edition checks deny Pro features in the free build. Path tests redirect the portable data
 * folder to a temporary root in the constructor and restore it in Dispose, so they share one
 * non-parallel collection. The remaining tests cover first-run state, a shared JSON file that
 * another writer changed, and users saved with hashed passwords.
 */
using System.Reflection;
using System.Reflection.Emit;
using CalteMex.Distribution;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Storage;
using FreePreview;

namespace CalteMex.Tests.Startup;

public class BuildIdentityTests
{
    /// <summary>
    /// Builds an in-memory assembly carrying the three build metadata attributes with the given
    /// values. The GUID in its name keeps every call distinct, and Run access means the assembly is
    /// never saved to disk.
    /// </summary>
    private static Assembly Stamped(string edition, string configuration, string distribution)
    {
        ConstructorInfo metadata = typeof(AssemblyMetadataAttribute).GetConstructor(new[] { typeof(string), typeof(string) })!;
        return AppDomain.CurrentDomain.DefineDynamicAssembly(
            new AssemblyName("Stamp" + Guid.NewGuid().ToString("N")),
            AssemblyBuilderAccess.Run,
            new[]
            {
                new CustomAttributeBuilder(metadata, new object[] { "CalteMex.Build.Edition", edition }),
                new CustomAttributeBuilder(metadata, new object[] { "CalteMex.Build.Configuration", configuration }),
                new CustomAttributeBuilder(metadata, new object[] { "CalteMex.Build.Distribution", distribution })
            });
    }

    [Fact]
    public void The_build_stamps_agree_with_the_code_and_only_the_Debug_configuration_is_refused()
    {
        // The test run builds Debug: edition and distribution pass, the configuration is refused.
        Assert.False(BuildIdentityValidator.TryValidateBuildIdentity(typeof(CalteMexDistribution).Assembly, out string message));
        // The refusal message must name the offending configuration value.
        Assert.Contains("unexpected configuration 'Debug'", message);
    }

    [Fact]
    public void A_matching_Release_stamp_is_accepted_and_any_other_stamp_is_refused()
    {
        Assert.True(BuildIdentityValidator.TryValidateBuildIdentity(Stamped("Free", "Release", CalteMexDistribution.DistributionId), out _));

        // Each refused case changes one stamp from the accepted Release set, so its message must
        // name the identity that differs.
        Assert.False(BuildIdentityValidator.TryValidateBuildIdentity(Stamped("Free", "Release", "Standard"), out string distribution));
        Assert.Contains("distribution identity", distribution);
        Assert.False(BuildIdentityValidator.TryValidateBuildIdentity(Stamped("Pro", "Release", CalteMexDistribution.DistributionId), out string edition));
        Assert.Contains("edition identity", edition);
        // A lowercase "release" is refused, so the configuration comparison is case-sensitive.
        Assert.False(BuildIdentityValidator.TryValidateBuildIdentity(Stamped("Free", "release", CalteMexDistribution.DistributionId), out _));
    }
}

public class EditionGateTests
{
    [Fact]
    public void A_Pro_feature_is_denied_and_a_free_feature_allowed_in_the_free_edition()
    {
        // Viewing alone is enough to be refused when the edition is too low, and the reason
        // reports the edition shortfall.
        EntitlementDecision pro = EntitlementAuthorization.Evaluate(CalteMexFeature.AdvancedSearch, EntitlementOperation.View);
        Assert.False(pro.IsAllowed);
        Assert.Equal(EntitlementDenialReason.EditionInsufficient, pro.DenialReason);
        Assert.False(FeatureManager.IsAvailable(CalteMexFeature.AdvancedSearch));
        // FeatureManager must agree with the authorization decision and label the feature with the
        // PRO indicator.
        Assert.Equal("PRO", FeatureManager.GetEditionIndicator(CalteMexFeature.AdvancedSearch));

        Assert.True(EntitlementAuthorization.Evaluate(CalteMexFeature.BasicSpecimenManagement, EntitlementOperation.Edit).IsAllowed);
        Assert.True(FeatureManager.CanModify(CalteMexFeature.BasicSpecimenManagement));
    }

    [Fact]
    public void Initializing_the_session_with_a_paid_claim_still_resolves_to_FreePersonal()
    {
        // The state is free while the declared use is institutional, so the session must not read
        // the use category as a paid entitlement.
        CalteMexLicenseSession.Initialize(new LicenseStatus
        {
            State = CalteMexLicenseState.FreePersonal,
            DeclaredUseCategory = CalteMexDeclaredUseCategory.Institutional
        });

        Assert.Equal(CalteMexEdition.FreePersonal, CalteMexLicenseSession.Entitlement.Edition);
        Assert.False(CalteMexLicenseSession.Entitlement.IsPaid);
        // In this build Institutional is capped down to FreePersonal, which is why administration
        // of shared storage is refused.
        Assert.Equal(CalteMexEdition.FreePersonal, CalteMexBuild.CapToBuildMaximum(CalteMexEdition.Institutional));
        Assert.False(EntitlementAuthorization.Evaluate(CalteMexFeature.SharedStorageAdministration, EntitlementOperation.Administer).IsAllowed);
    }
}

/// <summary>Tests that point the portable data folder at a temp folder run one at a time.</summary>
[CollectionDefinition("CalteMex data folder", DisableParallelization = true)]
public sealed class DataFolderCollection
{
}

[Collection("CalteMex data folder")]
public sealed class WritableLayoutTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own GUID-named root
    /// and no test sees another's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "caltemex-layout-" + Guid.NewGuid().ToString("N"));

    public WritableLayoutTests()
    {
        // The data root must be set before the storage paths are reloaded, or the reload would
        // still read the old root.
        CalteMexPaths.DataRoot = Path.Combine(_root, "CalteMexData");
        CalteMexStoragePaths.Reload();
    }

    public void Dispose()
    {
        // Resetting the root and reloading again stops later tests from inheriting this test's
        // temporary folder before the folder is deleted.
        CalteMexPaths.DataRoot = null!;
        CalteMexStoragePaths.Reload();
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public void The_writable_layout_and_the_local_storage_are_created_under_the_data_folder()
    {
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        Assert.True(Directory.Exists(CalteMexPaths.HelpStateRoot));
        Assert.True(Directory.Exists(CalteMexPaths.SessionStateRoot));
        // The layout step creates only folders, so the data root holds no files afterwards.
        Assert.Empty(Directory.GetFiles(CalteMexPaths.DataRoot));

        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
        Assert.Equal(Path.Combine(CalteMexPaths.DataRoot, "System", "collections.json"), CalteMexStoragePaths.CollectionRegistryPath);
        Assert.True(Directory.Exists(CalteMexStoragePaths.CollectionsRoot));
        Assert.True(Directory.Exists(CalteMexStoragePaths.UsersRoot));
        // The self-test flag makes the call report that it ran, with exit code 0 for a ready
        // layout.
        Assert.True(PortableSelfTest.TryRunSelfTest(new[] { "--self-test" }, out int exitCode));
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void A_data_folder_that_cannot_be_created_is_reported_with_its_path()
    {
        Directory.CreateDirectory(_root);
        // A plain file sitting at the data root path makes the folder impossible to create.
        File.WriteAllText(Path.Combine(_root, "CalteMexData"), "a file where the folder belongs");

        Assert.False(CalteMexPaths.TryEnsureWritableLayout(out string error));
        Assert.Contains(CalteMexPaths.DataRoot, error);
        Assert.False(PortableSelfTest.TryRunSelfTest(new[] { "CalteMex.exe" }, out _));
    }

    [Fact]
    public void First_run_stays_pending_until_onboarding_completes()
    {
        Assert.True(CalteMexStoragePaths.IsFreshFreeInstallPending);
        CalteMexStoragePaths.MarkFreshFreeOnboardingPrepared();
        Assert.True(CalteMexStoragePaths.IsFreshFreeOnboardingPrepared);
        // Preparing onboarding alone does not clear the pending state; only completing the install
        // does.
        Assert.True(CalteMexStoragePaths.IsFreshFreeInstallPending);

        CalteMexStoragePaths.CompleteFreshFreeInstall();
        Assert.False(CalteMexStoragePaths.IsFreshFreeInstallPending);
    }

    [Fact]
    public void A_shared_file_changed_after_it_was_read_is_not_overwritten()
    {
        string path = Path.Combine(_root, "shared.json");
        SharedJsonFileStore.WriteJsonText(path, "{\"v\":1}");
        // A write that asks for no lock leaves no lock file beside the target.
        Assert.False(File.Exists(path + ".lock"));
        Assert.Equal("{\"v\":1}", SharedJsonFileStore.ReadText(path, true));

        File.WriteAllText(path, "{\"v\":2,\"other\":\"workstation\"}");
        // The timestamp is pushed a minute ahead so it surely differs from the one seen at the
        // read, even when file times are coarse.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));

        // The checked write must detect the outside change and throw, leaving the other writer's
        // content on disk.
        Assert.Throws<SharedFileConcurrencyException>(() => SharedJsonFileStore.WriteJsonText(path, "{\"v\":3}", true, true));
        Assert.Contains("workstation", File.ReadAllText(path));
    }

    [Fact]
    public void Users_are_saved_with_a_hashed_password_that_only_the_right_password_matches()
    {
        var store = new CalteMexUserStore(Path.Combine(_root, "users.json"));
        store.SaveUsers(new[] { CalteMexUserStore.CreateUser("ann", "fossil-42", true) });

        CalteMexUser ann = Assert.Single(new CalteMexUserStore(store.FilePath).LoadUsers());
        // A second store instance reads the file back, and the plain password must not appear
        // anywhere in the saved text.
        Assert.DoesNotContain("fossil-42", File.ReadAllText(store.FilePath));
        Assert.True(CalteMexUserStore.VerifyPassword(ann, "fossil-42"));
        // A password that differs by one character must not match the stored hash.
        Assert.False(CalteMexUserStore.VerifyPassword(ann, "fossil-43"));
    }
}
