/*
 * Helpers that keep a WinForms ComboBox of DropdownItem2 entries in step with a stored
 * DropdownValue2, which holds an id and a label. ReloadComboItems replaces the items only when the
 * list really differs, and keeps the previous selection. SyncComboFromDropdownValue selects the
 * item matching a stored value. When nothing matches, it adds a single placeholder item, shows a
 * warning picture and narrows the combo through UpdateComboWarningLayout. GetSelectedDropdownValue
 * reads the selection back, returning a placeholder's original id, so a stored id that is not in
 * the list comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public sealed class DropdownItem2
    {
        public string Id { get; set; }
        public string Label { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string NestedRootKey { get; set; } = string.Empty;

        /// <summary>
        /// The raw/original stored value, for example "142850618250".
        /// </summary>
        public string OriginalId { get; set; }

        /// <summary>
        /// True if this item is a generated placeholder for a missing legacy/imported id.
        /// </summary>
        public bool IsMissing { get; set; }

        /// <summary>
        /// With no DisplayMember set, the ComboBox displays items through ToString, so the Label is
        /// what users see.
        /// </summary>
        public override string ToString() => Label;
    }

    public static class DropdownUiHelper2
    {
        /// <summary>
        /// Reloads combo items only when the visible set truly changes.
        /// </summary>
        public static void ReloadComboItems( this ComboBox cbo, IEnumerable<DropdownItem2> items )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );
            if ( items == null ) throw new ArgumentNullException( nameof( items ) );

            // Materialize once so equality checks and item assignment use the same logical projection.
            List<DropdownItem2> desired =
                items as List<DropdownItem2> ?? items.ToList();

            // The rebuild is skipped when count, order and every compared field match, leaving the
            // items and selection untouched.
            if ( ItemsEqual( cbo, desired ) )
                return;

            // BeginUpdate suppresses repainting during the clear and refill, and the finally block
            // makes sure EndUpdate runs even if adding items throws.
            cbo.BeginUpdate();

            try
            {
                // The selection is captured before Clear, because clearing the items drops it.
                DropdownItem2 previousItem = cbo.SelectedItem as DropdownItem2;

                cbo.Items.Clear();
                cbo.Items.AddRange( desired.Cast<object>().ToArray() );

                if ( previousItem != null )
                {
                    // Reselection uses the looser ItemsEquivalent test, which compares only Id and
                    // Label, so an item whose Description changed is still reselected. If nothing
                    // matches, the combo is left with no selection.
                    DropdownItem2 matched = desired.FirstOrDefault(
                        x => ItemsEquivalent( x, previousItem ) );

                    if ( matched != null && !ReferenceEquals( cbo.SelectedItem, matched ) )
                        cbo.SelectedItem = matched;
                }
            }
            finally
            {
                cbo.EndUpdate();
            }
        }

        /// <summary>
        /// Comparison is by position, so the same items in a different order force a rebuild, and
        /// so does any entry that is not a DropdownItem2.
        /// </summary>
        private static bool ItemsEqual( ComboBox comboFirst, IReadOnlyList<DropdownItem2> desiredSecond )
        {
            if ( comboFirst.Items.Count != desiredSecond.Count )
                return false;

            for ( int i = 0; i < desiredSecond.Count; i++ )
            {
                if ( !( comboFirst.Items[i] is DropdownItem2 existingItem ) )
                    return false;

                if ( !AreItemsEquivalent( existingItem, desiredSecond[i] ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Id is compared ignoring case and Label exactly. For example, "abc"/"Rock" matches
        /// "ABC"/"Rock" but not "abc"/"rock".
        /// </summary>
        private static bool ItemsEquivalent( DropdownItem2 firstItem, DropdownItem2 secondItem )
        {
            return
                string.Equals( firstItem.Id, secondItem.Id, StringComparison.OrdinalIgnoreCase ) &&
                string.Equals( firstItem.Label, secondItem.Label, StringComparison.Ordinal );
        }

        /// <summary>
        /// This is the strict test used to decide whether to rebuild; it adds OriginalId,
        /// Description, NestedRootKey and IsMissing to the Id/Label test.
        /// </summary>
        private static bool AreItemsEquivalent( DropdownItem2 firstItem, DropdownItem2 secondItem )
        {
            return
                ItemsEquivalent( firstItem, secondItem ) &&
                string.Equals( firstItem.OriginalId, secondItem.OriginalId, StringComparison.OrdinalIgnoreCase ) &&
                string.Equals( firstItem.Description, secondItem.Description, StringComparison.Ordinal ) &&
                string.Equals( firstItem.NestedRootKey, secondItem.NestedRootKey, StringComparison.OrdinalIgnoreCase ) &&
                firstItem.IsMissing == secondItem.IsMissing;
        }

        public static DropdownValue2 GetSelectedDropdownValue( this ComboBox cbo )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );

            // Returns null when nothing is selected or the selected object is not a DropdownItem2.
            if ( !( cbo.SelectedItem is DropdownItem2 item ) )
                return null;

            return new DropdownValue2
            {
                Id = item.IsMissing
                    ? ( item.OriginalId ?? item.Id )
                    : item.Id,
                Label = item.Label
            };
        }

        /// <summary>
        /// Both Id and OriginalId are set to the stored id, and a blank label is shown as
        /// "[Missing]".
        /// </summary>
        public static DropdownItem2 CreateMissingItem( string originalId, string label )
        {
            string displayLabel = string.IsNullOrWhiteSpace( label )
                ? "[Missing]"
                : label;

            return new DropdownItem2
            {
                Id = originalId,
                OriginalId = originalId,
                Label = displayLabel,
                IsMissing = true
            };
        }

        /// <summary>
        /// A null label becomes empty, so ToString never returns null for normal items.
        /// </summary>
        public static DropdownItem2 CreateNormalItem( string id, string label )
        {
            return new DropdownItem2
            {
                Id = id,
                OriginalId = id,
                Label = label ?? string.Empty,
                IsMissing = false
            };
        }

        public static void SyncComboFromDropdownValue( this ComboBox cbo, PictureBox picWarn, DropdownValue2 value, int fullWidth, int warningSpacing, int warningWidth )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );

            cbo.BeginUpdate();
            try
            {
                // A null value, or one whose id and label are both blank, clears the selection and
                // text and hides the warning. Each property is assigned only when it differs from
                // the current value.
                if ( value == null ||
                    ( string.IsNullOrWhiteSpace( value.Id ) && string.IsNullOrWhiteSpace( value.Label ) ) )
                {
                    if ( cbo.SelectedIndex != -1 )
                        cbo.SelectedIndex = -1;

                    if ( !string.IsNullOrEmpty( cbo.Text ) )
                        cbo.Text = string.Empty;

                    if ( picWarn != null && picWarn.Visible )
                        picWarn.Visible = false;

                    UpdateComboWarningLayout( cbo, picWarn, fullWidth, warningSpacing, warningWidth );
                    return;
                }

                DropdownItem2 match = null;

                // The first item whose Id equals value.Id, ignoring case, wins and ends the scan.
                // Otherwise the first exact Label match is kept, but a later Id match still
                // replaces it. Example: with value {7,"Shale"} and items [{1,"Shale"},
                // {7,"Slate"}], item 1 matches first by label, then {7,"Slate"} matches by id and
                // is selected.
                foreach ( DropdownItem2 item in cbo.Items.OfType<DropdownItem2>() )
                {
                    if ( !string.IsNullOrWhiteSpace( value.Id ) &&
                        string.Equals( item.Id, value.Id, StringComparison.OrdinalIgnoreCase ) )
                    {
                        match = item;
                        break;
                    }

                    if ( match == null &&
                        !string.IsNullOrWhiteSpace( value.Label ) &&
                        string.Equals( item.Label, value.Label, StringComparison.Ordinal ) )
                    {
                        match = item;
                    }
                }

                if ( match == null )
                {
                    // Earlier placeholders are removed before a new one is added, so this method
                    // leaves at most one placeholder. The loop runs backwards so that RemoveAt
                    // does not shift indices it has yet to visit.
                    for ( int i = cbo.Items.Count - 1; i >= 0; i-- )
                    {
                        if ( cbo.Items[i] is DropdownItem2 existing && existing.IsMissing )
                        {
                            cbo.Items.RemoveAt( i );
                        }
                    }

                    // For a free-text value, value.Id is null, so the placeholder's Id and
                    // OriginalId are null as well.
                    match = CreateMissingItem( value.Id, value.Label );
                    cbo.Items.Add( match );
                }

                if ( !ReferenceEquals( cbo.SelectedItem, match ) )
                    cbo.SelectedItem = match;

                bool isMissing = match.IsMissing;

                // The warning is visible exactly when the selected item is a placeholder.
                if ( picWarn != null && picWarn.Visible != isMissing )
                    picWarn.Visible = isMissing;

                // The layout is recomputed on every path, so the combo width follows the warning's
                // visibility.
                UpdateComboWarningLayout( cbo, picWarn, fullWidth, warningSpacing, warningWidth );
            }
            finally
            {
                cbo.EndUpdate();
            }
        }

        public static void UpdateComboWarningLayout( ComboBox cbo, PictureBox picWarn, int fullWidth, int spacing, int warningWidth )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );

            // Example: fullWidth 200, spacing 4 and warningWidth 16 give a combo 180 wide.
            // Math.Max keeps the width at 20 or more.
            int targetWidth = picWarn != null && picWarn.Visible
                ? Math.Max( 20, fullWidth - spacing - warningWidth )
                : fullWidth;

            if ( cbo.Width != targetWidth )
                cbo.Width = targetWidth;

            if ( picWarn == null )
                return;

            // The picture is placed to the right of the combo even while hidden, so it is already
            // in position when it is shown.
            int warningLeft = cbo.Right + spacing;

            if ( picWarn.Left != warningLeft )
                picWarn.Left = warningLeft;
        }

        /// <summary>
        /// Returns a new instance holding the same two string values, and null stays null.
        /// </summary>
        public static DropdownValue2 CloneDropdownValue( DropdownValue2 value )
        {
            if ( value == null ) return null;

            return new DropdownValue2
            {
                Id = value.Id,
                Label = value.Label
            };
        }

        /// <summary>
        /// Whitespace-only text yields null. Otherwise the value has a null Id, so
        /// SyncComboFromDropdownValue can match it only by label.
        /// </summary>
        public static DropdownValue2 ToFreeTextDropdownValue( string text )
        {
            if ( string.IsNullOrWhiteSpace( text ) ) return null;

            return new DropdownValue2
            {
                Id = null,
                Label = text.Trim()
            };
        }

        public static bool ContainsItemById( ComboBox cbo, string id )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );
            if ( string.IsNullOrWhiteSpace( id ) ) return false;

            // Ids are compared ignoring case; a blank id returns false without scanning the items.
            return cbo.Items
                      .OfType<DropdownItem2>()
                      .Any( x => string.Equals( x.Id, id, StringComparison.OrdinalIgnoreCase ) );
        }

        public static DropdownItem2 FindItemById( ComboBox cbo, string id )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );
            if ( string.IsNullOrWhiteSpace( id ) ) return null;

            // Returns the first item whose id matches, ignoring case, or null.
            return cbo.Items
                      .OfType<DropdownItem2>()
                      .FirstOrDefault( x => string.Equals( x.Id, id, StringComparison.OrdinalIgnoreCase ) );
        }

        public static DropdownItem2 FindItemByLabel( ComboBox cbo, string label )
        {
            if ( cbo == null ) throw new ArgumentNullException( nameof( cbo ) );
            if ( string.IsNullOrWhiteSpace( label ) ) return null;

            // Labels must match exactly, including case; a blank label returns null.
            return cbo.Items
                      .OfType<DropdownItem2>()
                      .FirstOrDefault( x => string.Equals( x.Label, label, StringComparison.Ordinal ) );
        }
    }

    /// <summary>
    /// The stored form of a selection: an Id with a Label, or a null Id with the text for free-text
    /// entries.
    /// </summary>
    public sealed class DropdownValue2
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

}
