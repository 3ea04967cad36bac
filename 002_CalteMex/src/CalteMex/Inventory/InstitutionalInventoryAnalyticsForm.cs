using CalteMex.Collections;
using PhoneScanner;

namespace CalteMex.Inventory;

/// <summary>
/// Institutional inventory overview: sessions and open exceptions, cycle schedules due in the next
/// 30 days or overdue, how long ago each specimen was last verified, and what each team member
/// verified or resolved.
/// </summary>
public sealed class InstitutionalInventoryAnalyticsForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly Label _summary = new() { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12) };
    private readonly ListView _contributors = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

    public InstitutionalInventoryAnalyticsForm(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        Text = "Inventory Analytics";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.InstitutionalInventoryAnalytics);
        StartPosition = FormStartPosition.CenterParent; Width = 820; Height = 520; MinimizeBox = false; ShowInTaskbar = false;
        _contributors.Columns.Add("User", 220); _contributors.Columns.Add("Verified", 90);
        _contributors.Columns.Add("Exceptions resolved", 130); _contributors.Columns.Add("Last activity", 140);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        Controls.Add(_contributors); Controls.Add(_summary); Controls.Add(buttons); _contributors.BringToFront();
        CancelButton = close;
        Shown += (_, _) => ShowSnapshot();
    }

    private void ShowSnapshot()
    {
        InstitutionalInventoryAnalyticsSnapshot snapshot;
        try { snapshot = Build(); }
        catch (Exception ex) { _summary.Text = "Inventory analytics could not be built: " + ex.Message; return; }
        _summary.Text =
            $"Sessions {snapshot.SessionCount:N0}   •   Active {snapshot.ActiveSessionCount:N0}   •   Completed {snapshot.CompletedSessionCount:N0}   •   Open exceptions {snapshot.OpenExceptionCount:N0}\r\n" +
            $"Cycles due ≤30d {snapshot.DueScheduleCount:N0}   •   Overdue {snapshot.OverdueScheduleCount:N0}\r\n" +
            $"Last verified: ≤12 months {snapshot.VerifiedWithin12Months:N0}   •   12–24 months {snapshot.Verified12To24Months:N0}   •   >24 months {snapshot.VerifiedOver24Months:N0}   •   Never {snapshot.NeverInventoriedSpecimenCount:N0}";
        _contributors.BeginUpdate();
        _contributors.Items.Clear();
        foreach (var contributor in snapshot.Contributors)
        {
            var item = new ListViewItem(contributor.UserId);
            item.SubItems.Add(contributor.VerifiedCount.ToString("N0"));
            item.SubItems.Add(contributor.ExceptionResolutionCount.ToString("N0"));
            item.SubItems.Add(contributor.LastActivityAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? string.Empty);
            _contributors.Items.Add(item);
        }
        _contributors.EndUpdate();
    }

    private InstitutionalInventoryAnalyticsSnapshot Build()
    {
        var now = DateTimeOffset.Now;
        var store = new InventorySessionStore(_paths);
        var index = store.LoadIndex();
        var schedules = new InventoryCycleScheduleStore(_paths).Load().Schedules.Where(s => s.Enabled).ToList();
        var lastVerified = new Dictionary<Guid, DateTimeOffset>();
        var contributors = new Dictionary<string, (int Verified, int Resolved, DateTimeOffset? Last)>(StringComparer.OrdinalIgnoreCase);
        void Touch(string? user, bool verified, DateTimeOffset? at)
        {
            if (string.IsNullOrWhiteSpace(user)) return;
            contributors.TryGetValue(user!, out var value);
            var last = value.Last is null || (at is not null && at > value.Last) ? at : value.Last;
            contributors[user!] = (value.Verified + (verified ? 1 : 0), value.Resolved + (verified ? 0 : 1), last);
        }

        foreach (var entry in index.Sessions)
        {
            var session = store.Load(entry.SessionId);
            if (session is null) continue;
            foreach (var item in session.Items)
            {
                if (item.VerifiedAt is { } verifiedAt)
                {
                    if (!lastVerified.TryGetValue(item.SpecimenId, out var known) || verifiedAt > known) lastVerified[item.SpecimenId] = verifiedAt;
                    Touch(item.VerifiedBy, true, verifiedAt);
                }

                if (item.ExceptionResolutionAt is not null) Touch(item.ExceptionResolutionBy, false, item.ExceptionResolutionAt);
            }
        }

        var specimens = new FossilIndex(_paths).LoadRecords(forceReload: true);
        int Age(Func<TimeSpan, bool> band) => specimens.Count(s => lastVerified.TryGetValue(s.SpecimenId, out var at) && band(now - at));
        return new InstitutionalInventoryAnalyticsSnapshot
        {
            SessionCount = index.Sessions.Count,
            ActiveSessionCount = index.Sessions.Count(s => s.Status != "Completed"),
            CompletedSessionCount = index.Sessions.Count(s => s.Status == "Completed"),
            OpenExceptionCount = index.Sessions.Sum(s => s.OpenExceptionCount),
            DueScheduleCount = schedules.Count(s => s.NextDueAt >= now && s.NextDueAt <= now.AddDays(30)),
            OverdueScheduleCount = schedules.Count(s => s.NextDueAt < now),
            NeverInventoriedSpecimenCount = specimens.Count(s => !lastVerified.ContainsKey(s.SpecimenId)),
            VerifiedWithin12Months = Age(age => age <= TimeSpan.FromDays(365)),
            Verified12To24Months = Age(age => age > TimeSpan.FromDays(365) && age <= TimeSpan.FromDays(730)),
            VerifiedOver24Months = Age(age => age > TimeSpan.FromDays(730)),
            Contributors = contributors
                .Select(pair => new InventoryContributorSummary(pair.Key, pair.Value.Verified, pair.Value.Resolved, pair.Value.Last))
                .OrderByDescending(c => c.VerifiedCount + c.ExceptionResolutionCount)
                .ToList()
        };
    }
}
