/*
 * Replaces every occurrence of oldValue using the given comparison, rebuilding the string at each
 * match and resuming the search just after the inserted text.
 */
using System;

namespace Updater;

public static class Extensions
{
    public static string Replace(this string originalString, string oldValue, string? newValue, StringComparison comparisonType)
    {
        var startIndex = 0;
        while (true)
        {
            startIndex = originalString.IndexOf(oldValue, startIndex, comparisonType);
            if (startIndex == -1)
                break; // Unable to find any matches.

            originalString = originalString.Substring(0, startIndex) + newValue +
                             originalString.Substring(startIndex + oldValue.Length);

            // Skipping past newValue stops a replacement that contains oldValue from being matched
            // again.
            startIndex += newValue?.Length ?? 0;
        }

        return originalString;
    }
}
