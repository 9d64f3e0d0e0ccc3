/*
 * Wraps a DataGrid named table in a UserControl so callers can set columns, data source, selection
 * and sizing without touching the grid. Most members pass straight through to the grid.
 * ItemsSource goes through Clear before rebinding, and its setter and the column-fit methods
 * report exceptions through ErrorHandling instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pages
{
    /// <summary>
    /// Interaction logic for Table.xaml
    /// </summary>
    public partial class Table : UserControl
    {
        double _width;
        double _height;

        public Table()
        {
            this.InitializeComponent();
        }

        // Custom events
        public event SelectedCellsChangedEventHandler SelectedRowIndexChanged
        {
            // Forwards to the grid's SelectedCellsChanged, so handlers run on any cell selection
            // change, not only when the row index changes.
            add { table.SelectedCellsChanged += value; }
            remove { table.SelectedCellsChanged -= value; }
        }

        #region Properties
        public int SelectedRowIndex
        {
            get { return table.SelectedIndex; }
            set { table.SelectedIndex = value; }
        }

        /// <summary>
        /// The column has no binding, so it shows no row data; AddColumnWithBinding binds the given
        /// path string against each row item.
        /// </summary>
        public void AddColumn(string header)
        {
            table.Columns.Add(new DataGridTextColumn()
            {
                Header = header
            });
        }

        /// <summary>
        /// The index is into the grid's Columns; an index outside that range throws from RemoveAt.
        /// </summary>
        public void RemoveColumn(int index)
        {
            table.Columns.RemoveAt(index);
        }

        public void AddColumnWithBinding(string header, string binding)
        {
            table.Columns.Add(new DataGridTextColumn()
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding)
            });
        }

        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)table.ItemsSource;
            }
            set
            {
                try
                {
                    // Clear drops the old source before the new one is bound; any failure is
                    // reported with code 9000 rather than thrown to the caller.
                    Clear();
                    table.ItemsSource = value;
                    table.Items.Refresh();
                }
                catch (Exception e)
                {
                    ErrorHandling.RaiseError(9000, e.Message, null, false);
                }
            }
        }

        public object SelectedItem
        {
            get { return table.SelectedItem; }
        }

        public bool AutoGenerateColumns
        {
            get { return table.AutoGenerateColumns; }
            set { this.table.AutoGenerateColumns = value; }
        }

        public bool CanUserAddRows
        {
            get { return table.CanUserAddRows; }
            set { table.CanUserAddRows = value; }
        }

        public bool CanUserSortColumns
        {
            get { return table.CanUserSortColumns; }
            set { table.CanUserSortColumns = value; }
        }

        public bool IsReadOnly
        {
            get { return table.IsReadOnly; }
            set { table.IsReadOnly = value; }
        }

        /// <summary>
        /// _width only records the last value set here, not the rendered width, and is 0 until set.
        /// </summary>
        public double TableWidth
        {
            get { return _width; }
            set { _width = value; this.Width = value; }
        }

        public double TableHeight
        {
            get { return _height; }
            // Height goes to both the grid and this control, while TableWidth sets only the
            // control.
            set { _height = value; this.table.Height = value; this.Height = value; }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Unbinds and empties the grid, then forces a full garbage collection, so each call blocks
        /// until pending finalizers finish; ItemsSource is nulled first because WPF refuses direct
        /// changes to Items while a source is bound.
        /// </summary>
        public void Clear()
        {
            //https://stackoverflow.com/questions/2571527/clear-itemssource-of-telerik-gridview-in-wpf

            // Explicitly remove the reference
            table.ItemsSource = null;

            // Explicitly clear all the items from the collection
            table.Items.Clear();

            // Force a garbage collection to ensure that memory is released immediately
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Refresh the UI
            table.Items.Refresh();
            return;
        }

        public int ColumnsCount
        {
            get { return this.table.Columns.Count; }
        }

        /// <summary>
        /// Only columns present now are resized; columns added later keep their own width.
        /// </summary>
        public void FitColumnWidthToHeader()
        {
            try
            {
                // Size all the columns to the header
                foreach (DataGridColumn col in table.Columns) col.Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            }
            catch (Exception e)
            {
                ErrorHandling.RaiseError(9000, e.Message, null, false);
            }
        }

        /// <summary>
        /// Auto sizes each column to the wider of its header and its cells.
        /// </summary>
        public void FitColumnWidthToContent()
        {
            try
            {
                // Size all the columns to the content
                foreach (DataGridColumn col in table.Columns) col.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
            }
            catch (Exception e)
            {
                ErrorHandling.RaiseError(9000, e.Message, null, false);
            }
        }
        #endregion
    }
}
