// Stand-in for the third-party WPF data grid (DevExpress.Xpf.Grid) and the combo box editor
// settings of its columns, with the members the wizard plug-in uses. It shows its rows in a WPF
// DataGrid whose columns it builds from its GridColumns.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Xpf.Editors.Settings;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Xpf.Editors.Settings
{
    /// <summary>
    /// Makes a column's cells pick their value from a list.
    /// </summary>
    public class ComboBoxEditSettings
    {
        public IEnumerable ItemsSource { get; set; }

        /// <summary>
        /// The item property a cell shows; empty for the item itself.
        /// </summary>
        public string DisplayMember { get; set; }

        /// <summary>
        /// The item property a cell stores in its row; empty for the item itself.
        /// </summary>
        public string ValueMember { get; set; }
    }
}

namespace DevExpress.Xpf.Grid
{
    public enum NewItemRowPosition
    {
        None,
        Bottom
    }

    public class RowEventArgs : EventArgs
    {
        public RowEventArgs(object row)
        {
            Row = row;
        }

        public object Row { get; }
    }

    public class CellValueChangedEventArgs : RowEventArgs
    {
        public CellValueChangedEventArgs(object row, GridColumn column, object value) : base(row)
        {
            Column = column;
            Value = value;
        }

        public GridColumn Column { get; }

        public object Value { get; }
    }

    public class RowHandle
    {
        public RowHandle(int value)
        {
            Value = value;
        }

        /// <summary>
        /// The row's index in the items; -1 for no row.
        /// </summary>
        public int Value { get; }
    }

    public class RowData
    {
        public RowData(int index)
        {
            RowHandle = new RowHandle(index);
        }

        public RowHandle RowHandle { get; }
    }

    public abstract class DataViewBase : DependencyObject
    {
        internal GridControl Grid { get; set; }

        /// <summary>
        /// The selected row.
        /// </summary>
        public RowData FocusedRowData => new RowData(Grid?.Table.SelectedIndex ?? -1);
    }

    /// <summary>
    /// Grid behaviour: the new-item row, and the edit events, each raised once the value is in the
    /// row object.
    /// </summary>
    public class TableView : DataViewBase
    {
        private NewItemRowPosition newItemRowPosition;

        public event EventHandler<CellValueChangedEventArgs> CellValueChanging;

        public event EventHandler<CellValueChangedEventArgs> CellValueChanged;

        public event EventHandler<RowEventArgs> RowUpdated;

        /// <summary>
        /// Bottom shows an empty last row that adds an item when edited.
        /// </summary>
        public NewItemRowPosition NewItemRowPosition
        {
            get { return newItemRowPosition; }
            set
            {
                newItemRowPosition = value;
                if (Grid != null)
                    Grid.Table.CanUserAddRows = value == NewItemRowPosition.Bottom;
            }
        }

        /// <summary>
        /// Sizes every column to its content.
        /// </summary>
        public void BestFitColumns()
        {
            foreach (DataGridColumn column in Grid.Table.Columns)
                column.Width = DataGridLength.Auto;
        }

        internal void OnCellValueChanging(CellValueChangedEventArgs e) => CellValueChanging?.Invoke(this, e);

        internal void OnCellValueChanged(CellValueChangedEventArgs e) => CellValueChanged?.Invoke(this, e);

        internal void OnRowUpdated(RowEventArgs e) => RowUpdated?.Invoke(this, e);
    }

    /// <summary>
    /// One column, bound to the row property named FieldName.
    /// </summary>
    public class GridColumn : DependencyObject
    {
        private object header;
        private bool allowEditing = true;
        private bool readOnly;
        private bool visible = true;
        private ComboBoxEditSettings editSettings;

        internal GridControl Owner { get; set; }

        public string FieldName { get; set; }

        public object Header { get => header; set { header = value; Owner?.BuildColumns(); } }

