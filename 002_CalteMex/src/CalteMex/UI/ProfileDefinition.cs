/*
 * Holds a profile's identity, display text and set of enabled section keys, with copying and
 * cleanup that keep the keys compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalteMex.UI
{
    /// <summary>
    /// Definition for a named profile (built-in or custom).
    /// </summary>
    public sealed class ProfileDefinition
    {
        public bool IsBuiltIn { get; set; }
        public UserProfile? LegacyProfile { get; set; }
        public override string ToString() => Name;

        /// <summary>
        /// New instances get a custom: id built from a GUID written as 32 hex digits.
        /// </summary>
        public string Id { get; set; } = $"custom:{Guid.NewGuid():N}";
        public string Name { get; set; } = "New profile";
        public string Description { get; set; } = string.Empty;
        public HashSet<string> EnabledSectionKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// With createNewIdentity set, the copy becomes a custom profile: it gets a new id, " Copy"
        /// is appended to the name, IsBuiltIn is false and LegacyProfile is cleared. The section
        /// set is always a new case-insensitive set, with null treated as empty.
        /// </summary>
        public ProfileDefinition Clone(bool createNewIdentity = false) => new()
        {
            Id = createNewIdentity ? $"custom:{Guid.NewGuid():N}" : Id,
            Name = createNewIdentity ? Name + " Copy" : Name,
            Description = Description,
            IsBuiltIn = createNewIdentity ? false : IsBuiltIn,
            LegacyProfile = createNewIdentity ? null : LegacyProfile,
            EnabledSectionKeys = new HashSet<string>(EnabledSectionKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
        };

        /// <summary>
        /// Blank names become "Custom profile" and null descriptions become empty. The section set
        /// is rebuilt so it uses a case-insensitive comparer even when it was assigned with another
        /// one.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Id)) Id = $"custom:{Guid.NewGuid():N}";
            Name = string.IsNullOrWhiteSpace(Name) ? "Custom profile" : Name.Trim();
            Description = (Description ?? string.Empty).Trim();
            EnabledSectionKeys = new HashSet<string>(EnabledSectionKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
