/*
 * Stand-in for the DevExpress WPF 13.2 grid (DevExpress.Xpf.Grid), which no registry here serves:
 * the members the program calls, plainly, on standard WPF. The grid shows a header line and a line
 * per row with a cell per column (a CellTemplate gets an EditGridCellData, a bool a check box), and
 * below each expanded row its detail grids. It sorts by the columns' SortOrder and keeps the rows
 * in which some column holds the search text. Row handles are indexes into the items. No theming,
 * no virtualisation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Data;
using DevExpress.Xpf.Editors;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode { None, AddNew }

    public enum TableViewHitTest { None, RowIndicator, RowCell }

    public class GridColumn
    {
        private ColumnSortOrder sortOrder;

        internal GridControl Owner { get; set; }
        public string FieldName { get; set; }
        public object Header { get; set; }
        public double Width { get; set; } = double.NaN;
        public bool AllowEditing { get; set; } = true;
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate CellTemplate { get; set; }

        public ColumnSortOrder SortOrder
        {
            get { return sortOrder; }
            set
            {
                sortOrder = value;
                Owner?.OnSortChanged(this);
            }
        }
    }

    public class GridColumnCollection : ObservableCollection<GridColumn>
    {
        private readonly GridControl owner;

        internal GridColumnCollection(GridControl owner)
        {
            this.owner = owner;
        }

        public GridColumn this[string fieldName]
        {
            get { return this.First(c => c.FieldName == fieldName); }
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
        }
    }

    public class RowData
    {
        public object Row { get; internal set; }
        public DataViewBase View { get; internal set; }
    }

    public class EditGridCellData
    {
        public RowData RowData { get; internal set; }
        public object Value { get; internal set; }

        public DataViewBase View
        {
            get { return RowData.View; }
        }
    }

    public class CellValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Only the column is carried here, while the DevExpress arguments also give the row handle
        /// and the value.
        /// </summary>
        public GridColumn Column { get; internal set; }
    }

    public class TableViewHitInfo
    {
        public TableViewHitTest HitTest { get; internal set; }
        public int RowHandle { get; internal set; }

        public bool InRowCell
        {
            get { return HitTest == TableViewHitTest.RowCell; }
        }
    }

    public class DataViewBase
    {
        public GridControl DataControl { get; internal set; }

        /// <summary>
        /// The view of the master grid or of a detail grid in which a row was clicked last.
        /// </summary>
        public DataViewBase FocusedView { get; internal set; }
        public RowData FocusedRowData { get; internal set; }

        public object DataContext
        {
            get { return DataControl.DataContext; }
        }

        /// <summary>
        /// The cells' bindings hand every edit to the row at once, so nothing waits here.
        /// </summary>
        public void CommitEditing()
        {
        }
    }

    public class TableView : DataViewBase
    {
        private SearchControl searchControl;

        /// <summary>
        /// ShowGroupPanel and AutoWidth are stored but never read in this stub: no group panel is
        /// drawn, and columns without a Width always share the line by star sizing, whatever
        /// AutoWidth says.
        /// </summary>
        public bool ShowGroupPanel { get; set; }
        public bool AutoWidth { get; set; }

        /// <summary>
        /// Raised only by clicks on check-box cells, after the binding has already written the new
        /// value to the row, whereas DevExpress raises CellValueChanging while an editor's value
        /// changes, before it is posted.
        /// </summary>
        public event EventHandler<CellValueChangedEventArgs> CellValueChanging;

        public SearchControl SearchControl
        {
            get { return searchControl; }
            set
            {
                searchControl = value;
                searchControl.TextChanged += (s, e) => DataControl.OnSearchChanged();
            }
        }

        /// <summary>
        /// Finds the row indicator or cell that holds the element, in this grid or a detail grid.
        /// </summary>
        public TableViewHitInfo CalcHitInfo(DependencyObject element)
        {
            for (var d = element; d != null; d = VisualTreeHelper.GetParent(d))
            {
                var tag = (d as FrameworkElement)?.Tag;
                var rowData = tag as RowData ?? (tag as EditGridCellData)?.RowData;
                if (rowData != null)
                    return new TableViewHitInfo
                    {
                        HitTest = tag is RowData ? TableViewHitTest.RowIndicator : TableViewHitTest.RowCell,
                        RowHandle = rowData.View.DataControl.FindRowByValue(string.Empty, rowData.Row)
                    };
            }
            // No hit gives -1 here, as does FindRowByValue when nothing matches, whereas
            // DevExpress reports a missing row with GridControl.InvalidRowHandle.
            return new TableViewHitInfo { HitTest = TableViewHitTest.None, RowHandle = -1 };
        }

        internal void RaiseCellValueChanging(GridColumn column)
        {
            CellValueChanging?.Invoke(this, new CellValueChangedEventArgs { Column = column });
        }

        /// <summary>
        /// A view for a detail grid made from this one, with the same handlers.
        /// </summary>
        internal TableView Clone()
        {
            var view = new TableView();
            view.CellValueChanging = CellValueChanging;
            return view;
        }
    }

    public abstract class DetailDescriptorBase
    {
        internal abstract FrameworkElement CreateDetail(object row, GridControl master);
    }

    /// <summary>
    /// Shows, for each master row, a copy of its grid bound to the row.
    /// </summary>
    [ContentProperty("DataControl")]
    public class DataControlDetailDescriptor : DetailDescriptorBase
    {
        public BindingBase ItemsSourceBinding { get; set; }
        public GridControl DataControl { get; set; }

        internal override FrameworkElement CreateDetail(object row, GridControl master)
        {
            return DataControl.CloneFor(row, master, ItemsSourceBinding);
        }
    }

    /// <summary>
    /// Shows its details in tabs, each headed by the first header of its grid's columns.
    /// </summary>
    [ContentProperty("DetailDescriptors")]
    public class TabViewDetailDescriptor : DetailDescriptorBase
    {
        public Collection<DataControlDetailDescriptor> DetailDescriptors { get; } = new Collection<DataControlDetailDescriptor>();

        internal override FrameworkElement CreateDetail(object row, GridControl master)
        {
            var tabs = new TabControl();
            foreach (var descriptor in DetailDescriptors)
                tabs.Items.Add(new TabItem
                {
                    Header = descriptor.DataControl.Columns.Select(c => c.Header).FirstOrDefault(h => h != null),
                    Content = descriptor.CreateDetail(row, master)
                });
            return tabs;
        }
    }

    public class GridControl : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(GridControl),
            new PropertyMetadata(null, (d, e) => ((GridControl)d).OnItemsSourceChanged(e)));

        private readonly StackPanel panel = new StackPanel();
        private readonly List<GridColumn> sortColumns = new List<GridColumn>();
        private readonly HashSet<object> expanded = new HashSet<object>();
        private readonly Dictionary<object, StackPanel> blocks = new Dictionary<object, StackPanel>();
        private readonly Dictionary<object, FrameworkElement> details = new Dictionary<object, FrameworkElement>();
        private List<object> items = new List<object>();
        private List<object> visible = new List<object>();
        private DataViewBase view;
        private GridControl master;

        public GridControl() : this(null, null)
        {
        }

        /// <summary>
        /// A detail grid shares the columns of the grid it copies and scrolls with its master.
        /// </summary>
        private GridControl(GridControl master, GridColumnCollection columns)
        {
            this.master = master;
            Columns = columns ?? new GridColumnCollection(this);
            Content = master == null ? new ScrollViewer { Content = panel } : (object)panel;
        }

        public event RoutedEventHandler FilterChanged;
        public event RoutedEventHandler StartSorting;

        public GridColumnCollection Columns { get; }
        public AutoGenerateColumnsMode AutoGenerateColumns { get; set; }
        public DetailDescriptorBase DetailDescriptor { get; set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataViewBase View
        {
            get { return view; }
            set
            {
                view = value;
                view.DataControl = this;
            }
        }

        public int VisibleRowCount
        {
            get { return visible.Count; }
        }

        public object GetRow(int rowHandle)
        {
            return rowHandle >= 0 && rowHandle < items.Count ? items[rowHandle] : null;
        }

        public int GetRowVisibleIndexByHandle(int rowHandle)
        {
            return visible.IndexOf(GetRow(rowHandle));
        }

        public int GetRowHandleByVisibleIndex(int visibleIndex)
        {
            return items.IndexOf(visible[visibleIndex]);
        }

        /// <summary>
        /// The handle of the first row whose field holds the value; an empty field name stands for
        /// the row itself.
        /// </summary>
        public int FindRowByValue(string fieldName, object value)
        {
            return items.FindIndex(r => Equals(FieldValue(r, fieldName), value));
        }

        /// <summary>
        /// The detail grid of an expanded row, of the selected tab where the details have tabs.
        /// </summary>
        public object GetVisibleDetail(int rowHandle)
        {
            FrameworkElement detail;
            var row = GetRow(rowHandle);
            if (row == null || !details.TryGetValue(row, out detail))
                return null;
            var tabs = detail as TabControl;
            return tabs == null ? detail : ((TabItem)(tabs.SelectedItem ?? tabs.Items[0])).Content;
        }

        /// <summary>
        /// The descriptor argument is ignored: the grid's own DetailDescriptor is always used, so
        /// with tabbed details every tab is built, unlike DevExpress, which expands the detail it
        /// is given.
        /// </summary>
        public void ExpandMasterRow(int rowHandle, DetailDescriptorBase descriptor)
        {
            StackPanel block;
            var row = GetRow(rowHandle);
            if (DetailDescriptor != null && row != null && expanded.Add(row) && blocks.TryGetValue(row, out block))
                AddDetail(row, block);
        }

        private static object FieldValue(object row, string path)
        {
            foreach (var name in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                row = row?.GetType().GetProperty(name)?.GetValue(row);
            return row;
        }

        internal GridControl CloneFor(object row, GridControl master, BindingBase itemsSource)
        {
            var clone = new GridControl(master, Columns) { AutoGenerateColumns = AutoGenerateColumns, DataContext = row };
            clone.View = ((TableView)View).Clone();
            clone.SetBinding(ItemsSourceProperty, itemsSource);
            return clone;
        }

        internal void OnSortChanged(GridColumn column)
        {
            sortColumns.Remove(column);
            if (column.SortOrder != ColumnSortOrder.None)
                sortColumns.Add(column);
            StartSorting?.Invoke(this, new RoutedEventArgs());
            Refresh();
        }

        internal void OnSearchChanged()
        {
            Refresh();
            FilterChanged?.Invoke(this, new RoutedEventArgs());
        }

        private void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            var oldItems = e.OldValue as INotifyCollectionChanged;
            if (oldItems != null)
                oldItems.CollectionChanged -= Items_CollectionChanged;
            var newItems = e.NewValue as INotifyCollectionChanged;
            if (newItems != null)
                newItems.CollectionChanged += Items_CollectionChanged;

            var first = ItemsSource?.Cast<object>().FirstOrDefault();
            if (AutoGenerateColumns == AutoGenerateColumnsMode.AddNew && Columns.Count == 0 && first != null)
                foreach (var property in first.GetType().GetProperties())
                    Columns.Add(new GridColumn { FieldName = property.Name });
            Refresh();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            items = ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList();
            var root = this;
            while (root.master != null)
                root = root.master;
            var text = (root.View as TableView)?.SearchControl?.SearchText;

            var rows = items.Where(r => string.IsNullOrEmpty(text) || master != null ||
                Columns.Any(c => Convert.ToString(FieldValue(r, c.FieldName)).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0));
            IOrderedEnumerable<object> sorted = null;
            foreach (var column in sortColumns)
            {
                Func<object, object> key = r => FieldValue(r, column.FieldName);
                var descending = column.SortOrder == ColumnSortOrder.Descending;
                if (sorted == null)
                    sorted = descending ? rows.OrderByDescending(key) : rows.OrderBy(key);
                else
                    sorted = descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key);
            }
            visible = (sorted ?? rows).ToList();

            panel.Children.Clear();
            blocks.Clear();
            details.Clear();
            panel.Children.Add(Line(null, c => new ContentPresenter { Content = c.Header ?? c.FieldName, ContentTemplate = c.HeaderTemplate, Margin = new Thickness(2) }));
            foreach (var row in visible)
            {
                var rowData = new RowData { Row = row, View = View };
                var line = Line(rowData, c => Cell(rowData, c));
                line.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    root.View.FocusedView = View;
                    View.FocusedRowData = rowData;
                };
                var block = new StackPanel();
                block.Children.Add(line);
                blocks[row] = block;
                panel.Children.Add(block);
                if (expanded.Contains(row))
                    AddDetail(row, block);
            }
        }

        private void AddDetail(object row, StackPanel block)
        {
            var detail = DetailDescriptor.CreateDetail(row, this);
            detail.Margin = new Thickness(16, 0, 0, 4);
            details[row] = detail;
            block.Children.Add(detail);
        }

        /// <summary>
        /// A row indicator, tagged with the row data, and a cell per column.
        /// </summary>
        private System.Windows.Controls.Grid Line(RowData rowData, Func<GridColumn, FrameworkElement> cell)
        {
            var line = new System.Windows.Controls.Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            line.Children.Add(new Border { Background = Brushes.Gainsboro, Margin = new Thickness(0, 0, 0, 1), DataContext = rowData, Tag = rowData });
            foreach (var column in Columns)
            {
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = double.IsNaN(column.Width) ? new GridLength(1, GridUnitType.Star) : new GridLength(column.Width) });
                var element = cell(column);
                System.Windows.Controls.Grid.SetColumn(element, line.ColumnDefinitions.Count - 1);
                line.Children.Add(element);
            }
            return line;
        }

        private FrameworkElement Cell(RowData rowData, GridColumn column)
        {
            var data = new EditGridCellData { RowData = rowData, Value = FieldValue(rowData.Row, column.FieldName) };
            if (column.CellTemplate != null)
                return new ContentPresenter { Content = data, ContentTemplate = column.CellTemplate, Tag = data };
            // Cells that are neither templated nor bool are read-only text blocks in this stub, so
            // AllowEditing only affects check boxes, while DevExpress gives each cell an editor.
            if (!(data.Value is bool))
                return new TextBlock { Text = Convert.ToString(data.Value), Margin = new Thickness(2), Tag = data };

            var check = new CheckBox { IsEnabled = column.AllowEditing, Margin = new Thickness(2), Tag = data };
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(column.FieldName) { Source = rowData.Row });
            check.Click += (s, e) => ((TableView)View).RaiseCellValueChanging(column);
            return check;
        }
    }
}
