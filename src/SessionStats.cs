/*
 * Limits sessions to a start-date range and groups them into per-day profit with a running total.
 */
namespace PokerSessionTracker;

public sealed record DailyResult(DateTime Date, decimal Profit, decimal Cumulative, int Sessions);

public static class SessionStats
{
    public static List<Session> Filter(IEnumerable<Session> sessions, DateTime? from, DateTime? to)
        => sessions.Where(s => (!from.HasValue || s.Started.Date >= from.Value.Date) && (!to.HasValue || s.Started.Date <= to.Value.Date)).ToList();

    public static List<DailyResult> Daily(IEnumerable<Session> sessions)
    {
        decimal cumulative = 0;
        // The running total works because days are ordered before the select runs once through
        // ToList.
        return sessions.GroupBy(s => s.Started.Date).OrderBy(g => g.Key).Select(group =>
        {
            var profit = group.Sum(s => s.Profit);
            cumulative += profit;
            return new DailyResult(group.Key, profit, cumulative, group.Count());
        }).ToList();
    }
}
