using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Tordalor.Utils.ConsoleTableBuilder
{
    /// <summary>
    /// Lays rows of cells out as text columns for the console: each column is padded to its widest
    /// cell, a cell of dashes only is drawn across the whole column width.
    /// </summary>
    public class TableBuilder
    {
        private readonly List<string[]> _rows = new List<string[]>();

        public void AddRow(params object[] cells)
        {
            _rows.Add(cells.Select(c => c == null ? string.Empty : c.ToString()).ToArray());
        }

        public string Output()
        {
            var widths = new List<int>();
            foreach (var row in _rows)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    if (i == widths.Count)
                        widths.Add(0);
                    if (row[i].Length > widths[i])
                        widths[i] = row[i].Length;
                }
            }

            var sb = new StringBuilder();
            foreach (var row in _rows)
            {
                var line = new StringBuilder();
                for (int i = 0; i < row.Length; i++)
                {
                    bool dashes = row[i].Length > 0 && row[i].All(c => c == '-');
                    if (i < row.Length - 1)
                        line.Append(row[i].PadRight(widths[i], dashes ? '-' : ' ')).Append("  ");
                    else
                        line.Append(dashes ? row[i].PadRight(widths[i], '-') : row[i]);
                }
                sb.AppendLine(line.ToString());
            }
            return sb.ToString();
        }
    }
}
