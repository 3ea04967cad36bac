/*
 * Exercises the versioned JSON record writer in a scratch collection folder through three cases:
 * two saves followed by restoring the earlier one, a malformed save that must throw without
 * touching the file, and start-up recovery of a leftover temporary write. Each test writes only
 * through RecordVersionService and checks the result by reading the record file directly. The
 * collection attribute groups these tests with others that share the data folder, so they do not
 * run at the same time.
 */
using CalteMex.Backup;

namespace CalteMex.Tests.Collections;

[Collection("CalteMex data folder")]
public class RecordVersionTests
{
    [Fact]
    public void Each_save_keeps_the_previous_version_which_can_be_restored()
    {
        using var folder = new CollectionTestFolder();
        string record = folder.Combine("Collections", "Ammonites", "Fossils", "AM-1.json");

        RecordVersionService.WriteJsonText(record, "{\"genus\":\"Dactylioceras\"}", "First save");
        RecordVersionService.WriteJsonText(record, "{\"genus\":\"Hildoceras\"}", "Second save");

        Assert.Contains("Hildoceras", File.ReadAllText(record));
        // The filter skips versions whose JSON is not valid and picks the one holding the first
        // save's genus, so the test does not depend on how many versions exist or in what order.
        RecordVersionInfo first = RecordVersionService.GetVersions(record)
            .First(version => version.IsValidJson && File.ReadAllText(version.VersionPath).Contains("Dactylioceras"));
        RecordVersionService.RestoreVersion(first);
        Assert.Contains("Dactylioceras", File.ReadAllText(record));
    }

    [Fact]
    public void Invalid_json_is_refused_and_leaves_the_record_as_it_was()
    {
        using var folder = new CollectionTestFolder();
        string record = folder.Combine("Fossils", "AM-2.json");
        RecordVersionService.WriteJsonText(record, "{\"genus\":\"Harpoceras\"}");

        // The text stops after the colon, so it is not valid JSON.
        Assert.ThrowsAny<Exception>(() => RecordVersionService.WriteJsonText(record, "{\"genus\":"));
        Assert.Contains("Harpoceras", File.ReadAllText(record));
    }

    [Fact]
    public void A_record_recovered_at_start_can_be_saved_again()
    {
        using var folder = new CollectionTestFolder();
        string record = folder.Combine("Fossils", "AM-3.json");
        RecordVersionService.WriteJsonText(record, "{\"genus\":\"Harpoceras\"}");
        // A save that was cut off after its temporary file was complete.
        string leftover = record + ".caltemex-writing-" + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(leftover, "{\"genus\":\"Hildoceras\"}");
        // The leftover is dated a minute ahead of the record, and the test expects recovery to put
        // its content in place of the record.
        File.SetLastWriteTimeUtc(leftover, DateTime.UtcNow.AddMinutes(1));

        // Recovery of the Fossils folder must report at least one action, and the record must then
        // be saveable as usual.
        Assert.NotEmpty(RecordVersionService.RecoverRepository(folder.Combine("Fossils"), false));
        Assert.Contains("Hildoceras", File.ReadAllText(record));
        RecordVersionService.WriteJsonText(record, "{\"genus\":\"Dactylioceras\"}");
        Assert.Contains("Dactylioceras", File.ReadAllText(record));
    }
}
