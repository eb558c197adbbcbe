/*
 * A column header that also stores a SortType, which ExListView hands to its sorter when the
 * column is clicked.
 */
using System.Windows.Forms;

namespace System.Extended
{
    public class ExColumnHeader : ColumnHeader
    {
        private SortTypes _sortType;
        public SortTypes SortType {
            get { return _sortType; }
            set { _sortType = value; }
        }

        public enum SortTypes {
            Alphabetically = 0,
            Numerically = 1
        }
    }
}
