/*
 * Returns shove when a 0–99 roll is below percent; out-of-range inputs throw.
 */
using System;

namespace PokerSessionTracker;

public static class WeightedCoin
{
    public static bool IsShove(int roll, int percent) =>
        roll is >= 0 and < 100 && percent is >= 0 and <= 100
            ? roll < percent
            : throw new ArgumentOutOfRangeException();
}
