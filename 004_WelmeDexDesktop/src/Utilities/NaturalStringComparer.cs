/*
 * Compares strings so that runs of digits are ordered by numeric value while the text between them
 * goes through the supplied StringComparer, so "Item 2" sorts before "Item 10". Compare walks both
 * strings in step, taking one digit run or one non-digit run from each at a time, and returns at
 * the first pair of runs that differs.
 */
using System;
using System.Collections.Generic;

namespace WelmeDex.Desktop.Utilities
{
    public sealed class NaturalStringComparer : IComparer<string>
    {
        private readonly StringComparer _textComparer;

        public NaturalStringComparer(StringComparer textComparer)
        {
            _textComparer = textComparer;
        }

        public static NaturalStringComparer CurrentCultureIgnoreCase { get; } =
            new(StringComparer.CurrentCultureIgnoreCase);

        public int Compare(string? x, string? y)
        {
            // Null and empty compare equal, and both sort before any non-empty string.
            x ??= string.Empty;
            y ??= string.Empty;

            var xIndex = 0;
            var yIndex = 0;

            while (xIndex < x.Length && yIndex < y.Length)
            {
                var xIsDigit = char.IsDigit(x[xIndex]);
                var yIsDigit = char.IsDigit(y[yIndex]);

                if (xIsDigit && yIsDigit)
                {
                    var xStart = xIndex;
                    var yStart = yIndex;

                    while (xIndex < x.Length && char.IsDigit(x[xIndex]))
                    {
                        xIndex++;
                    }

                    while (yIndex < y.Length && char.IsDigit(y[yIndex]))
                    {
                        yIndex++;
                    }

                    // Trimming leading zeros lets values compare by magnitude without parsing, so
                    // digit runs of any length cannot overflow; an all-zero run becomes "0".
                    var xNumber = x.AsSpan(xStart, xIndex - xStart).TrimStart('0');
                    var yNumber = y.AsSpan(yStart, yIndex - yStart).TrimStart('0');

                    if (xNumber.Length == 0)
                    {
                        xNumber = "0".AsSpan();
                    }

                    if (yNumber.Length == 0)
                    {
                        yNumber = "0".AsSpan();
                    }

                    // With no leading zeros, a longer digit run is a larger number: "100" against
                    // "99" returns positive.
                    if (xNumber.Length != yNumber.Length)
                    {
                        return xNumber.Length.CompareTo(yNumber.Length);
                    }

                    // For runs of equal length, character order gives numeric order for the digits
                    // 0 to 9.
                    var numberCompare = xNumber.SequenceCompareTo(yNumber);
                    if (numberCompare != 0)
                    {
                        return numberCompare;
                    }

                    // Equal values with different zero padding are tie-broken by raw length: "a01"
                    // sorts after "a1".
                    if (xIndex - xStart != yIndex - yStart)
                    {
                        return (xIndex - xStart).CompareTo(yIndex - yStart);
                    }

                    continue;
                }

                if (xIsDigit != yIsDigit)
                {
                    // A digit run sorts after a text run at the same position: "1" comes after
                    // "a".
                    return xIsDigit ? 1 : -1;
                }

                var xSegmentStart = xIndex;
                var ySegmentStart = yIndex;

                while (xIndex < x.Length && !char.IsDigit(x[xIndex]))
                {
                    xIndex++;
                }

                while (yIndex < y.Length && !char.IsDigit(y[yIndex]))
                {
                    yIndex++;
                }

                var xSegment = x[xSegmentStart..xIndex];
                var ySegment = y[ySegmentStart..yIndex];
                // With CurrentCultureIgnoreCase, "abc" and "ABC" compare equal here and the loop
                // moves on to the next runs.
                var segmentCompare = _textComparer.Compare(xSegment, ySegment);

                if (segmentCompare != 0)
                {
                    return segmentCompare;
                }
            }

            // If every paired run was equal, the string with runs left over sorts after.
            if (xIndex < x.Length)
            {
                return 1;
            }

            if (yIndex < y.Length)
            {
                return -1;
            }

            return 0;
        }
    }
}
