/*
 * Tests each user-facing job from start to finish. Sessions are built the way the window builds
 * them, then passed to the store, the archive, the CSV summary, the history statistics and the
 * coin logic. Played is the shared fixture: one AUD buy-in, one bounty in USD converted at the
 * session's saved rate, and one AUD cash-out. The other test classes import Played together with
 * TempPath and Start. Every storage test works in its own fresh temporary folder, so tests never
 * see each other's files.
 */
using System.IO;

namespace PokerSessionTracker.Tests;

/// <summary>
/// One test a job, through the logic its window calls, joined the way the window joins it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// A new GUID per call means two calls never share a folder, so repeated TempPath calls with
    /// the same file name still point to different files.
    /// </summary>
    internal static string TempDir() => Path.Combine(Path.GetTempPath(), "pst-" + Guid.NewGuid().ToString("N"));
    internal static string TempPath(string name) => Path.Combine(TempDir(), name);

    /// <summary>
    /// The fixed +11 hour offset lets the CSV test see the offset written out beside each entry
    /// time.
    /// </summary>
    internal static readonly DateTimeOffset Start = new(2026, 3, 1, 19, 0, 0, TimeSpan.FromHours(11));

    /// <summary>
    /// An entry built as MainWindow.Add builds it: the typed amount, converted when foreign.
    /// </summary>
    internal static Entry Add(Session session, EntryType type, string text, string code, DateTimeOffset time)
    {
        Assert.True(Money.TryParse(text, out var value));
        // AUD amounts are stored as typed, with no currency fields. Any other code needs a saved
        // rate, and a null rate makes TryToAud fail the assert below.
        if (code == "AUD") return new Entry(Guid.NewGuid(), type, value, time);
        var rate = session.GetRate(code)?.AudPerUnit;
        Assert.True(Money.TryToAud(value, rate, out var aud));
        // Amount holds the AUD result while the typed value and the rate are kept too. For
        // example, 100 USD at 1.523456 gives 152.3456, which rounds to 152.35.
        return new Entry(Guid.NewGuid(), type, aud, time, SourceCurrency: code, OriginalAmount: value, AppliedRate: rate);
    }

    internal static Session Played()
    {
        var session = new Session { Name = "Friday", Started = Start, TrackBounties = true };
        // The rate must be in Rates before the bounty is added, because Add reads it through
        // GetRate when the entry is built.
        session.Rates["USD"] = new CurrencyRate(1.523456m, Start);
        session.Entries.Add(Add(session, EntryType.BuyIn, "$1,000", "AUD", Start));
        session.Entries.Add(Add(session, EntryType.Bounty, "100", "USD", Start.AddMinutes(30)));
        session.Entries.Add(Add(session, EntryType.CashOut, "1200.50", "AUD", Start.AddMinutes(90)));
        return session;
    }

    [Fact]
    public void SessionWithForeignEntriesSavesAndLoadsBackEqual()
    {
        var session = Played();
        var store = new SessionStore(TempPath("session.json"));
        store.Save(session);
        var loaded = store.Load();

        Assert.Equal(session.Entries, loaded.Entries);
        // Entry 1 is the USD bounty. Profit is cash-outs plus bounties minus buy-ins: 1200.50 +
        // 152.35 − 1000 = 352.85.
        Assert.Equal(152.35m, loaded.Entries[1].Amount);
        Assert.Equal(("USD", 100m, 1.523456m), (loaded.Entries[1].SourceCurrency, loaded.Entries[1].OriginalAmount, loaded.Entries[1].AppliedRate));
        Assert.Equal((1000m, 1200.50m, 152.35m, 352.85m), (loaded.BuyIns, loaded.CashOuts, loaded.Bounties, loaded.Profit));
        Assert.Equal(session.Rates, loaded.Rates);
        Assert.Equal((session.Id, "Friday", Start), (loaded.Id, loaded.Name, loaded.Started));
    }

    [Fact]
    public void MissingSessionFileLoadsAsFreshSession()
    {
        var loaded = new SessionStore(TempPath("session.json")).Load();

        Assert.Empty(loaded.Entries);
        Assert.NotEqual(Guid.Empty, loaded.Id);
        Assert.False(loaded.IsEnded);
    }

    [Fact]
    public void EndedSessionIsArchivedAndNextCarriesSettings()
    {
        var session = Played();
        var archive = new SessionArchive(TempDir());

        // EndAt must succeed first, because the archived copy is expected to report IsEnded with
        // Finished two hours after Start.
        Assert.True(session.EndAt(Start.AddHours(2)));
        archive.Save(session);
        // The next session keeps the rates and the bounty setting, but starts with no entries, a
        // blank name and its own Id.
        var next = session.CreateNext();

        var saved = Assert.Single(archive.LoadAll());
        Assert.Equal((session.Id, true, Start.AddHours(2)), (saved.Id, saved.IsEnded, saved.Finished));
        Assert.Equal(session.Entries, saved.Entries);
        Assert.Equal(session.Rates, next.Rates);
        Assert.True(next.TrackBounties);
        Assert.Empty(next.Entries);
        Assert.Equal("", next.Name);
        Assert.NotEqual(session.Id, next.Id);
        Assert.False(next.IsEnded);
    }

    [Fact]
    public void CsvSummaryHasHeaderRateAndEntryRowsOldestFirst()
    {
        var session = Played();
        // Reversing puts the entries newest first, so the assertions below show that the summary
        // orders its rows by time itself.
        session.Entries.Reverse();

        var lines = SummaryCsv.Create(session).Split(Environment.NewLine);

        Assert.Equal("\"Poker Session Tracker\",\"AUD\"", lines[0]);
        Assert.Equal("\"Session name\",\"Friday\"", lines[1]);
        // The apostrophe comes from the formula guard, since a formatted profit starts with a plus
        // sign.
        Assert.Contains("\"Profit/loss\",\"'+$352.85\"", lines);
        Assert.Contains("\"Saved rate: AUD per 1 USD\",\"1.523456\"", lines);
        var header = Array.IndexOf(lines, "\"Type\",\"Amount (AUD)\",\"Time\",\"Original amount\",\"Applied rate (AUD per unit)\",\"Original currency\"");
        Assert.True(header > 0);
        // Entries typed in AUD leave the original amount and rate cells blank but still name AUD
        // as their currency.
        Assert.Equal("\"Buy-in\",\"$1,000.00\",\"2026-03-01 19:00:00 +11:00\",\"\",\"\",\"AUD\"", lines[header + 1]);
        Assert.Equal("\"Bounty\",\"$152.35\",\"2026-03-01 19:30:00 +11:00\",\"100.00\",\"1.523456\",\"USD\"", lines[header + 2]);
        Assert.StartsWith("\"Cash-out\",\"$1,200.50\"", lines[header + 3]);
    }

    [Fact]
    public void HistoryFilterAndDailyTotals()
    {
        Session On(int day, int hour, string buyIn, string cashOut)
        {
            var session = new Session { Started = new DateTimeOffset(2026, 3, day, hour, 0, 0, TimeSpan.Zero) };
            session.Entries.Add(Add(session, EntryType.BuyIn, buyIn, "AUD", session.Started));
            session.Entries.Add(Add(session, EntryType.CashOut, cashOut, "AUD", session.Started));
            return session;
        }
        // The session profits are 200, −50, 50 and 10. The two sessions on the shared day add to
        // 250, so the running total goes −50, 200, 210.
        var sessions = new[] { On(5, 20, "100", "300"), On(1, 9, "100", "50"), On(5, 10, "100", "150"), On(9, 23, "100", "110") };

        // The filter compares whole days. The 9:00 session is kept although the lower bound is at
        // midday, and the 20:00 session is kept although the upper bound is midnight, so only the
        // last session is left out.
        var filtered = SessionStats.Filter(sessions, new DateTime(2026, 3, 1, 12, 0, 0), new DateTime(2026, 3, 5));
        Assert.Equal(3, filtered.Count);
        Assert.DoesNotContain(sessions[3], filtered);

        var daily = SessionStats.Daily(sessions);
        Assert.Equal(
            [(new DateTime(2026, 3, 1), -50m, -50m, 1), (new DateTime(2026, 3, 5), 250m, 200m, 2), (new DateTime(2026, 3, 9), 10m, 210m, 1)],
            daily.Select(d => (d.Date, d.Profit, d.Cumulative, d.Sessions)));
    }

    [Fact]
    public void WeightedCoinFollowsPercentage()
    {
        // Rolls run from 0 to 99, so percentage 0 must never shove, 100 must always shove, and 30
        // must shove on exactly 30 rolls.
        Assert.All(Enumerable.Range(0, 100), roll =>
        {
            Assert.False(WeightedCoin.IsShove(roll, 0));
            Assert.True(WeightedCoin.IsShove(roll, 100));
        });
        Assert.Equal(30, Enumerable.Range(0, 100).Count(roll => WeightedCoin.IsShove(roll, 30)));
    }
}
