/*
 * Turns a paper width into fixed-width text lines for printed bills and kitchen tickets. A caller
 * maps millimetres to a character count with GetPaperWidthChars, picks column widths with
 * GetTableLayout, then builds separators and rows from that one TableLayout so the lines agree.
 * There are two styles: plain rows padded with spaces, and grid rows boxed with '+', '-' and '|'.
 * Every cell goes through FixedLeft or FixedRight, which trim, pad and cut text to an exact width.
 * The Unit and Price columns drop out wherever their width is zero.
 */
using System;
using System.Collections.Generic;
using WelmeDex.Core.Formatting;

namespace WelmeDex.Infrastructure.Printing
{
    public static class BillTableHelper
    {
        public const string CurrencySuffix = "đ";

        /// <summary>
        /// Maps millimetres to characters per line by thresholds: 58 mm gives 32, and 80 mm is past
        /// 70, so it gives 46.
        /// </summary>
        public static int GetPaperWidthChars(int paperWidthMm)
        {
            return paperWidthMm switch
            {
                <= 40 => 24,
                <= 58 => 32,
                <= 70 => 40,
                _ => 46
            };
        }

        public static TableLayout GetTableLayout(int widthChars) => GetTableLayout(widthChars, false);

        /// <summary>
        /// The layout for a width must agree with the separator and row builders. For 32 chars,
        /// 1+13+1+2+1+13+1 = 32. The showUnit flag only changes the layout from 33 chars up; up to
        /// 32 it is ignored.
        /// </summary>
        public static TableLayout GetTableLayout(int widthChars, bool showUnit)
        {
            // Each layout's widths plus one char per column plus one more give the line width. For
            // example, 40 chars without unit is 15+3+8+9 plus 5 = 40. Widths past 46 give 48 or 50
            // chars.
            return widthChars switch
            {
                <= 24 => showUnit
                    ? new TableLayout(Name: 11, Qty: 2, Unit: 0, Price: 0, Total: 7)
                    : new TableLayout(Name: 11, Qty: 2, Unit: 0, Price: 0, Total: 7),
                <= 32 => new TableLayout(Name: 13, Qty: 2, Unit: 0, Price: 0, Total: 13),
                <= 40 => showUnit
                    ? new TableLayout(Name: 10, Qty: 4, Unit: 5, Price: 7, Total: 8)
                    : new TableLayout(Name: 15, Qty: 3, Unit: 0, Price: 8, Total: 9),
                <= 46 => showUnit
                    ? new TableLayout(Name: 14, Qty: 4, Unit: 5, Price: 8, Total: 9)
                    : new TableLayout(Name: 18, Qty: 3, Unit: 0, Price: 9, Total: 11),
                _   => showUnit
                    ? new TableLayout(Name: 16, Qty: 4, Unit: 5, Price: 9, Total: 10)
                    : new TableLayout(Name: 20, Qty: 3, Unit: 0, Price: 9, Total: 11)
            };
        }

        public static string BuildTableSeparator(TableLayout t) => BuildTableSeparator(t, false);

        public static string BuildTableSeparator(TableLayout t, bool showUnit)
        {
            // Counts a leading space and one char after each column, so the result matches the
            // grid separator's length. For 40 chars without unit: 1+15+1+3+1+9+9+1 = 40.
            int totalLength = 1 + t.Name + 1 + t.Qty + 1 + 
                              (showUnit && t.Unit > 0 ? t.Unit + 1 : 0) +
                              (t.Price > 0 ? t.Price + 1 : 0) +
                              t.Total + 1;
            return new string('-', totalLength);
        }

        public static string BuildTableGridSeparator(TableLayout t) => BuildTableGridSeparator(t, false);

        public static string BuildTableGridSeparator(TableLayout t, bool showUnit)
        {
            // Unit is drawn only when showUnit is set and Unit > 0. Price is drawn only when its
            // width is non-zero.
            var separator = "+" + new string('-', t.Name) + "+" + new string('-', t.Qty);
            if (showUnit && t.Unit > 0)
                separator += "+" + new string('-', t.Unit);
            if (t.Price > 0)
                separator += "+" + new string('-', t.Price);
            return separator + "+" + new string('-', t.Total) + "+";
        }

        public static int[] GetColumnPositions(TableLayout t) => GetColumnPositions(t, false);

        /// <summary>
        /// Returns the index of each '+' in the matching grid separator, both ends included; for
        /// the 32-char layout that is 0, 14, 17, 31. Pass the same showUnit value as the separator,
        /// or the positions shift.
        /// </summary>
        public static int[] GetColumnPositions(TableLayout t, bool showUnit)
        {
            var positions = new List<int>();
            int pos = 0;
            positions.Add(pos);
            pos += 1 + t.Name;
            positions.Add(pos);
            pos += 1 + t.Qty;
            positions.Add(pos);
            if (showUnit && t.Unit > 0)
            {
                pos += 1 + t.Unit;
                positions.Add(pos);
            }
            if (t.Price > 0)
            {
                pos += 1 + t.Price;
                positions.Add(pos);
            }
            pos += 1 + t.Total;
            positions.Add(pos);
            return positions.ToArray();
        }

        public static string BuildTableDataRow(TableLayout t, string name, string qty, string price, string total)
        {
            // Name is left-aligned and may end in '.' when cut, while the numbers are
            // right-aligned. A null price is treated as empty.
            var s = " " + FixedLeft(name, t.Name) + 
                    " " + FixedRight(qty, t.Qty) + " ";
            if (t.Price > 0)
                s += FixedRight(price ?? string.Empty, t.Price) + " ";
            s += FixedRight(total, t.Total);
            return s;
        }