        public bool AllowEditing { get => allowEditing; set { allowEditing = value; Owner?.BuildColumns(); } }

        public bool ReadOnly { get => readOnly; set { readOnly = value; Owner?.BuildColumns(); } }

        public bool Visible { get => visible; set { visible = value; Owner?.BuildColumns(); } }

        public ComboBoxEditSettings EditSettings { get => editSettings; set { editSettings = value; Owner?.BuildColumns(); } }

        internal DataGridColumn Build()
        {
            bool isReadOnly = readOnly || !allowEditing;
            var binding = new Binding(FieldName) { Mode = isReadOnly ? BindingMode.OneWay : BindingMode.TwoWay };
            DataGridColumn column = editSettings != null ? ComboColumn(binding) : (DataGridColumn)new DataGridTextColumn { Binding = binding };
            column.Header = header;
            column.IsReadOnly = isReadOnly;
            column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            return column;
        }

        /// <summary>
        /// A combo box column over the edit settings' items, binding the row to the chosen item's
        /// ValueMember, or to the item itself when none is set.
        /// </summary>
        private DataGridComboBoxColumn ComboColumn(Binding binding)
        {
            var column = new DataGridComboBoxColumn { ItemsSource = editSettings.ItemsSource, DisplayMemberPath = editSettings.DisplayMember ?? "" };
            if (string.IsNullOrEmpty(editSettings.ValueMember))
                column.SelectedItemBinding = binding;
            else
            {
                column.SelectedValuePath = editSettings.ValueMember;
                column.SelectedValueBinding = binding;
            }
            return column;
        }
    }

    public class GridControl : ContentControl
    {
        private TableView view;

        public GridControl()
        {
            Table = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single };
            Content = Table;
            Columns.CollectionChanged += Columns_CollectionChanged;
            Table.BeginningEdit += (s, e) => view?.OnCellValueChanging(CellArgs(e.Row.Item, e.Column));
            Table.CellEditEnding += (s, e) =>
            {
                if (e.EditAction == DataGridEditAction.Commit)
                    Dispatcher.BeginInvoke((Action)(() => view?.OnCellValueChanged(CellArgs(e.Row.Item, e.Column))));
            };
            Table.RowEditEnding += (s, e) =>
            {
                if (e.EditAction == DataGridEditAction.Commit)
                    Dispatcher.BeginInvoke((Action)(() => view?.OnRowUpdated(new RowEventArgs(e.Row.Item))));
            };
        }

        internal DataGrid Table { get; }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        public IEnumerable ItemsSource
        {
            get { return Table.ItemsSource; }
            set { Table.ItemsSource = value; }
        }

        public DataViewBase View
        {
            get { return view; }
            set
            {
                view = (TableView)value;
                view.Grid = this;
                view.NewItemRowPosition = view.NewItemRowPosition;
            }
        }

        /// <summary>
        /// The index in ItemsSource of the row shown at rowHandle, which differs from the handle
        /// once the rows are sorted; -1 for no row.
        /// </summary>
        public int GetListIndexByRowHandle(int rowHandle)
        {
            return rowHandle < 0 || rowHandle >= Table.Items.Count ? -1 : ((IList)ItemsSource).IndexOf(Table.Items[rowHandle]);
        }

        internal void BuildColumns()
        {
            Table.Columns.Clear();
            foreach (GridColumn column in Columns)
                Table.Columns.Add(column.Build());
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (GridColumn column in Columns)
                column.Owner = this;
            BuildColumns();
        }

        /// <summary>
        /// Columns are built in the order of Columns, so a cell's column has the same index in both.
        /// </summary>
        private CellValueChangedEventArgs CellArgs(object row, DataGridColumn cell)
        {
            GridColumn column = Columns[Table.Columns.IndexOf(cell)];
            object value = row?.GetType().GetProperty(column.FieldName)?.GetValue(row);
            return new CellValueChangedEventArgs(row, column, value);
        }
    }
}
