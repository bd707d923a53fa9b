using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DBoxMan.Core;
using DBoxMan.Core.Entities;

namespace DBoxMan.UI.Pages
{
	/// <summary>
	/// Interaction logic for TagsPage.xaml
	/// </summary>
	public partial class TagsPage : BasePage
	{
		ObservableCollection<Tag> gridSource;
		
		public TagsPage()
		{
			InitializeComponent();
			
			this.tableView.SearchControl = this.searchControl;
			mainGrid.Columns["Name"].SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
		}
		
		public void Init(bool full)
		{
			if (!full)
				return;
			
			gridSource = DBoxCore.GetTags(false);
			mainGrid.ItemsSource = gridSource;
		}
		
		public override bool CheckSave()
		{
			tableView.CommitEditing();
			return true;
		}
		
		void newButton_Click(object sender, RoutedEventArgs e)
		{
			AddTagWindow newTagWindow = new AddTagWindow();
			if (newTagWindow.ShowDialog() == true) {
				var result = DBoxCore.AddTag(newTagWindow.Value);
				gridSource.Add(result);
			}
		}
	}
}
