/*
 * Exercises the location and loan stores on a temp collection folder. The location catalogue
 * round-trips with trimmed codes, the movable flag and its parent links, which the static helpers
 * walk for display paths, ancestry and top-level children. A save with a code repeated regardless
 * of case, or with a parent loop, throws InvalidDataException and leaves the earlier file
 * unchanged. A loan round-trips with duplicate and empty specimen ids dropped, and a loan left at
 * its defaults is refused.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.LocationTracking;

namespace CalteMex.Tests.Locations;

public class LocationTrackingTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "CalteMexLocations-" + Guid.NewGuid().ToString("N"));
    private readonly CollectionPaths _paths;

    public LocationTrackingTests()
    {
        Directory.CreateDirectory(_folder);
        _paths = new CollectionPaths(_folder);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Location_catalogue_is_saved_and_loaded_with_its_hierarchy()
    {
        // The code is padded with spaces, and it loads back as "R12".
        var room = new CollectionLocation { Id = Guid.NewGuid(), Code = " R12 ", Name = "Room 12", Type = "Room" };
        var cabinet = new CollectionLocation { Id = Guid.NewGuid(), Code = "CB", Name = "Cabinet B", Type = "Cabinet", ParentId = room.Id };
        var drawer = new CollectionLocation { Id = Guid.NewGuid(), Code = "D3", Name = "Drawer 3", Type = "Drawer", ParentId = cabinet.Id, Movable = true };
        var store = new CollectionLocationStore(_paths);

        // Locations are saved child first, so the hierarchy does not depend on list order.
        store.Save(new CollectionLocationCatalog { Locations = { drawer, room, cabinet } });
        CollectionLocationCatalog loaded = new CollectionLocationStore(_paths).Load();

        Assert.True(File.Exists(_paths.LocationsFile));
        Assert.Equal(3, loaded.Locations.Count);
        Assert.Equal("R12", CollectionLocationStore.Find(loaded, room.Id)!.Code);
        Assert.True(CollectionLocationStore.Find(loaded, drawer.Id)!.Movable);
        // The path runs from the root down to the drawer, with names joined by " › ".
        Assert.Equal("Room 12 › Cabinet B › Drawer 3", CollectionLocationStore.GetDisplayPath(loaded, drawer.Id));
        Assert.True(CollectionLocationStore.IsDescendantOf(loaded, drawer.Id, room.Id));
        // A null parent asks for the top-level locations, and the room is the only one.
        Assert.Equal(room.Id, Assert.Single(CollectionLocationStore.GetChildren(loaded, null)).Id);
    }

    [Fact]
    public void Catalogue_with_a_repeated_code_or_a_loop_is_refused_and_the_file_kept()
    {
        var store = new CollectionLocationStore(_paths);
        var a = new CollectionLocation { Id = Guid.NewGuid(), Code = "A", Name = "Shelf A" };
        store.Save(new CollectionLocationCatalog { Locations = { a } });
        string saved = File.ReadAllText(_paths.LocationsFile);

        // "a" and "A" count as the same code.
        var twin = new CollectionLocation { Id = Guid.NewGuid(), Code = "a", Name = "Shelf a" };
        Assert.Throws<InvalidDataException>(() => store.Save(new CollectionLocationCatalog { Locations = { a, twin } }));
        var x = new CollectionLocation { Id = Guid.NewGuid(), Code = "X", Name = "X" };
        var y = new CollectionLocation { Id = Guid.NewGuid(), Code = "Y", Name = "Y", ParentId = x.Id };
        // x and y are now each other's parent, which forms a loop.
        x.ParentId = y.Id;
        Assert.Throws<InvalidDataException>(() => store.Save(new CollectionLocationCatalog { Locations = { x, y } }));

        // Both refused saves left the file byte for byte as the first save wrote it.
        Assert.Equal(saved, File.ReadAllText(_paths.LocationsFile));
    }

    [Fact]
    public void Loan_is_recorded_and_found_again()
    {
        var store = new CollectionLoanStore(_paths);
        Guid specimen = Guid.NewGuid();
        // The specimen id appears twice alongside Guid.Empty, and only one id comes back after the
        // save.
        var loan = new CollectionLoan { LoanId = Guid.NewGuid(), LoanNumber = "L-2026-01", Status = "Active", Purpose = "Research", SpecimenIds = { specimen, specimen, Guid.Empty } };

        store.Save(new CollectionLoanCatalog { Loans = { loan } });
        CollectionLoan? found = new CollectionLoanStore(_paths).Find(loan.LoanId);

        Assert.Equal("L-2026-01", found!.LoanNumber);
        Assert.Equal(new[] { specimen }, found.SpecimenIds);
        Assert.Null(store.Find(Guid.NewGuid()));
        Assert.Throws<InvalidDataException>(() => store.Save(new CollectionLoanCatalog { Loans = { new CollectionLoan() } }));
    }
}
