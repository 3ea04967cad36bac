/*
 * Shows a modal dialog for choosing a country and one of its regions from the presets returned by
 * PresetStore.LoadPresets. The country list fills first and tries to select CA; each country
 * change then refills the region list, which tries to select Quebec. Clicking OK copies the chosen
 * country code and region name into SelectedCountryCode and SelectedRegionName for the caller to
 * read once the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace App.Dialogs;

internal sealed class PresetRegionForm : Form
{
    private readonly PresetStore _presetService;

    private readonly ComboBox _country = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    private readonly ComboBox _region = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    private readonly Button _ok = new()
    {
        Text = "OK",
        DialogResult = DialogResult.OK
    };

    private readonly Button _cancel = new()
    {
        Text = "Cancel",
        DialogResult = DialogResult.Cancel
    };

    /// <summary>
    /// Filled in the same order as the _country items, so a combo index is also an index into this
    /// list, which GetSelectedCountry relies on.
    /// </summary>
    private List<CountryConfig> _countries = [];

    /// <summary>
    /// These values remain if Ok_Click never runs, for example when the dialog is cancelled;
    /// Ok_Click overwrites both.
    /// </summary>
    public string SelectedCountryCode { get; private set; } = "CA";
    public string SelectedRegionName { get; private set; } = "Quebec";

    public PresetRegionForm(PresetStore presetService)
    {
        _presetService = presetService;

        Text = "Select taxonomy preset region";
        Width = 520;
        Height = 230;

        StartPosition = FormStartPosition.CenterParent;

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // Enter triggers OK and Escape triggers Cancel, and both buttons set the dialog result
        // when clicked.
        AcceptButton = _ok;
        CancelButton = _cancel;

        // Events are wired last, so selecting the default country inside LoadCountries does not
        // raise Country_SelectedIndexChanged; LoadCountries calls LoadRegions itself instead.
        BuildLayout();
        LoadCountries();
        WireEvents();
    }

    private void BuildLayout()
    {
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 4,
            Padding = new Padding(14)
        };

        // The label column is a fixed 140 pixels and the input column takes all remaining width.
        layout.ColumnStyles.Add(
            new ColumnStyle(
                SizeType.Absolute,
                140));

        layout.ColumnStyles.Add(
            new ColumnStyle(
                SizeType.Percent,
                100));

        layout.RowStyles.Add(
            new RowStyle(
                SizeType.AutoSize));

        layout.RowStyles.Add(
            new RowStyle(
                SizeType.AutoSize));

        // Rows 0, 1 and 3 size to their content, while the note row takes any leftover height,
        // keeping the buttons at the bottom.
        layout.RowStyles.Add(
            new RowStyle(
                SizeType.Percent,
                100));

        layout.RowStyles.Add(
            new RowStyle(
                SizeType.AutoSize));

        AddRow(
            layout,
            0,
            "Country",
            _country);

        AddRow(
            layout,
            1,
            "State / province / region",
            _region);

        Label noteLabel = new()
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(340, 0),
            Text =
                "CalteMex will load preset buttons from one JSON file per country. " +
                "The selected region controls which presets are displayed on the form."
        };

        // An empty label fills column 0 of the note row so the note lines up with the combo boxes
        // in column 1.
        layout.Controls.Add(
            new Label(),
            0,
            2);

        layout.Controls.Add(
            noteLabel,
            1,
            2);

        FlowLayoutPanel buttonPanel = new()
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true
        };

        // With RightToLeft flow, Cancel is added first and sits at the far right, with OK to its
        // left.
        buttonPanel.Controls.Add(_cancel);
        buttonPanel.Controls.Add(_ok);

        layout.Controls.Add(
            buttonPanel,
            0,
            3);

        layout.SetColumnSpan(
            buttonPanel,
            2);

        Controls.Add(layout);
    }

    private static void AddRow(
        TableLayoutPanel layout,
        int row,
        string labelText,
        Control control)
    {
        Label label = new()
        {
            Text = labelText,
            AutoSize = true,
            Padding = new Padding(0, 7, 0, 0)
        };

        // Docking fills the cell, so the combo box stretches to the width of column 1.
        control.Dock = DockStyle.Fill;

        layout.Controls.Add(
            label,
            0,
            row);

        layout.Controls.Add(
            control,
            1,
            row);
    }

    private void LoadCountries()
    {
        _countries =
            _presetService.LoadPresets();

        _country.Items.Clear();

        foreach (CountryConfig country in _countries)
        {
            _country.Items.Add(
                FormatCountry(country));
        }

        // Matches the country code case-insensitively, so "ca" also selects the default.
        int defaultIndex =
            _countries.FindIndex(candidate =>
                candidate.CountryCode.Equals(
                    "CA",
                    StringComparison.OrdinalIgnoreCase));

        // Falls back to the first country when CA is absent, or to no selection (-1) when no
        // presets loaded.
        _country.SelectedIndex =
            defaultIndex >= 0
                ? defaultIndex
                : _country.Items.Count > 0
                    ? 0
                    : -1;

        // Needed because the SelectedIndexChanged handler is not wired yet during construction.
        LoadRegions();
    }

    private void WireEvents()
    {
        _country.SelectedIndexChanged +=
            Country_SelectedIndexChanged;

        _ok.Click +=
            Ok_Click;
    }

    private void LoadRegions()
    {
        _region.Items.Clear();

        CountryConfig? country =
            GetSelectedCountry();

        if (country == null)
        {
            return;
        }

        // Regions are shown sorted by DisplayName, so combo indexes do not match positions in
        // country.Regions.
        List<RegionConfig> orderedRegions =
            country.Regions
                .OrderBy(region =>
                    region.DisplayName)
                .ToList();

        foreach (RegionConfig region in
            orderedRegions)
        {
            _region.Items.Add(
                region.DisplayName);
        }

        // Quebec is chosen when either the region name or the display name matches; otherwise the
        // first sorted region is selected, or none if the country has no regions.
        int defaultIndex =
            orderedRegions.FindIndex(region =>
                region.RegionName.Equals(
                    "Quebec",
                    StringComparison.OrdinalIgnoreCase)
                || region.DisplayName.Equals(
                    "Quebec",
                    StringComparison.OrdinalIgnoreCase));

        _region.SelectedIndex =
            defaultIndex >= 0
                ? defaultIndex
                : _region.Items.Count > 0
                    ? 0
                    : -1;
    }

    private CountryConfig? GetSelectedCountry()
    {
        if (_country.SelectedIndex < 0)
        {
            return null;
        }

        // Guards against an index beyond the loaded list.
        if (_country.SelectedIndex
            >= _countries.Count)
        {
            return null;
        }

        return
            _countries[
                _country.SelectedIndex];
    }

    private RegionConfig? GetSelectedRegion()
    {
        CountryConfig? country =
            GetSelectedCountry();

        if (country == null)
        {
            return null;
        }

        if (_region.SelectedIndex < 0)
        {
            return null;
        }

        // The region is looked up by its displayed text, not by index, because the combo order is
        // the sorted order and not the order of country.Regions.
        string selectedDisplayName =
            _region.Text;

        // If several regions share a matching name, the first one in country.Regions is returned.
        return
            country.Regions.FirstOrDefault(region =>
                region.DisplayName.Equals(
                    selectedDisplayName,
                    StringComparison.OrdinalIgnoreCase)
                || region.RegionName.Equals(
                    selectedDisplayName,
                    StringComparison.OrdinalIgnoreCase));
    }

    private static string FormatCountry(CountryConfig country)
    {
        return
            country.CountryCode
            + " - "
            + country.CountryName;
    }

    private void Country_SelectedIndexChanged(object? sender, EventArgs e)
    {
        LoadRegions();
    }

    private void Ok_Click(object? sender, EventArgs e)
    {
        CountryConfig? country = GetSelectedCountry();

        RegionConfig? region = GetSelectedRegion();

        // Falls back to CA when no country is selected.
        SelectedCountryCode =
            country?.CountryCode
            ?? "CA";

        // When no region config matches, the combo box's text is used as the region name.
        SelectedRegionName =
            region?.RegionName
            ?? _region.Text;
    }
}
