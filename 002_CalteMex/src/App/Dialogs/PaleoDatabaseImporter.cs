/*
 * Writes a taxonomy import result into a new SQLite file. Any file already at the path is deleted,
 * four tables are created, and then rows are inserted in a fixed order: one metadata row
 * describing the query, then one row per taxon, per other taxon and per occurrence record. Every
 * statement runs as its own command on the single connection that CreateDatabaseAsync opens. The
 * private insert methods rely on the tables already existing. No transaction wraps the inserts, so
 * a failure partway through leaves the rows written before it in the file.
 */
using System.Globalization;
using CountryPresets;
using Microsoft.Data.Sqlite;

namespace App.Dialogs;

internal static class PaleoDatabaseImporter
{
    /// <summary>
    /// Reads each of result's three collections once, in the order Taxa, OtherTaxa, Evidence. The
    /// first exception from any insert stops the import.
    /// </summary>
    public static async Task CreateDatabaseAsync(
        string sqlitePath,
        TaxonomyResult result,
        PbdbQuery options)
    {
        // The CREATE TABLE statements have no IF NOT EXISTS, so reusing an old file would make
        // them throw. Deleting the file also means no rows from an earlier import remain.
        if (File.Exists(sqlitePath))
        {
            File.Delete(sqlitePath);
        }

        // The using declaration disposes the connection when the method returns, which is after
        // all inserts have been awaited.
        using var connection =
            new SqliteConnection(
                $"Data Source={sqlitePath}");

        // With the default open mode, opening creates the missing database file.
        await connection.OpenAsync();

        // Holds one row per import recording the query filters. Optional filters are nullable, the
        // mode values are stored as text, and the boolean flag is stored as the integer 0 or 1.
        await ExecuteAsync(connection, @"
CREATE TABLE ImportMetadata
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DownloadedUtc TEXT NOT NULL,
    CountryOrContinentCode TEXT NULL,
    BoundingBox TEXT NULL,
    BaseName TEXT NULL,
    Interval TEXT NULL,
    MinMa REAL NULL,
    MaxMa REAL NULL,
    StratigraphicName TEXT NULL,
    StateOrProvince TEXT NULL,
    County TEXT NULL,
    Lithology TEXT NULL,
    EnvironmentType TEXT NULL,
    MissingParentMode TEXT NOT NULL,
    RankMappingMode TEXT NOT NULL,
    ForceNonBasicRanksIntoBasicRanks INTEGER NOT NULL,
    Source TEXT NOT NULL
);");

        // TaxonKey is UNIQUE, so two taxa with the same Key make the second insert throw and end
        // the import. ParentKey is plain text with no foreign key, so parents need not be inserted
        // before their children.
        await ExecuteAsync(connection, @"
CREATE TABLE Taxon
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TaxonKey TEXT NOT NULL UNIQUE,
    Rank TEXT NOT NULL,
    Name TEXT NOT NULL,
    ParentKey TEXT NULL,
    PbdbNo INTEGER NULL,
    Source TEXT NOT NULL,
    ConfidenceLevel TEXT NOT NULL,
    MappingStatus TEXT NOT NULL,
    IsSynthetic INTEGER NOT NULL,
    OccurrenceCount INTEGER NOT NULL,
    Notes TEXT NULL
);");

        // Has no unique column, so identical entries are all kept as separate rows.
        await ExecuteAsync(connection, @"
CREATE TABLE OtherTaxon
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Rank TEXT NOT NULL,
    Source TEXT NOT NULL,
    MappingStatus TEXT NOT NULL,
    OccurrenceNo INTEGER NULL,
    CollectionNo INTEGER NULL,
    Notes TEXT NULL
);");

        // The order rank is stored in TaxonomicOrder because ORDER is an SQL keyword. Every column
        // except Id is nullable, so evidence rows with missing fields still insert.
        await ExecuteAsync(connection, @"
CREATE TABLE ImportEvidence
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    OccurrenceNo INTEGER NULL,
    CollectionNo INTEGER NULL,
    AcceptedName TEXT NULL,
    AcceptedRank TEXT NULL,
    IdentifiedName TEXT NULL,
    IdentifiedRank TEXT NULL,
    Phylum TEXT NULL,
    ClassName TEXT NULL,
    TaxonomicOrder TEXT NULL,
    Family TEXT NULL,
    Genus TEXT NULL,
    Species TEXT NULL,
    MappingStatus TEXT NULL,
    MappingNotes TEXT NULL,
    EarlyInterval TEXT NULL,
    LateInterval TEXT NULL,
    MaxMa REAL NULL,
    MinMa REAL NULL,
    Country TEXT NULL,
    State TEXT NULL,
    Longitude REAL NULL,
    Latitude REAL NULL,
    ReferenceNo INTEGER NULL
);");

        // The metadata row is written before any data rows, so it always gets the first Id.
        await InsertMetadataAsync(connection, options);

        // Rows receive ascending AUTOINCREMENT Ids in the order the collection enumerates them.
        foreach (var taxon in result.Taxa)
        {
            await InsertTaxonAsync(connection, taxon);
        }

        foreach (var other in result.OtherTaxa)
        {
            await InsertOtherAsync(connection, other);
        }

        foreach (var evidence in result.Evidence)
        {
            await InsertEvidenceAsync(connection, evidence);
        }
    }

