/*
 * Describes one ledger entry as an immutable record whose computed properties supply its display
 * label, AUD text, local time, colour and a conversion note, with the general currency fields
 * taking precedence over the USD-specific ones. It also holds a currency rate record and a list of
 * common codes, checked by a three-capital-letter pattern.
 */
using System;

namespace PokerSessionTracker;

public sealed record Entry(
    Guid Id,
    EntryType Type,
    decimal Amount,
    DateTimeOffset Time,
    decimal? OriginalUsd = null,
    decimal? AppliedAudPerUsd = null,
    string? SourceCurrency = null,
    decimal? OriginalAmount = null,
    decimal? AppliedRate = null)
{
    public string Label => Type switch
    {
        EntryType.BuyIn => "Buy-in",
        EntryType.Bounty => "Bounty",
        _ => "Cash-out"
    };
    public string AmountText => Money.Format(Amount);
    public string TimeText => Time.ToLocalTime().ToString("dd MMM · HH:mm:ss", System.Globalization.CultureInfo.GetCultureInfo("en-AU"));
    /// <summary>
    /// Every type other than BuyIn, including Bounty, uses the green colour.
    /// </summary>
    public string Colour => Type != EntryType.BuyIn ? "#53EFAD" : "#FF7287";
    public decimal? ForeignAmount => OriginalAmount ?? OriginalUsd;
    public decimal? ForeignRate => AppliedRate ?? AppliedAudPerUsd;
    public string ForeignCurrency => SourceCurrency ?? "USD";
    /// <summary>
    /// With OriginalAmount 100, SourceCurrency EUR and AppliedRate 1.65, the note reads 100.00 EUR
    /// × 1.65 = the AUD text; without a foreign amount only the AUD text shows.
    /// </summary>
    public string ConversionNote => ForeignAmount is { } amount
        ? $"{amount:N2} {ForeignCurrency} × {ForeignRate:0.######} = {AmountText} AUD"
        : AmountText + " AUD";
}

public sealed record CurrencyRate(decimal AudPerUnit, DateTimeOffset SetAt);

public static class Currencies
{
    public static readonly string[] Common =
    [
        "AUD", "USD", "EUR", "GBP", "CAD", "NZD", "JPY", "SGD", "HKD",
        "CNY", "CHF", "THB", "PHP", "INR", "KRW", "MYR", "IDR", "VND",
        "BRL", "ZAR"
    ];

    public static bool IsValid(string? code) =>
        code is not null && System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z]{3}$");
}
