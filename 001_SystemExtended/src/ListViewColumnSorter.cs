/*
 * Compares two ListViewItems by the text of one subitem column, either case-insensitively or as
 * integers, and negates the result for descending order. ExListView sets SortColumn, Order and
 * SortType on its single instance before each sort.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace System.Extended
{
    public class ListViewColumnSorter : IComparer
    {
        private int _columnToSort;
        private SortOrder _orderOfSort;
        private ExColumnHeader.SortTypes _sortType;
        private CaseInsensitiveComparer objectComparer;
        private NumericComparer numericComparer;

        public int SortColumn
        {
            get { return _columnToSort; }
            set { _columnToSort = value; }
        }
        public SortOrder Order {
            get { return _orderOfSort; }
            set { _orderOfSort = value; }
        }
        public ExColumnHeader.SortTypes SortType {
            get { return _sortType; }
            set { _sortType = value; }
        }

        public ListViewColumnSorter()
        {
            _columnToSort = 0;
            // Order starts as None, and for None Compare returns 0 for every pair, so no
            // reordering happens until Order is set.
            _orderOfSort = SortOrder.None;
            // The default constructor compares using the current thread's culture.
            objectComparer = new CaseInsensitiveComparer();
            numericComparer = new NumericComparer();
        }

        public int Compare(object x, object y)
        {
            // Both arguments must be ListViewItems: as gives null for anything else, and the
            // SubItems access below then throws NullReferenceException.
            ListViewItem listviewX = x as ListViewItem;
            ListViewItem listviewY = y as ListViewItem;
            // An item too short to have the sort column is always placed before one that has it,
            // whatever the order; two such items are equal.
            if (listviewX.SubItems.Count <= _columnToSort) {
                return listviewY.SubItems.Count <= _columnToSort ? 0 : -1;
            }
            if (listviewY.SubItems.Count <= _columnToSort) {
                return 1;
            }

            int compareResult;

            switch (_sortType) {
                case ExColumnHeader.SortTypes.Alphabetically:
                    // Compare the two items
                    compareResult = objectComparer.Compare(listviewX.SubItems[_columnToSort].Text, listviewY.SubItems[_columnToSort].Text);
                    break;
                case ExColumnHeader.SortTypes.Numerically:
                    // Here "10" sorts after "9", whereas the alphabetical branch puts it before.
                    compareResult = numericComparer.Compare(listviewX.SubItems[_columnToSort].Text, listviewY.SubItems[_columnToSort].Text);
                    break;
                default:
                    compareResult = 0;
                    break;
            }

            switch (_orderOfSort)
            {
                case SortOrder.Ascending:
                    return compareResult;
                case SortOrder.Descending:
                    return (-compareResult);
            }

            return 0;
        }
    }
}
