/*
 * Plain data classes for specimen and site records, serialized with System.Text.Json under fixed
 * snake_case keys. The stratigraphic types form a tree: a section collection holds sections, each
 * section holds formations, then members, then beds, then horizons. Each node carries a string id
 * and System.ComponentModel attributes that group, label or hide its properties when shown in a
 * property grid. StratigraphicSpecimenPosition points into that tree by id and keeps copies of the
 * node names for display. SourceAndAssets passes its image lookups on to an ImageAssetCollection,
 * which it creates only when an image slot is first requested for writing.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities
{
	/// <summary>
	/// Either bound may be null, meaning that side of the hardness range was not recorded.
	/// </summary>
	public sealed class MohsHardnessRange
	{
		[JsonPropertyName("min")]
		public float? Min { get; set; }

		[JsonPropertyName("max")]
		public float? Max { get; set; }
	}

	public class ScientificValue
	{
        [JsonPropertyName("rarity_locality")]
        public DropdownValue2? RarityLocality { get; set; }

        [JsonPropertyName("completeness_preservation")]
        public DropdownValue2? CompletenessPreservation { get; set; }

        [JsonPropertyName("new_species")]
        public DropdownValue2? NewSpecies { get; set; }

        [JsonPropertyName("note")]
        public string? Note { get; set; }
	}

	public sealed class SecondaryFossils
	{
		[JsonPropertyName("items")]
		public List<SecondaryFossilEntry> Items { get; set; } = new List<SecondaryFossilEntry>();
	}

	/// <summary>
	/// Length and Width are stored as plain numbers, and Unit names their unit.
	/// </summary>
	public sealed class SecondaryFossilEntry
	{
		[JsonPropertyName("name_or_description")]
		public string? NameOrDescription { get; set; }

		[JsonPropertyName("length")]
		public double? Length { get; set; }

		[JsonPropertyName("width")]
		public double? Width { get; set; }
		
		/// <summary>
		/// If the JSON has no "unit" key, the value stays "mm". An explicit null in the JSON
		/// overrides this and leaves Unit null.
		/// </summary>
		[JsonPropertyName("unit")]
		public string? Unit { get; set; } = "mm";
	}

    public sealed class SiteRecordReference
    {
        [JsonPropertyName("site_unique_id")]
        public string? SiteUniqueId { get; set; }

        [JsonPropertyName("site_name")]
        public string? SiteName { get; set; }
    }

	/// <summary>
	/// Unlike the other classes here, these properties have no JsonPropertyName, so their JSON keys
	/// come from the serializer options' naming policy.
	/// </summary>
	public class SiteVisit
	{
        public string? VisitDate { get; set; }
        public string? VisitOutcome { get; set; }
        public bool ReturnVisitNeeded { get; set; }
        public int? NumberOfFossilsCollected { get; set; }
        public string? Note { get; set; }
	}

	public sealed class SourceAndAssets
	{
		[JsonPropertyName("source")]
		public SourceInfo Source { get; set; } = default!;

		[JsonPropertyName("images")]
		public ImageAssetCollection? Images { get; set; }

		/// <summary>
		/// Computed on each read and never serialized. It is null whenever Images is null.
		/// </summary>
		[JsonIgnore]
		public ImageAsset? PrimaryImage => this.Images?.GetDefaultImage();

		[JsonIgnore]
		public int? PrimaryImageSlot => this.Images?.GetDefaultImageSlot();

		/// <summary>
		/// Read-only lookup: it returns null when no collection exists and never creates one.
		/// </summary>
		public ImageAsset? GetImage(int slotNumber)
		{
			return this.Images?.GetImage(slotNumber);
		}

		/// <summary>
		/// The ??= operator creates the collection on first use and stores it in Images. After this
		/// call Images is non-null and gets written to JSON, even if the requested slot ends up
		/// empty.
		/// </summary>
		public ImageAsset GetOrCreateImage(int slotNumber)
		{
			return (this.Images ??= new ImageAssetCollection()).GetOrCreateImage(slotNumber);
		}

		/// <summary>
		/// Typed as object, so System.Text.Json deserializes any value here as a JsonElement rather
		/// than a concrete type.
		/// </summary>
		[JsonPropertyName("educational_comic_strip")]
		public object? EducationalComicStrip { get; set; }

		[JsonPropertyName("label_avery_5267")]
		public LabelAvery5267? labelAvery5267 { get; set; }
	}

	/// <summary>
	/// The ids refer to location and movement records elsewhere. The path snapshots keep a readable
	/// path as it stood when the id was set.
	/// </summary>
	public sealed class SpecimenLocationTracking
	{
		[JsonPropertyName("home_location_id")]
		public Guid? HomeLocationId { get; set; }

		[JsonPropertyName("current_location_id")]
		public Guid? CurrentLocationId { get; set; }

		[JsonPropertyName("location_since")]
		public DateTimeOffset? LocationSince { get; set; }

		[JsonPropertyName("home_location_path_snapshot")]
		public string? HomeLocationPathSnapshot { get; set; }

		[JsonPropertyName("current_location_path_snapshot")]
		public string? CurrentLocationPathSnapshot { get; set; }

		[JsonPropertyName("intended_destination_location_id")]
		public Guid? IntendedDestinationLocationId { get; set; }

		[JsonPropertyName("intended_destination_path_snapshot")]
		public string? IntendedDestinationPathSnapshot { get; set; }

		[JsonPropertyName("expected_return_date")]
		public DateTimeOffset? ExpectedReturnDate { get; set; }

		[JsonPropertyName("last_movement_id")]
		public Guid? LastMovementId { get; set; }

		[JsonPropertyName("active_loan_id")]
		public Guid? ActiveLoanId { get; set; }

		/// <summary>
		/// A freshly created record, or JSON with no "status" key, starts as "Unassigned".
		/// </summary>
		[JsonPropertyName("status")]
		public string Status { get; set; } = "Unassigned";

		[JsonPropertyName("note")]
		public string? Note { get; set; }
	}

	/// <summary>
	/// Properties marked WhenWritingNull are left out of the JSON when null. The others are written
	/// as explicit nulls.
	/// </summary>
	public sealed class SpecimenStructure
	{
		[JsonPropertyName("parent_specimen_unique_id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Guid? ParentSpecimenUniqueId { get; set; }

		/// <summary>
		/// Defaults to "Standalone" and ParentSpecimenUniqueId to null, so a new structure
		/// describes a specimen with no parent.
		/// </summary>
		[JsonPropertyName("role")]
		public string Role { get; set; } = "Standalone";

		[JsonPropertyName("component_type")]
		public string? ComponentType { get; set; }

		[JsonPropertyName("component_code")]
		public string? ComponentCode { get; set; }

		[JsonPropertyName("relationship_to_parent")]
		public string? RelationshipToParent { get; set; }

		[JsonPropertyName("confidence")]
		public string? Confidence { get; set; }

		/// <summary>
		/// Defaults to true whenever the "is_physical_object" key is absent from the JSON.
		/// </summary>
		[JsonPropertyName("is_physical_object")]
		public bool IsPhysicalObject { get; set; } = true;

		[JsonPropertyName("element_category")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? ElementCategory { get; set; }

		[JsonPropertyName("anatomical_element")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? AnatomicalElement { get; set; }

		[JsonPropertyName("side")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Side { get; set; }

		[JsonPropertyName("element_position")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? ElementPosition { get; set; }

		[JsonPropertyName("notes")]
		public string? Notes { get; set; }
	}

	public sealed class StratigraphicSectionCollection
	{
		/// <summary>
		/// Browsable(false) hides the nested list from the property grid, which only shows scalar
		/// fields. The same pattern is used for Formations, Members, Beds and Horizons.
		/// </summary>
		[JsonPropertyName("sections")]
		[Browsable(false)]
		public List<StratigraphicSectionDefinition> Sections { get; set; } = new();
	}

	public sealed class StratigraphicSectionDefinition
	{
		/// <summary>
		/// The initializer runs before deserialization fills the object, so a stored "id" replaces
		/// it. JSON with no "id" gets a new random value on every load. The "N" format gives 32 hex
		/// digits with no hyphens.
		/// </summary>
		[JsonPropertyName("id")]
		[Browsable(false)]
		public string Id { get; set; } = Guid.NewGuid().ToString("N");

		[JsonPropertyName("name")]
		[Category("Section")]
		[DisplayName("Section name")]
		public string Name { get; set; } = "Measured Section";

		[JsonPropertyName("description")]
		[Category("Section")]
		[DisplayName("Description")]
		public string? Description { get; set; }

		[JsonPropertyName("measurement_method")]
		[Category("Measurement")]
		[DisplayName("Measurement method")]
		public string? MeasurementMethod { get; set; }

		[JsonPropertyName("base_elevation_m")]
		[Category("Measurement")]
		[DisplayName("Base elevation (m)")]
		public decimal? BaseElevationM { get; set; }

		[JsonPropertyName("notes")]
		[Category("Section")]
		[DisplayName("Notes")]
		public string? Notes { get; set; }

		[JsonPropertyName("formations")]
		[Browsable(false)]
		public List<StratigraphicFormationDefinition> Formations { get; set; } = new();

		public override string ToString()
		{
			// Blank or null names fall back to the default label, and other names are trimmed, so
			// tree nodes never show an empty caption.
			return string.IsNullOrWhiteSpace(this.Name) ? "Measured Section" : this.Name!.Trim();
		}
	}

	public sealed class StratigraphicFormationDefinition
	{
		[JsonPropertyName("id")]
		[Browsable(false)]
		public string Id { get; set; } = Guid.NewGuid().ToString("N");

		[JsonPropertyName("name")]
		[Category("Formation")]
		[DisplayName("Formation")]
		public string Name { get; set; } = "Formation";

		[JsonPropertyName("code")]
		[Category("Formation")]
		[DisplayName("Field code")]
		public string? Code { get; set; }

		[JsonPropertyName("description")]
		[Category("Formation")]
		[DisplayName("Description")]
		public string? Description { get; set; }

		[JsonPropertyName("notes")]
		[Category("Formation")]
		[DisplayName("Notes")]
		public string? Notes { get; set; }

		[JsonPropertyName("members")]
		[Browsable(false)]
		public List<StratigraphicMemberDefinition> Members { get; set; } = new();

		public override string ToString()
		{
			return string.IsNullOrWhiteSpace(this.Name) ? "Formation" : this.Name!.Trim();
		}
	}

	public sealed class StratigraphicMemberDefinition
	{
		[JsonPropertyName("id")]
		[Browsable(false)]
		public string Id { get; set; } = Guid.NewGuid().ToString("N");

		[JsonPropertyName("name")]
		[Category("Member")]
		[DisplayName("Member")]
		public string Name { get; set; } = "Member";

		[JsonPropertyName("code")]
		[Category("Member")]
		[DisplayName("Field code")]
		public string? Code { get; set; }

		[JsonPropertyName("description")]
		[Category("Member")]
		[DisplayName("Description")]
		public string? Description { get; set; }

		[JsonPropertyName("notes")]
		[Category("Member")]
		[DisplayName("Notes")]
		public string? Notes { get; set; }

		[JsonPropertyName("beds")]
		[Browsable(false)]
		public List<StratigraphicBedDefinition> Beds { get; set; } = new();

		public override string ToString()
		{
			return string.IsNullOrWhiteSpace(this.Name) ? "Member" : this.Name!.Trim();
		}
	}

	/// <summary>
	/// Only beds carry the Horizons list, which makes them the deepest level that holds child
	/// nodes.
	/// </summary>
	public sealed class StratigraphicBedDefinition
	{
		[JsonPropertyName("id")]
		[Browsable(false)]
		public string Id { get; set; } = Guid.NewGuid().ToString("N");

		[JsonPropertyName("name")]
		[Category("Bed")]
		[DisplayName("Bed name / number")]
		public string Name { get; set; } = "Bed 1";

		[JsonPropertyName("code")]
		[Category("Bed")]
		[DisplayName("Field code")]
		public string? Code { get; set; }

		[JsonPropertyName("thickness_m")]
		[Category("Measurement")]
		[DisplayName("Thickness (m)")]
		public decimal? ThicknessM { get; set; }

		[JsonPropertyName("lithology")]
		[Category("Lithology")]
		[DisplayName("Lithology")]
		public string? Lithology { get; set; }

		[JsonPropertyName("secondary_lithology")]
		[Category("Lithology")]
		[DisplayName("Secondary lithology")]
		public string? SecondaryLithology { get; set; }

		/// <summary>
		/// JsonStringEnumConverter writes the enum member's name instead of its number. A new bed
		/// starts with the enum's zero value.
		/// </summary>
		[JsonPropertyName("graphic_motif")]
		[JsonConverter(typeof(JsonStringEnumConverter))]
		[Category("Graphic")]
		[DisplayName("Graphic motif")]
		[Description("Controls the bed pattern shown in the graphical column. Use Auto to derive the motif from lithology.")]
		public StratigraphicGraphicMotif GraphicMotif { get; set; }

		[JsonPropertyName("colour")]
		[Category("Lithology")]
		[DisplayName("Colour")]
		public string? Colour { get; set; }

		[JsonPropertyName("grain_size")]
		[Category("Lithology")]
		[DisplayName("Grain size")]
		public string? GrainSize { get; set; }

		[JsonPropertyName("bedding_style")]
		[Category("Sedimentology")]
		[DisplayName("Bedding style")]
		public string? BeddingStyle { get; set; }

		[JsonPropertyName("lower_contact")]
		[Category("Contacts")]
		[DisplayName("Lower contact")]
		public string? LowerContact { get; set; }

		[JsonPropertyName("upper_contact")]
		[Category("Contacts")]
		[DisplayName("Upper contact")]
		public string? UpperContact { get; set; }

		/// <summary>
		/// This list is what gets persisted. SedimentaryStructuresText below is only an editable
		/// view of it and is never serialized.
		/// </summary>
		[JsonPropertyName("sedimentary_structures")]
		[Browsable(false)]
		public List<string> SedimentaryStructures { get; set; } = new();

		[JsonIgnore]
		[Category("Sedimentology")]
		[DisplayName("Sedimentary structures")]
		[Description("Separate multiple structures with semicolons, for example: Ripple marks; Bioturbation")]
		public string SedimentaryStructuresText
		{
			// Joins the non-blank entries with "; ". For example, ["Ripple marks", "",
			// "Bioturbation"] reads as "Ripple marks; Bioturbation".
			get => string.Join("; ", this.SedimentaryStructures.Where(value => !string.IsNullOrWhiteSpace(value)));
			// Replaces the list with a new one. The text is split on ';', each entry is trimmed,
			// empty entries are dropped, and case-insensitive duplicates are removed, keeping the
			// first spelling in order. For example, "Ripple marks; bioturbation;; RIPPLE MARKS "
			// becomes ["Ripple marks", "bioturbation"]. A null value gives an empty list.
			set => this.SedimentaryStructures = (value ?? string.Empty)
				.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		[JsonPropertyName("fossil_content")]
		[Category("Paleontology")]
		[DisplayName("Fossil content")]
		public string? FossilContent { get; set; }

		[JsonPropertyName("fossil_abundance")]
		[Category("Paleontology")]
		[DisplayName("Fossil abundance")]
		public string? FossilAbundance { get; set; }

		[JsonPropertyName("depositional_interpretation")]
		[Category("Interpretation")]
		[DisplayName("Depositional interpretation")]
		public string? DepositionalInterpretation { get; set; }

		[JsonPropertyName("horizons")]
		[Browsable(false)]
		public List<StratigraphicHorizonDefinition> Horizons { get; set; } = new();

		[JsonPropertyName("notes")]
		[Category("Bed")]
		[DisplayName("Notes")]
		public string? Notes { get; set; }

		public override string ToString()
		{
			// A null or whitespace name shows as "Bed".
			var label = string.IsNullOrWhiteSpace(this.Name) ? "Bed" : this.Name!.Trim();
			// The thickness is appended only when it is strictly positive, with at most three
			// decimals. For example, name " Bed 3 " with 1.2500 gives "Bed 3 — 1.25 m", and
			// 0.12345 prints as "0.123". A zero, negative or null thickness gives just the label.
			return this.ThicknessM is { } thickness && thickness > 0
				? $"{label} — {this.ThicknessM:0.###} m"
				: label;
		}
	}

	public sealed class StratigraphicHorizonDefinition
	{
		[JsonPropertyName("id")]
		[Browsable(false)]
		public string Id { get; set; } = Guid.NewGuid().ToString("N");

		[JsonPropertyName("name")]
		[Category("Horizon")]
		[DisplayName("Horizon name / code")]
		public string Name { get; set; } = "Horizon A";

		[JsonPropertyName("position_above_bed_base_m")]
		[Category("Measurement")]
		[DisplayName("Position above bed base (m)")]
		public decimal? PositionAboveBedBaseM { get; set; }

		[JsonPropertyName("thickness_m")]
		[Category("Measurement")]
		[DisplayName("Horizon thickness (m)")]
		public decimal? ThicknessM { get; set; }

		[JsonPropertyName("description")]
		[Category("Horizon")]
		[DisplayName("Description")]
		public string? Description { get; set; }

		[JsonPropertyName("interpretation")]
		[Category("Interpretation")]
		[DisplayName("Interpretation")]
		public string? Interpretation { get; set; }

		[JsonPropertyName("fossil_content")]
		[Category("Paleontology")]
		[DisplayName("Fossil content")]
		public string? FossilContent { get; set; }

		[JsonPropertyName("notes")]
		[Category("Horizon")]
		[DisplayName("Notes")]
		public string? Notes { get; set; }

		public override string ToString()
		{
			// A null or whitespace name shows as "Horizon".
			var label = string.IsNullOrWhiteSpace(this.Name) ? "Horizon" : this.Name!.Trim();
			// Unlike the bed thickness, a position of zero is still shown. For example, "Horizon
			// A" at 0 gives "Horizon A @ 0 m", while a negative or null position gives only the
			// label.
			return this.PositionAboveBedBaseM is { } position && position >= 0 ? $"{label} @ {this.PositionAboveBedBaseM:0.###} m" : label;
		}
	}

	/// <summary>
	/// The id fields locate the specimen in the section tree. The matching *Name fields are stored
	/// copies of the node names, so they can be displayed without resolving the ids.
	/// </summary>
	public sealed class StratigraphicSpecimenPosition
	{
		[JsonPropertyName("site_record_id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Guid? SiteRecordId { get; set; }

		[JsonPropertyName("site_relative_path")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? SiteRelativePath { get; set; }

		/// <summary>
		/// Section, formation, member and bed ids default to empty strings rather than null, so
		/// they are always written to JSON. The horizon id is optional and left out when null.
		/// </summary>
		[JsonPropertyName("section_id")]
		public string SectionId { get; set; } = string.Empty;

		[JsonPropertyName("formation_id")]
		public string FormationId { get; set; } = string.Empty;

		[JsonPropertyName("member_id")]
		public string MemberId { get; set; } = string.Empty;

		[JsonPropertyName("bed_id")]
		public string BedId { get; set; } = string.Empty;

		[JsonPropertyName("horizon_id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? HorizonId { get; set; }

		[JsonPropertyName("position_above_bed_base_m")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public decimal? PositionAboveBedBaseM { get; set; }

		/// <summary>
		/// New positions default to "Exact". If set to null, the key is omitted from the JSON.
		/// </summary>
		[JsonPropertyName("certainty")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Certainty { get; set; } = "Exact";

		[JsonPropertyName("section_name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? SectionName { get; set; }

		[JsonPropertyName("formation_name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? FormationName { get; set; }

		[JsonPropertyName("member_name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? MemberName { get; set; }

		[JsonPropertyName("bed_name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? BedName { get; set; }

		[JsonPropertyName("horizon_name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? HorizonName { get; set; }

		[JsonIgnore]
		[Browsable(false)]
		public bool IsAssigned => !string.IsNullOrWhiteSpace(this.SectionId) && !string.IsNullOrWhiteSpace(this.BedId);

		[JsonIgnore]
		[Browsable(false)]
		public string DisplayPath
		{
			get
			{
				// The section name is not part of the path. Blank names are skipped and the
				// remaining names are trimmed, then joined with " → ". For example, formation
				// "F1", no member and bed "Bed 2" give "F1 → Bed 2". With no names at all, the
				// fixed fallback text is returned.
				var parts = new List<string>();
				AddIfPresent(parts, this.FormationName);
				AddIfPresent(parts, this.MemberName);
				AddIfPresent(parts, this.BedName);
				AddIfPresent(parts, this.HorizonName);
				return parts.Count == 0 ? "Measured section position" : string.Join(" → ", parts);
			}
		}

		/// <summary>
		/// Copies every property one by one. All of them are strings, Guids or decimals, so the
		/// copy shares no mutable state with the source. Any new property must be added here, or
		/// clones will silently drop it.
		/// </summary>
		public StratigraphicSpecimenPosition Clone()
		{
			return new StratigraphicSpecimenPosition
			{
				SiteRecordId = this.SiteRecordId,
				SiteRelativePath = this.SiteRelativePath,
				SectionId = this.SectionId,
				FormationId = this.FormationId,
				MemberId = this.MemberId,
				BedId = this.BedId,
				HorizonId = this.HorizonId,
				PositionAboveBedBaseM = this.PositionAboveBedBaseM,
				Certainty = this.Certainty,
				SectionName = this.SectionName,
				FormationName = this.FormationName,
				MemberName = this.MemberName,
				BedName = this.BedName,
				HorizonName = this.HorizonName
			};
		}

		/// <summary>
		/// Trims before adding, so surrounding whitespace in stored names never reaches
		/// DisplayPath.
		/// </summary>
		private static void AddIfPresent(List<string> values, string? value)
		{
			if (!string.IsNullOrWhiteSpace(value))
			{
				values.Add(value.Trim());
			}
		}
	}

	/// <summary>
	/// As a record, two targets are equal when their section, bed and horizon ids all match.
	/// HorizonId defaults to null, which selects a bed without a horizon.
	/// </summary>
	public sealed record StratigraphicSelectionTarget(string SectionId, string BedId, string? HorizonId = null);
}
