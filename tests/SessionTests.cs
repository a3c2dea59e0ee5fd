/*
 * Covers the session model's rules and the edges of its storage. It checks which broken files Load
 * refuses, how older USD-only entries are read, how removing entries moves automatic times and
 * when a session may end. It also covers the hourly rate, rate lookup, copying, archive ordering
 * and read failures, CSV cell escaping and the strict time text form. It borrows Played, Start and
 * the temp helpers from JobTests, so every case starts from the same three-entry session in its
 * own folder.
 */
using System.IO;
using static PokerSessionTracker.Tests.JobTests;

namespace PokerSessionTracker.Tests;

public class SessionStoreTests
{
    /// <summary>
    /// Save writes whatever it is given, so the broken session reaches disk. Only Load checks, and
    /// it must throw for the whole file.
    /// </summary>
    private static void AssertRefused(Action<Session> breakIt)
    {
        var session = Played();
        breakIt(session);
        var store = new SessionStore(TempPath("session.json"));
        store.Save(session);
        Assert.Throws<InvalidDataException>(store.Load);
    }

    [Fact]
    public void LoadRefusesWholeFileThatBreaksACheck()
    {
        // 152.36 no longer matches 100 × 1.523456 rounded. A copied Id, a finish equal to the
        // start, and an ended flag with no finish time are also refused.
        AssertRefused(s => s.Entries[1] = s.Entries[1] with { Amount = 152.36m });
        AssertRefused(s => s.Entries[2] = s.Entries[2] with { Id = s.Entries[0].Id });
        AssertRefused(s => s.Finished = s.Started);
        AssertRefused(s => s.IsEnded = true);
    }

    [Fact]
    public void EntryWithOnlyOlderUsdFieldsLoads()
    {
        var session = Played();
        // 50 × 1.5 = 75, so the converted amount agrees with the older fields and the entry passes
        // Load's checks.
        session.Entries.Add(new Entry(Guid.NewGuid(), EntryType.CashOut, 75m, Start.AddMinutes(60), OriginalUsd: 50m, AppliedAudPerUsd: 1.5m));
        var store = new SessionStore(TempPath("session.json"));
        store.Save(session);

        var entry = store.Load().Entries[^1];

        // The older USD fields come out through the same foreign properties as newer entries, with
        // the currency filled in as USD.
        Assert.Equal(("USD", 50m, 1.5m), (entry.ForeignCurrency, entry.ForeignAmount, entry.ForeignRate));
    }
}

public class SessionTests
{
    private static Session Timed(bool manual)
    {
        var session = Played();
        session.ManualTiming = manual;
        // Finished matches the cash-out time, which is the last entry in Played.
        session.Finished = Start.AddMinutes(90);
        return session;
    }

    [Fact]
    public void RemoveEntryUnderAutomaticTimingMovesStartAndClearsFinish()
    {
        var session = Timed(manual: false);
        // Under automatic timing, Started follows the earliest remaining entry, here the bounty at
        // 30 minutes, while Finished stays on the last entry.
        session.RemoveEntry(session.Entries[0].Id);
        Assert.Equal(Start.AddMinutes(30), session.Started);
        Assert.Equal(Start.AddMinutes(90), session.Finished);

        // Removing the cash-out leaves only the bounty, and Finished is cleared.
        session.RemoveEntry(session.Entries[^1].Id);
        Assert.Null(session.Finished);
    }

    [Fact]
    public void RemoveEntryUnderManualTimingKeepsBothTimes()
    {
        var session = Timed(manual: true);
        session.RemoveEntry(session.Entries[0].Id);
        session.RemoveEntry(session.Entries[^1].Id);
        Assert.Equal((Start, Start.AddMinutes(90)), (session.Started, session.Finished));
    }

    [Fact]
    public void EndAtRefusesEmptyEarlyAndEndedSessions()
    {
        Assert.False(new Session { Started = Start }.EndAt(Start.AddHours(1)));
        var session = Played();
        // Ending at the start time is refused, because the finish must come after the start.
        Assert.False(session.EndAt(Start));
        Assert.True(session.EndAt(Start.AddHours(1)));
        // A successful end switches the session to manual timing. A second end is then refused and
        // does not move Finished.
        Assert.True(session.ManualTiming);
        Assert.False(session.EndAt(Start.AddHours(2)));
        Assert.Equal(Start.AddHours(1), session.Finished);
    }

