/*
 * Pins down the money rules that every typed amount and rate passes through: the accepted text
 * forms, the upper bounds, conversion rounding and the signed profit display.
 */
namespace PokerSessionTracker.Tests;

public class MoneyTests
{
    [Fact]
    public void ParseAcceptsDollarGroupsAndTwoDecimals()
    {
        Assert.True(Money.TryParse("$1,234.50", out var amount));
        Assert.Equal(1234.50m, amount);
        // Surrounding spaces are trimmed, and the largest amount accepted equals Money.Maximum.
        Assert.True(Money.TryParse(" 999999999.99 ", out amount));
        Assert.Equal(Money.Maximum, amount);
    }

    [Theory]
    [InlineData("12,34")]
    [InlineData("1234,567.00")]
    [InlineData("-5")]
    [InlineData("1.234")]
    [InlineData("0")]
    [InlineData("1,000,000,000.00")]
    [InlineData("")]
    public void ParseRefuses(string text) => Assert.False(Money.TryParse(text, out _));

    [Fact]
    public void ToAudRoundsHalfAwayFromZeroWithinRateBounds()
    {
        Assert.True(Money.TryToAud(100m, 1.523456m, out var aud));
        Assert.Equal(152.35m, aud);
        // 1.05 × 0.5 = 0.525, and rounding half away from zero gives 0.53 rather than 0.52.
        Assert.True(Money.TryToAud(1.05m, 0.5m, out aud));
        Assert.Equal(0.53m, aud);
        Assert.True(Money.TryToAud(1m, 1000m, out aud));
        Assert.Equal(1000m, aud);

        Assert.False(Money.TryToAud(1m, 1000.000001m, out _));
        Assert.False(Money.TryToAud(1m, 0m, out _));
        Assert.False(Money.TryToAud(1m, null, out _));
        // 0.01 × 0.1 = 0.001 rounds to zero, which is refused, as is a result above Money.Maximum.
        Assert.False(Money.TryToAud(0.01m, 0.1m, out _));
        Assert.False(Money.TryToAud(Money.Maximum, 2m, out _));
    }

    [Theory]
    [InlineData("1.523456", true)]
    [InlineData("1000", true)]
    [InlineData("1.5234567", false)]
    [InlineData("1,5", false)]
    [InlineData("-1", false)]
    [InlineData("0", false)]
    [InlineData("1000.000001", false)]
    public void ParseRateKeepsSixDecimalsAndBounds(string text, bool accepted) =>
        Assert.Equal(accepted, Money.TryParseRate(text, out _));

    [Fact]
    public void ProfitSignsWithUnicodeMinus()
    {
        Assert.Equal("$0.00", Money.Profit(0));
        Assert.Equal("+$1,234.50", Money.Profit(1234.5m));
        // Negative values use the Unicode minus sign, while zero gets no sign at all.
        Assert.Equal("−$12.50", Money.Profit(-12.5m));
    }
}
