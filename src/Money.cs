/*
 * Parses, converts and formats AUD amounts, saves and loads a session as validated JSON, and
 * exports a session summary as CSV. Money sets the shared amount and rate limits, and both the
 * load checks and the CSV text rely on them. SessionStore rejects a file outright rather than
 * repairing it, and writes through a temporary file. SummaryCsv builds its rows from a Session's
 * derived totals and Money's formatting.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PokerSessionTracker;

public static class Money
{
    /// <summary>
    /// Upper bound that amount parsing, currency conversion and load validation all share.
    /// </summary>
    public const decimal Maximum = 999_999_999.99m;

    /// <summary>
    /// Converts a foreign amount to AUD by multiplying by the rate (AUD per unit) and rounding to
    /// cents, with midpoints away from zero: 12.50 at 1.537 gives 19.2125, which rounds to 19.21.
    /// It fails on a non-positive or oversized amount, or on a rate that is missing, zero or above
    /// 1000.
    /// </summary>
    public static bool TryToAud(decimal amount, decimal? rate, out decimal aud)
    {
        aud = 0;
        if (amount <= 0 || amount > Maximum || rate is null or <= 0 or > 1000) return false;
        aud = Math.Round(amount * rate.Value, 2, MidpointRounding.AwayFromZero);
        // Rounding can still push the result out of range. For example, 0.001 at rate 1 becomes
        // 0.00 and is rejected. On this failure aud keeps the rounded value rather than 0.
        return aud > 0 && aud <= Maximum;
    }

    public static bool TryParseRate(string text, out decimal rate)
    {
        rate = 0;
        // Only plain digits with up to six decimals pass, so signs, grouping and exponents are
        // refused before parsing. "1.5" passes, "1.1234567" is refused, and "0" matches the
        // pattern but fails the positive check.
        return Regex.IsMatch(text.Trim(), @"^[0-9]+(?:\.[0-9]{1,6})?$")
           && decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out rate)
           && rate > 0 && rate <= 1000;
    }
    public static string Format(decimal amount) => "$" + amount.ToString("N2", CultureInfo.GetCultureInfo("en-AU"));
    /// <summary>
    /// Negative values get a Unicode minus before the dollar sign: -12.3 gives "−$12.30" and 5
    /// gives "+$5.00".
    /// </summary>
    public static string Profit(decimal amount) => amount == 0 ? "$0.00" : (amount > 0 ? "+" : "−") + Format(Math.Abs(amount));

    public static bool TryParse(string text, out decimal amount)
    {
        amount = 0;
        var cleaned = text.Trim();
        // Accepts an optional "$", then either bare digits or correctly grouped thousands, then
        // one or two decimals. "1,234.5" passes, but "1,23" and "12.345" are refused.
        if (!Regex.IsMatch(cleaned, @"^\$?(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)(?:\.[0-9]{1,2})?$")) return false;
        return decimal.TryParse(cleaned.Replace("$", ""), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
            CultureInfo.GetCultureInfo("en-AU"), out amount) && amount > 0 && amount <= Maximum;
    }
}

public sealed class SessionStore
{
    /// <summary>
    /// Shared by reading and writing so both use the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;
    public SessionStore(string path) => _path = path;

    public Session Load()
    {
        // A missing file yields a fresh session with a new id and the current time as its start.
        if (!File.Exists(_path)) return new Session();
        var session = JsonSerializer.Deserialize<Session>(File.ReadAllText(_path), Options)
            ?? throw new InvalidDataException("The session file is empty.");
        // Any failed check throws. The checks require foreign amount and rate to be both set or
        // both absent, a foreign amount to reconvert exactly to the stored AUD amount, and entry
        // ids to be unique.
        if (session.Id == Guid.Empty || session.Name == null || session.Entries == null || session.Started == default ||
            (session.Finished is { } finish && finish <= session.Started) || (session.IsEnded && session.Finished is null) ||
            (session.AudPerUsd is { } rate && (rate <= 0 || rate > 1000)) || session.Rates == null ||
            !Currencies.IsValid(session.SelectedCurrency) || session.ShovePercent is < 0 or > 100 ||
            session.Rates.Any(pair => !Currencies.IsValid(pair.Key) || pair.Value is null || pair.Value.AudPerUnit is <= 0 or > 1000) ||
            session.Entries.Any(e => !(e is not null && Enum.IsDefined(e.Type) && e.Amount > 0 && e.Amount <= Money.Maximum && Currencies.IsValid(e.ForeignCurrency) &&
                ((e.ForeignAmount is null) == (e.ForeignRate is null)) &&
                (e.ForeignAmount is not { } original || (Money.TryToAud(original, e.ForeignRate, out var converted) && converted == e.Amount)))) ||
            session.Entries.Select(e => e.Id).Distinct().Count() != session.Entries.Count)
            throw new InvalidDataException("The session file contains invalid data.");
        return session;
    }
    /// <summary>
    /// Writes the whole session to a ".tmp" file first, then moves it over the target. The existing
    /// file is replaced only after the new contents are complete.
    /// </summary>
    public void Save(Session session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, session, Options);
            // Passing true also flushes operating-system buffers to disk before the move.
            stream.Flush(true);
        }
        File.Move(temp, _path, true);
    }
}

public static class SummaryCsv
{
    /// <summary>
    /// A value starting with "=", "+", "-" or "@" after trimming gets a leading apostrophe, so
    /// spreadsheets read it as text. For example, a profit of "+$5.00" is written as "'+$5.00".
    /// Every cell is then quoted, with inner quotes doubled.
    /// </summary>
    private static string Cell(string value)
    {
        if (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+') || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@'))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Writes label/value rows first, then saved rates, then a blank line and one row per entry
    /// sorted by time.
    /// </summary>
    public static string Create(Session session)
    {
        var csv = new System.Text.StringBuilder();
        void Row(params string[] cells) => csv.AppendLine(string.Join(",", cells.Select(Cell)));
        Row("Poker Session Tracker", "AUD");
        Row("Session name", session.Name);
        Row("Session date", session.Started.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        Row("Session finished", session.Finished?.ToString("yyyy-MM-dd HH:mm:ss zzz") ?? "In progress");
        Row("Hourly profit/loss", session.HourlyText);
        Row("Buy-ins", Money.Format(session.BuyIns));
        Row("Cash-outs (excluding bounties)", Money.Format(session.CashOuts));
        Row("Bounties", Money.Format(session.Bounties));
        Row("Profit/loss", Money.Profit(session.Profit));
        foreach (var code in session.CurrencyCodes.Where(code => code != "AUD"))
            if (session.GetRate(code) is { } rate)
            {
                Row("Saved rate: AUD per 1 " + code, rate.AudPerUnit.ToString("0.######", CultureInfo.InvariantCulture));
                Row("Rate entered at", rate.SetAt.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            }
        csv.AppendLine();
        Row("Type", "Amount (AUD)", "Time", "Original amount", "Applied rate (AUD per unit)", "Original currency");
        foreach (var entry in session.Entries.OrderBy(e => e.Time))
            Row(entry.Label, Money.Format(entry.Amount), entry.Time.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                entry.ForeignAmount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                entry.ForeignRate?.ToString("0.######", CultureInfo.InvariantCulture) ?? "",
                entry.ForeignAmount is { } ? entry.ForeignCurrency : "AUD");
        return csv.ToString();
    }
}
