/*
 * A ListView that sorts its items when a column header is clicked, and adds an auto-sizing method
 * with a mode that looks at the column's contents. The constructor creates the typed column
 * collection and installs one ListViewColumnSorter as the item sorter. Each click then updates
 * that shared sorter's column, order and sort type before calling Sort, which compares items
 * through the sorter. Columns returns the typed collection, whose indexers cast each header, so
 * the columns added to the control need to be ExColumnHeader instances.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Extended
{
    [
        ClassInterface(ClassInterfaceType.AutoDispatch),
        ComVisible(true),
        DefaultEvent("SelectedIndexChanged"),
        DefaultProperty("Items"),
        Designer("System.Windows.Forms.Design.ListViewDesigner, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"),
        Docking(DockingBehavior.Ask)
    ]
    public class ExListView : ListView
    {
        /// <summary>
        /// Kept in a field so that click handling changes the same instance the control sorts with.
        /// </summary>
        private ListViewColumnSorter lvwColumnSorter;

        private ExColumnHeaderCollection _columns;
        [
            Category("Behavior"),
            Description("Gets the collection of all column headers that appear in the control."),
            DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
            Localizable(true),
            MergableProperty(false)
        ]
        public new ExColumnHeaderCollection Columns {
            get { return _columns; }
        }

        public ExListView()
        {
            if (_columns == null)
            {
                _columns = new ExColumnHeaderCollection(this);
            }

            lvwColumnSorter = new ListViewColumnSorter();
            this.ListViewItemSorter = lvwColumnSorter;
        }

        /// <summary>
        /// On the first click on column 0, SortColumn already matches because it starts at 0, and
        /// the initial None order flips to Ascending. A click on a different column switches to it
        /// in ascending order.
        /// </summary>
        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            // Determine if clicked column is already the column that is being sorted.
            if (e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                lvwColumnSorter.Order = lvwColumnSorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                // SortType must be copied before Sort runs, because Compare reads it for every
                // pair of items.
                lvwColumnSorter.Order = SortOrder.Ascending;
            }
            
            // Determine how columns should be sorted.
            lvwColumnSorter.SortType = this.Columns[e.Column].SortType;
            
            // Perform the sort with these new sort options.
            this.Sort();

            // Raises ColumnClick only after sorting, so handlers see the items in their new order.
            base.OnColumnClick(e);
        }

        /// <summary>
        /// A columnIndex of -1 sizes every column; any other value sizes that one column and must
        /// be a valid index. Preferred picks ColumnContent when any item's text in the column has
        /// more characters than the header text, and HeaderSize otherwise: header "Id" with values
        /// "7" and "12" sizes to the header, while a value "123" sizes to content.
        /// </summary>
        public void AutoResizeColumnsEx(int columnIndex, ColumnHeaderAutoResizeStyleEx headerAutoResize, bool resizeLastColumnToEnd)
        {
            int lastColumn = this.Columns.Count - 1;
            // No columns means there is nothing to size, and lastColumn would index past the
            // collection below.
            if (lastColumn == -1) {
                return;
            }
            ColumnHeaderAutoResizeStyle tempResizeStyle;
            int charsize, lnPos;
            int count;
            switch (columnIndex)
            {
                // All columns.
                case -1:
                    switch (headerAutoResize)
                    {
                        case ColumnHeaderAutoResizeStyleEx.None:
                            this.AutoResizeColumns(System.Windows.Forms.ColumnHeaderAutoResizeStyle.None);
                            break;
                        case ColumnHeaderAutoResizeStyleEx.Preferred:
                            // With resizeLastColumnToEnd, the loop stops before the last column,
                            // because that column is stretched afterwards.
                            for (lnPos = 0; lnPos < this.Columns.Count; lnPos++)
                            {
                                if (resizeLastColumnToEnd && lnPos == lastColumn) {
                                    break;
                                }
                                charsize = this.Columns[lnPos].Text.Length;
                                tempResizeStyle = ColumnHeaderAutoResizeStyle.HeaderSize;
                                for (count = 0; count < this.Items.Count; count++)
                                {
                                    // Items with fewer subitems than the column index are skipped,
                                    // and the first longer value ends the scan. Length is counted
                                    // in characters, not pixels, so it only approximates the drawn
                                    // width.
                                    if (this.Items[count].SubItems.Count > lnPos && this.Items[count].SubItems[lnPos].Text.Length > charsize)
                                    {
                                        tempResizeStyle = ColumnHeaderAutoResizeStyle.ColumnContent;
                                        break;
                                    }
                                }
                                this.AutoResizeColumn(lnPos, tempResizeStyle);
                            }
                            break;
                        case ColumnHeaderAutoResizeStyleEx.HeaderSize:
                            this.AutoResizeColumns(System.Windows.Forms.ColumnHeaderAutoResizeStyle.HeaderSize);
                            break;
                        case ColumnHeaderAutoResizeStyleEx.ColumnContent:
                            this.AutoResizeColumns(System.Windows.Forms.ColumnHeaderAutoResizeStyle.ColumnContent);
                            break;
                    }
                    if (resizeLastColumnToEnd)
                    {
                        // A width of -2 tells the native list view to size the column to its
                        // header, which for the last column stretches it to the control's right
                        // edge. In the other modes this replaces the width just given to that
                        // column.
                        this.Columns[lastColumn].Width = -2;
                    }
                    break;
                default:
                    // For the last column with resizeLastColumnToEnd, only the stretch is applied
                    // and headerAutoResize is ignored.
                    if (resizeLastColumnToEnd && columnIndex == lastColumn) {
                        this.Columns[lastColumn].Width = -2;
                        break;
                    }
                    switch (headerAutoResize)
                    {
                        case ColumnHeaderAutoResizeStyleEx.None:
                            this.AutoResizeColumn(columnIndex, System.Windows.Forms.ColumnHeaderAutoResizeStyle.None);
                            break;
                        case ColumnHeaderAutoResizeStyleEx.Preferred:
                            charsize = this.Columns[columnIndex].Text.Length;
                            tempResizeStyle = ColumnHeaderAutoResizeStyle.HeaderSize;
                            for (count = 0; count < this.Items.Count; count++)
                            {
                                if (this.Items[count].SubItems.Count > columnIndex && this.Items[count].SubItems[columnIndex].Text.Length > charsize)
                                {
                                    tempResizeStyle = ColumnHeaderAutoResizeStyle.ColumnContent;
                                    break;
                                }
                            }
                            this.AutoResizeColumn(columnIndex, tempResizeStyle);
                            break;
                        case ColumnHeaderAutoResizeStyleEx.HeaderSize:
                            this.AutoResizeColumn(columnIndex, System.Windows.Forms.ColumnHeaderAutoResizeStyle.HeaderSize);
                            break;
                        case ColumnHeaderAutoResizeStyleEx.ColumnContent:
                            this.AutoResizeColumn(columnIndex, System.Windows.Forms.ColumnHeaderAutoResizeStyle.ColumnContent);
                            break;
                    }
                    break;
            }
        }
    }
}