        public static string BuildTableDataRow(TableLayout t, string name, string qty, string unit, string price, string total)
        {
            var s = " " + FixedLeft(name, t.Name) + 
                    " " + FixedRight(qty, t.Qty) + " ";
            // Unit is added whenever the layout has a Unit width, not from a showUnit flag, so
            // pass a layout built with the same showUnit as the separator.
            if (t.Unit > 0)
                s += FixedLeft(unit, t.Unit) + " ";
            if (t.Price > 0)
                s += FixedRight(price ?? string.Empty, t.Price) + " ";
            s += FixedRight(total, t.Total);
            return s;
        }

        public static string BuildTableGridDataRow(TableLayout t, string name, string qty, string price, string total)
        {
            // Each cell comes out exactly its column width, so every '|' lands on a '+' of the
            // grid separator.
            var row = "|" + FitCellLeft(name, t.Name) +
                      "|" + FitCellRight(qty, t.Qty);
            if (t.Price > 0)
                row += "|" + FitCellRight(price ?? string.Empty, t.Price);
            return row + "|" + FitCellRight(total, t.Total) + "|";
        }

        public static string BuildTableGridDataRow(TableLayout t, string name, string qty, string unit, string price, string total)
        {
            var row = "|" + FitCellLeft(name, t.Name) +
                      "|" + FitCellRight(qty, t.Qty);
            if (t.Unit > 0)
                row += "|" + FitCellLeft(unit, t.Unit);
            if (t.Price > 0)
                row += "|" + FitCellRight(price ?? string.Empty, t.Price);
            return row + "|" + FitCellRight(total, t.Total) + "|";
        }

        public static string BuildTableNoteRow(string note, int totalPaperWidth)
        {
            // Text fills totalPaperWidth minus 2 after one leading space. The grid version frames
            // it with '|' on both sides, giving exactly totalPaperWidth.
            return " " + FixedLeft(note, totalPaperWidth - 2);
        }

        public static string BuildTableGridNoteRow(string note, int totalPaperWidth)
        {
            return "|" + FixedLeft(note, totalPaperWidth - 2) + "|";
        }

        public static string BuildKitchenTicketDataRow(TableLayout t, string name, string qty, string note)
        {
            // The note takes the space of the price and total columns plus the boundary between
            // them, and is at least 6 chars. For 40 chars without unit that is 8+1+9 = 18.
            int noteWidth = Math.Max(6, t.Price > 0 ? t.Price + 1 + t.Total : t.Total);
            return " " + FixedLeft(name, t.Name) +
                   " " + FixedRight(qty, t.Qty) +
                   " " + FixedLeft(note, noteWidth);
        }

        public static string BuildKitchenTicketGridSeparator(TableLayout t)
        {
            int noteWidth = GetKitchenTicketGridNoteWidth(t);
            return "+" + new string('-', t.Name) +
                   "+" + new string('-', t.Qty) +
                   "+" + new string('-', noteWidth) + "+";
        }

        public static string BuildKitchenTicketGridDataRow(TableLayout t, string name, string qty, string note)
        {
            int noteWidth = GetKitchenTicketGridNoteWidth(t);
            return "|" + FitCellLeft(name, t.Name) +
                   "|" + FitCellRight(qty, t.Qty) +
                   "|" + FitCellLeft(note, noteWidth) + "|";
        }

        public static string FixedLeft(string text, int width)
        {
            // Null or blank text gives all spaces. Over-long text is cut to width-1 and marked
            // with '.', so "Chocolate cake" at width 8 becomes "Chocola.". At width 1 or less it
            // is cut without a mark.
            var s = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (s.Length > width)
                return width <= 1 ? s[..width] : s[..(width - 1)] + ".";
            return s.PadRight(width);
        }

        public static string FixedRight(string text, int width)
        {
            // Over-long text keeps its first width chars with no marker, so an amount loses its
            // right-hand digits: "1,250,000" at width 7 becomes "1,250,0".
            var s = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            return s.Length <= width ? s.PadLeft(width) : s[..width];
        }

        private static string FitCellLeft(string text, int width)
        {
            // Cells wider than 3 get a space on each side and width-2 for the text. A narrow cell,
            // such as a 2-char Qty, uses its whole width.
            return width <= 3 ? FixedLeft(text, width) : " " + FixedLeft(text, width - 2) + " ";
        }

        private static string FitCellRight(string text, int width)
        {
            // Keep only necessary padding inside the cell
            return width <= 3 ? FixedRight(text, width) : " " + FixedRight(text, width - 2) + " ";
        }

        private static int GetKitchenTicketGridNoteWidth(TableLayout t)
        {
            // Taking away the name, qty and the four '+' leaves Price+1+Total, or just Total
            // without price. That is the same note width as BuildKitchenTicketDataRow, so the grid
            // line keeps the plain separator's length.
            int separatorLength = 1 + t.Name + 1 + t.Qty + 1 +
                                  (t.Price > 0 ? t.Price + 1 : 0) +
                                  t.Total + 1;
            return Math.Max(6, separatorLength - t.Name - t.Qty - 4);
        }

        public static string FormatPrice(decimal value) => MoneyFormatter.FormatNumber(value);
        public static string FormatMoney(decimal value) => MoneyFormatter.FormatCurrency(value);

        /// <summary>
        /// Column widths are in chars. A Unit or Price of 0 leaves that column out of every
        /// separator and row.
        /// </summary>
        public record TableLayout(int Name, int Qty, int Unit, int Price, int Total);
    }
}
