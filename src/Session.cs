/*
 * Holds one poker session: its entries, timing flags, currency rates and display settings. Totals,
 * profit, hourly rate and display strings are recomputed from Entries on every read. Ending,
 * removing entries and copying are the operations that change the timing fields. Rates are looked
 * up in the dictionary first, with a single stored USD rate as a fallback.
 */
using System.Globalization;

namespace PokerSessionTracker;

public sealed class Session
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? Finished { get; set; }
    public bool IsEnded { get; set; }
    public bool ManualTiming { get; set; }
    public bool FadeWidget { get; set; }
    public bool FadeMainWindow { get; set; }
    public List<Entry> Entries { get; set; } = [];

    /// <summary>
    /// Measures up to Finished if set, otherwise up to now, and a negative span clamps to zero.
    /// </summary>
    public TimeSpan DurationAt(DateTimeOffset now) => (Finished ?? now) <= Started ? TimeSpan.Zero : (Finished ?? now) - Started;
    /// <summary>
    /// Profit divided by fractional hours taken from ticks: +150 over 90 minutes is 1.5 h, giving
    /// 100 per hour. Under one second it returns null.
    /// </summary>
    public decimal? HourlyAt(DateTimeOffset now) => DurationAt(now).TotalSeconds >= 1 ? Profit / ((decimal)DurationAt(now).Ticks / TimeSpan.TicksPerHour) : null;
    /// <summary>
    /// Shows "In progress" until finished and "—" when the hourly rate is null.
    /// </summary>
    public string HourlyText => Finished is { } finished ? HourlyAt(finished) is { } hourly ? Money.Profit(hourly) + "/hr" : "—" : "In progress";
    public decimal? AudPerUsd { get; set; }
    public DateTimeOffset? RateSetAt { get; set; }
    public Dictionary<string, CurrencyRate> Rates { get; set; } = [];
    /// <summary>
    /// AUD always has rate 1 stamped with the start time. Other codes use the dictionary, and USD
    /// falls back to AudPerUsd; anything else gives null.
    /// </summary>
    public CurrencyRate? GetRate(string code) => code == "AUD" ? new CurrencyRate(1m, Started)
        : Rates.TryGetValue(code, out var rate) ? rate
        : code == "USD" && AudPerUsd is { } usd ? new CurrencyRate(usd, RateSetAt ?? Started) : null;
    public string[] CurrencyCodes => Currencies.Common.Concat(Rates.Keys).Distinct().ToArray();
    public string SelectedCurrency { get; set; } = "USD";
    public int ShovePercent { get; set; } = 50;
    public bool TrackBounties { get; set; }
    public decimal BuyIns => Total(EntryType.BuyIn);
    public decimal Bounties => Total(EntryType.Bounty);
    public decimal CashOuts => Total(EntryType.CashOut);
    /// <summary>
    /// For example, 100 in buy-ins, 80 in cash-outs and 30 in bounties gives +10.
    /// </summary>
    public decimal Profit => CashOuts + Bounties - BuyIns;
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Unnamed session" : Name;
    public string DateText => Started.ToString("dd MMM yyyy · HH:mm", CultureInfo.GetCultureInfo("en-AU"));
    public string BuyInsText => Money.Format(BuyIns);
    public string CashOutsText => Money.Format(CashOuts);
    public string BountiesText => Money.Format(Bounties);
    public string ProfitText => Money.Profit(Profit);
    public string ProfitColour => Profit > 0 ? "#53EFAD" : Profit < 0 ? "#FF637C" : "#F1F5FC";

    public bool EndAt(DateTimeOffset time)
    {
        // Refuses when already ended, when there are no entries, or when the time is not after the
        // start. Setting ManualTiming stops RemoveEntry from moving the times afterwards.
        if (IsEnded || Entries.Count == 0 || time <= Started) return false;
        Finished = time;
        IsEnded = true;
        ManualTiming = true;
        return true;
    }

    /// <summary>
    /// Carries settings and rates forward, but the new session gets a fresh id, start time and
    /// empty entries. The dictionary is new, so adding or removing keys does not affect the
    /// previous session.
    /// </summary>
    public Session CreateNext() => new()
    {
        FadeWidget = FadeWidget,
        FadeMainWindow = FadeMainWindow,
        TrackBounties = TrackBounties,
        ShovePercent = ShovePercent,
        AudPerUsd = AudPerUsd,
        RateSetAt = RateSetAt,
        Rates = new Dictionary<string, CurrencyRate>(Rates),
        SelectedCurrency = SelectedCurrency
    };

    private decimal Total(EntryType type) => Entries.Where(e => e.Type == type).Sum(e => e.Amount);
    /// <summary>
    /// An unknown id does nothing. With automatic timing and an open session, removing the entry
    /// that set the start moves the start to the earliest remaining entry. Removing the entry at
    /// Finished, or the last entry, clears Finished.
    /// </summary>
    public void RemoveEntry(Guid id)
    {
        var entry = Entries.FirstOrDefault(e => e.Id == id);
        if (entry == null) return;
        Entries.Remove(entry);
        if (!ManualTiming && !IsEnded && entry.Time == Started && Entries.Count > 0)
            Started = Entries.Min(e => e.Time);
        if (!ManualTiming && !IsEnded && (entry.Time == Finished || Entries.Count == 0)) Finished = null;
        // A null Finished compares false here, so this only clears a finish that is no longer
        // after the start.
        if (Finished <= Started) Finished = null;
    }
    /// <summary>
    /// List and dictionary are new, but the Entry objects inside are shared with the original.
    /// </summary>
    public Session Copy() => new()
    {
        Id = Id,
        Name = Name,
        Started = Started,
        Finished = Finished,
        IsEnded = IsEnded,
        ManualTiming = ManualTiming,
        FadeWidget = FadeWidget,
        FadeMainWindow = FadeMainWindow,
        Entries = Entries.ToList(),
        AudPerUsd = AudPerUsd,
        RateSetAt = RateSetAt,
        Rates = new Dictionary<string, CurrencyRate>(Rates),
        SelectedCurrency = SelectedCurrency,
        ShovePercent = ShovePercent,
        TrackBounties = TrackBounties
    };
}
