/*
 * Checks ExListView's column sorting and column resizing by calling the protected OnColumnClick
 * handler directly and reading the rows in display order.
 */
using System;
using System.Extended;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class ListViewTests
    {
        private static ExListView List(params string[][] rows)
        {
            ExListView list = new ExListView();
            // Column 0 compares as numbers; column 1 keeps the default, which the tests show to be
            // text compared without regard to case.
            list.Columns.Add(new ExColumnHeader { Text = "Number", SortType = ExColumnHeader.SortTypes.Numerically });
            list.Columns.Add(new ExColumnHeader { Text = "Name" });
            foreach (string[] row in rows)
                list.Items.Add(new ListViewItem(row));
            // Mono's ListView sorts only once its handle exists.
            list.CreateControl();
            return list;
        }

        private static string[] ClickColumn(ExListView list, int column)
        {
            Reflect.Call(list, "OnColumnClick", new ColumnClickEventArgs(column));
            return list.Items.Cast<ListViewItem>().Select(item => item.SubItems[column].Text).ToArray();
        }

        [Fact]
        public void ClickingAColumnSortsItAscendingThenDescending()
        {
            // The values ±2000000000 lie farther apart than the int range holds, and the test
            // expects their true numeric order. The final click shows that returning to a column
            // starts ascending again.
            ExListView list = List(new[] { "10", "b" }, new[] { "2000000000", "c" }, new[] { "-2000000000", "a" }, new[] { "9", "D" });
            Assert.Equal(new[] { "-2000000000", "9", "10", "2000000000" }, ClickColumn(list, 0));
            Assert.Equal(new[] { "2000000000", "10", "9", "-2000000000" }, ClickColumn(list, 0));
            Assert.Equal(new[] { "a", "b", "c", "D" }, ClickColumn(list, 1));
            Assert.Equal(new[] { "D", "c", "b", "a" }, ClickColumn(list, 1));
            Assert.Equal(new[] { "-2000000000", "9", "10", "2000000000" }, ClickColumn(list, 0));
        }

        [Fact]
        public void TextThatDoesNotParseSortsBeforeNumbers()
        {
            ExListView list = List(new[] { "7", "x" }, new[] { "n/a", "y" }, new[] { "-1", "z" });
            // Text that does not parse counts as less than any number, so it leads when ascending
            // and trails when descending.
            Assert.Equal(new[] { "n/a", "-1", "7" }, ClickColumn(list, 0));
            Assert.Equal(new[] { "7", "-1", "n/a" }, ClickColumn(list, 0));
        }

        [Fact]
        public void ManyRowsWithTextOrNoCellInTheColumnSortFirst()
        {
            // Odd rows get only an "n/a" cell, so in column 1 half the rows have no cell at all.
            // Both kinds are expected to sort first, with the names after them in ordinal
            // case-insensitive order, where "name10" precedes "name2".
            string[][] rows = Enumerable.Range(1, 40).Select(i => i % 2 == 0 ? new[] { i.ToString(), "name" + i } : new[] { "n/a" }).ToArray();
            ExListView list = List(rows);
            string[] numbers = rows.Where(row => row.Length == 2).Select(row => row[0]).ToArray();
            string[] blanks = Enumerable.Repeat("n/a", 20).ToArray();
            Assert.Equal(blanks.Concat(numbers), ClickColumn(list, 0));

            Reflect.Call(list, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal(blanks.Concat(numbers.OrderBy(number => "name" + number, StringComparer.OrdinalIgnoreCase)), list.Items.Cast<ListViewItem>().Select(item => item.Text));
        }

        [Fact]
        public void NumbersSortedAlphabeticallyCompareAsText()
        {
            ExListView list = List(new[] { "10", "9" }, new[] { "9", "10" });
            // Sorted as text, "10" precedes "9".
            Assert.Equal(new[] { "10", "9" }, ClickColumn(list, 1));
        }

        [Fact]
        public void AutoResizeStretchesTheLastColumnToTheEdge()
        {
            ExListView list = List(new[] { "1", "one" });
            list.Columns[0].Width = 40;
            list.Columns[1].Width = 40;
            // -1 means every column; None leaves the widths alone, and only the last argument
            // stretches the final column.
            list.AutoResizeColumnsEx(-1, ColumnHeaderAutoResizeStyleEx.None, true);
            Assert.Equal(40, list.Columns[0].Width);
            Assert.NotEqual(40, list.Columns[1].Width);

            list.Columns[1].Width = 40;
            // Resizing only column 1 to its content, with stretching, still changes its width.
            list.AutoResizeColumnsEx(1, ColumnHeaderAutoResizeStyleEx.ColumnContent, true);
            Assert.NotEqual(40, list.Columns[1].Width);
        }

        [Fact]
        public void AutoResizeOfAListWithNoColumnsDoesNothing()
        {
            ExListView list = new ExListView();
            // Neither the all-columns call nor the single-index call may fail when there are no
            // columns.
            list.AutoResizeColumnsEx(-1, ColumnHeaderAutoResizeStyleEx.Preferred, true);
            list.AutoResizeColumnsEx(0, ColumnHeaderAutoResizeStyleEx.ColumnContent, false);
            Assert.Empty(list.Columns);
        }
    }
}