    private static async Task InsertMetadataAsync(
        SqliteConnection connection,
        PbdbQuery options)
    {
        // The null-conditional leaves boundingBox null when no box was given, and Add then stores
        // NULL.
        var boundingBox =
            options.BoundingBox?.ToString();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
INSERT INTO ImportMetadata
(
    DownloadedUtc,
    CountryOrContinentCode,
    BoundingBox,
    BaseName,
    Interval,
    MinMa,
    MaxMa,
    StratigraphicName,
    StateOrProvince,
    County,
    Lithology,
    EnvironmentType,
    MissingParentMode,
    RankMappingMode,
    ForceNonBasicRanksIntoBasicRanks,
    Source
)
VALUES
(
    $DownloadedUtc,
    $CountryOrContinentCode,
    $BoundingBox,
    $BaseName,
    $Interval,
    $MinMa,
    $MaxMa,
    $StratigraphicName,
    $StateOrProvince,
    $County,
    $Lithology,
    $EnvironmentType,
    $MissingParentMode,
    $RankMappingMode,
    $ForceNonBasicRanksIntoBasicRanks,
    $Source
);";

        // The round-trip "O" format with invariant culture gives culture-independent ISO 8601
        // text. Because UtcNow is a UTC value, the text ends in Z.
        Add(command, "$DownloadedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        Add(command, "$CountryOrContinentCode", options.CountryOrContinentCode);
        Add(command, "$BoundingBox", boundingBox);
        Add(command, "$BaseName", options.BaseName);
        Add(command, "$Interval", options.Interval);
        Add(command, "$MinMa", options.MinMa);
        Add(command, "$MaxMa", options.MaxMa);
        Add(command, "$StratigraphicName", options.StratigraphicName);
        Add(command, "$StateOrProvince", options.StateOrProvince);
        Add(command, "$County", options.County);
        Add(command, "$Lithology", options.Lithology);
        Add(command, "$EnvironmentType", options.EnvironmentType);
        // Both mode columns are NOT NULL, so their ToString text is stored rather than the values
        // themselves.
        Add(command, "$MissingParentMode", options.MissingParentMode.ToString());
        Add(command, "$RankMappingMode", options.RankMappingMode.ToString());
        // SQLite has no boolean type, so the flag is written as 1 for true and 0 for false.
        Add(command, "$ForceNonBasicRanksIntoBasicRanks", options.ForceNonBasicRanksIntoBasicRanks ? 1 : 0);
        // Every metadata row gets this same constant source text, whatever query options were
        // used.
        Add(command, "$Source", "Paleobiology Database API v1.2 / occs/list.json");

        await command.ExecuteNonQueryAsync();
    }

    private static async Task InsertTaxonAsync(
        SqliteConnection connection,
        TaxonNode taxon)
    {
        using var command =
            connection.CreateCommand();

        command.CommandText = @"
INSERT INTO Taxon
(
    TaxonKey,
    Rank,
    Name,
    ParentKey,
    PbdbNo,
    Source,
    ConfidenceLevel,
    MappingStatus,
    IsSynthetic,
    OccurrenceCount,
    Notes
)
VALUES
(
    $TaxonKey,
    $Rank,
    $Name,
    $ParentKey,
    $PbdbNo,
    $Source,
    $ConfidenceLevel,
    $MappingStatus,
    $IsSynthetic,
    $OccurrenceCount,
    $Notes
);";

        // Key, Rank, Name, Source, ConfidenceLevel and MappingStatus go into NOT NULL columns. A
        // null in any of them becomes DBNull through Add, and the constraint then makes
        // ExecuteNonQueryAsync throw.
        Add(command, "$TaxonKey", taxon.Key);
        Add(command, "$Rank", taxon.Rank);
        Add(command, "$Name", taxon.Name);
        Add(command, "$ParentKey", taxon.ParentKey);
        Add(command, "$PbdbNo", taxon.PbdbNo);
        Add(command, "$Source", taxon.Source);
        Add(command, "$ConfidenceLevel", taxon.ConfidenceLevel);
        Add(command, "$MappingStatus", taxon.MappingStatus);
        // Stored as 1 or 0, the same way as the metadata flag.
        Add(command, "$IsSynthetic", taxon.IsSynthetic ? 1 : 0);
        Add(command, "$OccurrenceCount", taxon.OccurrenceCount);
        Add(command, "$Notes", taxon.Notes);

        await command.ExecuteNonQueryAsync();
    }

    private static async Task InsertOtherAsync(
        SqliteConnection connection,
        OtherTaxon other)
    {
        using var command =
            connection.CreateCommand();

        command.CommandText = @"
INSERT INTO OtherTaxon
(
    Name,
    Rank,
    Source,
    MappingStatus,
    OccurrenceNo,
    CollectionNo,
    Notes
)
VALUES
(
    $Name,
    $Rank,
    $Source,
    $MappingStatus,
    $OccurrenceNo,
    $CollectionNo,
    $Notes
);";

        // Name, Rank, Source and MappingStatus must be non-null here, because their columns are
        // NOT NULL. OccurrenceNo, CollectionNo and Notes may be null.
        Add(command, "$Name", other.Name);
        Add(command, "$Rank", other.Rank);
        Add(command, "$Source", other.Source);
        Add(command, "$MappingStatus", other.MappingStatus);
        Add(command, "$OccurrenceNo", other.OccurrenceNo);
        Add(command, "$CollectionNo", other.CollectionNo);
        Add(command, "$Notes", other.Notes);

        await command.ExecuteNonQueryAsync();
    }

    private static async Task InsertEvidenceAsync(
        SqliteConnection connection,
        OccurrenceRecord evidence)
    {
        using var command =
            connection.CreateCommand();

        command.CommandText = @"
INSERT INTO ImportEvidence
(
    OccurrenceNo,
    CollectionNo,
    AcceptedName,
    AcceptedRank,
    IdentifiedName,
    IdentifiedRank,
    Phylum,
    ClassName,
    TaxonomicOrder,
    Family,
    Genus,
    Species,
    MappingStatus,
    MappingNotes,
    EarlyInterval,
    LateInterval,
    MaxMa,
    MinMa,
    Country,
    State,
    Longitude,
    Latitude,
    ReferenceNo
)
VALUES
(
    $OccurrenceNo,
    $CollectionNo,
    $AcceptedName,
    $AcceptedRank,
    $IdentifiedName,
    $IdentifiedRank,
    $Phylum,
    $ClassName,
    $TaxonomicOrder,
    $Family,
    $Genus,
    $Species,
    $MappingStatus,
    $MappingNotes,
    $EarlyInterval,
    $LateInterval,
    $MaxMa,
    $MinMa,
    $Country,
    $State,
    $Longitude,
    $Latitude,
    $ReferenceNo
);";

        // Each property is bound to the parameter with the matching name. The columns are all
        // nullable, so null values simply become NULL.
        Add(command, "$OccurrenceNo", evidence.OccurrenceNo);
        Add(command, "$CollectionNo", evidence.CollectionNo);
        Add(command, "$AcceptedName", evidence.AcceptedName);
        Add(command, "$AcceptedRank", evidence.AcceptedRank);
        Add(command, "$IdentifiedName", evidence.IdentifiedName);
        Add(command, "$IdentifiedRank", evidence.IdentifiedRank);
        Add(command, "$Phylum", evidence.Phylum);
        Add(command, "$ClassName", evidence.ClassName);
        // The record's Order property is written to the TaxonomicOrder column.
        Add(command, "$TaxonomicOrder", evidence.Order);
        Add(command, "$Family", evidence.Family);
        Add(command, "$Genus", evidence.Genus);
        Add(command, "$Species", evidence.Species);
        Add(command, "$MappingStatus", evidence.MappingStatus);
        Add(command, "$MappingNotes", evidence.MappingNotes);
        Add(command, "$EarlyInterval", evidence.EarlyInterval);
        Add(command, "$LateInterval", evidence.LateInterval);
        Add(command, "$MaxMa", evidence.MaxMa);
        Add(command, "$MinMa", evidence.MinMa);
        Add(command, "$Country", evidence.Country);
        Add(command, "$State", evidence.State);
        Add(command, "$Longitude", evidence.Longitude);
        Add(command, "$Latitude", evidence.Latitude);
        Add(command, "$ReferenceNo", evidence.ReferenceNo);

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs SQL that takes no parameters, here the table definitions. A new command is created and
    /// disposed for each call.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        string sql)
    {
        using var command =
            connection.CreateCommand();

        command.CommandText = sql;

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Microsoft.Data.Sqlite rejects a parameter whose value is a C# null, so null is replaced with
    /// DBNull.Value to store SQL NULL. For any other value, AddWithValue infers the SQLite type
    /// from the value's runtime type; for example, an int is bound as INTEGER and a string as TEXT.
    /// </summary>
    private static void Add(
        SqliteCommand command,
        string name,
        object? value)
    {
        command.Parameters.AddWithValue(
            name,
            value ?? DBNull.Value);
    }
}
