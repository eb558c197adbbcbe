/*
 * Shared enums and the delegate that turns a file into the cell values of one list row.
 */
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;

namespace System.Extended
{
    public enum ColumnHeaderAutoResizeStyleEx
    {
        None,
        Preferred,
        HeaderSize,
        ColumnContent
    }

    public enum Endian
    {
        Little,
        Big,
        // What BinaryReader and BinaryWriter use.
        SystemDefault = Little
    }

    public enum IOType
    {
        File,
        Directory
    }

    /// <summary>
    /// Element 0 is replaced by the row number when the row is added.
    /// </summary>
    public delegate object[] ParseFileInfoForDataGridView(FileInfo fileInfo);
}
