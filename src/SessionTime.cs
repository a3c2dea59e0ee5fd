/*
 * Reads "yyyy-MM-dd HH:mm:ss" as local time, rejects clock times skipped by daylight saving, and
 * attaches that moment's local offset.
 */
using System.Globalization;

namespace PokerSessionTracker;

public static class SessionTime
{
    public static bool TryParse(string text, out DateTimeOffset value)
    {
        value = default;
        if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local) ||
            TimeZoneInfo.Local.IsInvalidTime(local)) return false;
        value = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        return true;
    }
}
