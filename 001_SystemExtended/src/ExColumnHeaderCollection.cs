/*
 * A column collection whose indexers cast each header to ExColumnHeader, so reading a column of
 * any other header type throws InvalidCastException.
 */
using System.Windows.Forms;

namespace System.Extended
{
    public class ExColumnHeaderCollection : ListView.ColumnHeaderCollection
    {
        public ExColumnHeaderCollection(ListView owner) : base(owner) {}

        public new ExColumnHeader this[int index]
        {
            get { return (ExColumnHeader)base[index]; }
        }
        public new ExColumnHeader this[string key]
        {
            get { return (ExColumnHeader)base[key]; }
        }
    }
}
