/*
 * Renders rows of padded, optionally coloured cells. Draw measures each column as the longest of
 * its header and cells, then draws a boxed grid when that fits the terminal width, or a plain
 * space-separated layout when it does not. Colour tags wrap the text, but widths use the raw cell
 * length, so colour never shifts alignment.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LinuxTerminal
{
    internal static class Table
    {
        internal sealed class Row
        {
            internal string[] Cells;
            internal string[] Colors;
        }

        /// <summary>
        /// Every row needs as many cells as there are headers. A boxed column costs its width plus
        /// three ('| ' and a trailing space), and the closing bar adds one, so widths 2, 6 and 33
        /// give 1 + 5 + 9 + 36 = 51 columns.
        /// </summary>
        internal static void Draw(StringBuilder text, string[] headers, List<Row> rows, int columns)
        {
            var widths = new int[headers.Length];
            var full = 1;
            for (var column = 0; column < widths.Length; column++)
            {
                widths[column] = headers[column].Length;
                foreach (var row in rows)
                    widths[column] = Math.Max(widths[column], row.Cells[column].Length);
                full += widths[column] + 3;
            }
            var boxed = full <= columns;

            var div = boxed ? "+" : "";
            foreach (var width in widths)
                div += boxed ? new string('-', width + 2) + "+" : new string('-', width) + "  ";
            div = div.TrimEnd() + "\n";

            if (boxed) text.Append(div);
            DrawRow(text, headers, new string[headers.Length], widths, boxed);
            text.Append(div);
            foreach (var row in rows)
                DrawRow(text, row.Cells, row.Colors, widths, boxed);
            if (boxed) text.Append(div);
        }

        private static void DrawRow(StringBuilder text, string[] cells, string[] colors, int[] widths, bool boxed)
        {
            for (var column = 0; column < cells.Length; column++)
            {
                text.Append(boxed ? "| " : "");
                text.Append(Theme.Paint(cells[column], colors[column]));
                text.Append(' ', widths[column] - cells[column].Length + (boxed ? 1 : 2));
            }
            text.Append(boxed ? "|\n" : "\n");
        }

        /// <summary>
        /// Longer text is cut to length − 1 characters plus a dot, so the result is exactly length
        /// characters; length must be at least 1.
        /// </summary>
        internal static string Clip(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length - 1) + ".";
        }
    }
}
