/*
 * Evaluates one written specimen for Darwin Core readiness and shows the readiness form modally,
 * as the command does. A WinForms timer, ticking inside the dialog's message loop, records the
 * first label heading "A-1 — " and closes the form. Leaving the using block then disposes it.
 */
using CalteMex.DarwinCore;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Quality;

public class DarwinCoreReadinessWindowTests
{
    [Fact]
    public void The_readiness_window_shows_the_first_specimen_and_closes_without_error()
    {
        using var collection = new TempCollection();
        string file = collection.WriteRecord("A-1.json", "A-1", genus: "Isotelus", family: "Asaphidae", phylum: "Arthropoda", period: "Ordovician", locality: "Neuville");
        var results = new List<DarwinCoreReadinessResult> { DarwinCoreReadinessService.Evaluate(MuseumJsonLoader.LoadFromFile(file), collection.Definition, null, file) };

        // As the Darwin Core readiness command does: the window shown, closed, then disposed.
        string? shown = null;
        using (var form = new DarwinCoreReadinessForm(results))
        {
            using var close = new Timer { Interval = 300 };
            // The label is read inside the tick, while the form is still open. shown stays null if
            // no tick fired or no label matched.
            close.Tick += (_, _) => { shown = All(form).OfType<Label>().Select(label => label.Text).FirstOrDefault(text => text.StartsWith("A-1 — ")); form.Close(); };
            close.Start();
            // ShowDialog blocks but runs its own message loop, which is what lets the timer tick
            // and close it.
            form.ShowDialog();
        }
        Assert.NotNull(shown);
    }
}
