/*
 * Holds one stratigraphic specimen entry with its position, and derives a display name from the
 * first non-blank identifier.
 */
namespace CalteMex.Stratigraphy;

public sealed record StratigraphicSpecimenListItem(
	string Path,
	string InventoryNumber,
	string Taxon,
	string Phylum,
	string RecordTitle,
	Entities.StratigraphicSpecimenPosition Position)
{
	/// <summary>
	/// Whitespace-only counts as blank; with both blank, Path "dir/S1.json" yields "S1".
	/// </summary>
	public string DisplayName =>
		string.IsNullOrWhiteSpace(InventoryNumber)
			? string.IsNullOrWhiteSpace(RecordTitle)
				? System.IO.Path.GetFileNameWithoutExtension(Path)
				: RecordTitle
			: InventoryNumber;
}
