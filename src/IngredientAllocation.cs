using System;

namespace PelteNo;

internal static class IngredientAllocation
{
    /// <summary>
    /// Splits exactly <paramref name="required"/> across the sources in order;
    /// returns null when they cannot cover it, without changing any input count.
    /// </summary>
    internal static int[]? Allocate(int required, int[]? available)
    {
        if (required <= 0 || available == null)
        {
            return null;
        }

        var allocation = new int[available.Length];
        var remaining = required;
        // Sources are filled greedily in order, and a negative count counts as zero. For example,
        // required 5 with available [3, 4] gives [3, 2]. Sources after the total is covered stay
        // at 0.
        for (var i = 0; i < available.Length && remaining > 0; remaining -= allocation[i++])
        {
            allocation[i] = Math.Min(remaining, Math.Max(0, available[i]));
        }
        return remaining == 0 ? allocation : null;
    }
}
