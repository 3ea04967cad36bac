/*
 * Round-trips one field collecting session through a JSON file under a per-test temp folder. It
 * checks the participant names split out of free text, the stations that are kept, and the
 * fallbacks the store applies on load to a default station id that matches no station and to a
 * reversed date range.
 */
using CalteMex.FieldSessions;

namespace CalteMex.Tests.Locations;

public class FieldSessionStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "CalteMexFieldSessions-" + Guid.NewGuid().ToString("N"));

    public FieldSessionStoreTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Field_session_with_a_station_is_saved_and_loaded_with_its_participants_split()
    {
        // Only the test folder exists, so Save has to create the FieldSessions subfolder itself.
        string path = Path.Combine(_folder, "FieldSessions", "field_sessions.json");
        var station = new FieldStationDefinition { Code = "B", Name = "Quarry face", Formation = "Whitby Mudstone" };
        var session = new FieldCollectingSessionDefinition
        {
            Name = "Spring dig",
            Participants = "Anning; Buckland , Conybeare",
            StartDate = new DateTime(2026, 5, 2),
            EndDate = new DateTime(2026, 5, 1),
            Stations = { station },
            DefaultStationId = "gone"
        };

        FieldCollectingSessionsStore.Save(new FieldCollectingSessionsFile { Sessions = { session } }, path);
        FieldCollectingSessionDefinition loaded = Assert.Single(FieldCollectingSessionsStore.Load(path).Sessions);

        Assert.Equal("Spring dig", loaded.Name);
        // The participants text mixes a semicolon and a comma with stray spaces, and it comes back
        // as three trimmed names.
        Assert.Equal(new[] { "Anning", "Buckland", "Conybeare" }, loaded.ParticipantNames);
        Assert.Equal("Quarry face", Assert.Single(loaded.Stations).Name);
        // A default station that no longer exists falls back to the first station, and an end
        // date before the start is raised to it.
        Assert.Equal(station.Id, loaded.DefaultStationId);
        Assert.Equal(loaded.StartDate, loaded.EndDate);
    }
}