    [Fact]
    public void HourlyNeedsOneSecond()
    {
        var session = new Session { Started = Start };
        session.Entries.Add(new Entry(Guid.NewGuid(), EntryType.CashOut, 150m, Start));
        Assert.Null(session.HourlyAt(Start.AddMilliseconds(999)));
        // With only a 150 cash-out, profit is 150 over 1.5 hours, which gives 100 per hour. Under
        // one second, no rate is given.
        Assert.Equal(100m, session.HourlyAt(Start.AddMinutes(90)));
        // HourlyText reads In progress until Finished is set, then shows the signed profit format
        // per hour.
        Assert.Equal("In progress", session.HourlyText);
        session.Finished = Start.AddMinutes(90);
        Assert.Equal("+$100.00/hr", session.HourlyText);
    }

    [Fact]
    public void GetRatePrefersRatesOverUsdFallback()
    {
        var session = new Session { Started = Start, AudPerUsd = 1.4m };
        // AUD always resolves to rate 1 and USD falls back to AudPerUsd, both stamped with
        // Started. An entry in Rates overrides the fallback.
        Assert.Equal(new CurrencyRate(1m, Start), session.GetRate("AUD"));
        Assert.Equal(new CurrencyRate(1.4m, Start), session.GetRate("USD"));
        Assert.Null(session.GetRate("EUR"));
        session.Rates["USD"] = new CurrencyRate(1.5m, Start.AddDays(1));
        Assert.Equal(1.5m, session.GetRate("USD")!.AudPerUnit);
    }

    [Fact]
    public void CopyLeavesOriginalEntriesAndRatesAlone()
    {
        var session = Played();
        // The copy must own its entry list and its rate table, so changes to the copy leave the
        // original untouched.
        var copy = session.Copy();
        copy.RemoveEntry(copy.Entries[0].Id);
        copy.Rates["EUR"] = new CurrencyRate(1.7m, Start);

        Assert.Equal(3, session.Entries.Count);
        Assert.False(session.Rates.ContainsKey("EUR"));
    }
}

public class SessionArchiveTests
{
    [Fact]
    public void LoadAllReturnsNewestFirst()
    {
        var archive = new SessionArchive(TempDir());
        var older = Played();
        var newer = Played();
        newer.Id = Guid.NewGuid();
        newer.Started = Start.AddDays(1);
        archive.Save(older);
        // The sessions are saved older first, yet LoadAll orders them by Started with the newest
        // first.
        archive.Save(newer);

        Assert.Equal([newer.Id, older.Id], archive.LoadAll().Select(s => s.Id));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void UnreadableFileFailsNamingItAndStays(string content)
    {
        var file = TempPath("broken.json");
        var archive = new SessionArchive(Path.GetDirectoryName(file)!);
        archive.Save(Played());
        // The broken file sits beside a valid archived session, so the error must come from it and
        // name it.
        File.WriteAllText(file, content);

        var error = Assert.Throws<IOException>(archive.LoadAll);

        Assert.Contains("broken.json", error.Message);
        // The unreadable file is left as it was, not deleted or rewritten.
        Assert.Equal(content, File.ReadAllText(file));
    }

    [Fact]
    public void MissingFolderGivesEmptyList() => Assert.Empty(new SessionArchive(TempDir()).LoadAll());
}

public class SummaryCsvAndTimeTests
{
    [Fact]
    public void CsvCellsCannotStartFormulasAndDoubleQuotes()
    {
        string NameRow(string name) => SummaryCsv.Create(new Session { Name = name }).Split(Environment.NewLine)[1];

        // Text starting with =, +, - or @, even after leading spaces, gets an apostrophe so
        // spreadsheets read it as text. Double quotes are doubled inside the quoted cell.
        Assert.Equal("\"Session name\",\"'=SUM(A1)\"", NameRow("=SUM(A1)"));
        Assert.Equal("\"Session name\",\"' +1\"", NameRow(" +1"));
        Assert.Equal("\"Session name\",\"'-1\"", NameRow("-1"));
        Assert.Equal("\"Session name\",\"'@a\"", NameRow("@a"));
        Assert.Equal("\"Session name\",\"say \"\"hi\"\"\"", NameRow("say \"hi\""));
    }

    [Fact]
    public void SessionTimeTakesOnlyExactForm()
    {
        // After trimming, only the exact year-month-day, space, hours:minutes:seconds form is
        // accepted. Missing seconds, a T separator or a slash form are refused.
        Assert.True(SessionTime.TryParse(" 2026-03-01 19:30:05 ", out var time));
        Assert.Equal(new DateTime(2026, 3, 1, 19, 30, 5), time.DateTime);
        Assert.False(SessionTime.TryParse("2026-03-01 19:30", out _));
        Assert.False(SessionTime.TryParse("2026-03-01T19:30:05", out _));
        Assert.False(SessionTime.TryParse("01/03/2026 19:30:05", out _));
    }
}
