using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DBoxMan.Core;
using DBoxMan.Core.Entities;
using DBoxMan.UI;

namespace DBoxMan.UI.Pages
{
    public partial class DataBoxesPage : BasePage
    {
        public DataBoxesPage()
        {
            InitializeComponent();
            tableView.SearchControl = searchControl;
            mainGrid.Columns["DBox.Name"].SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
            mainGrid.Columns["FullName"].SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
            
        }

        public void Init(bool full)
        {
            if (!full) return;
            gridSource = DBoxCore.GetDBoxUsers();
            mainGrid.ItemsSource = gridSource;
            
           
        }


        

        public override bool CheckSave()
        {
            tableView.CommitEditing();
            return true;
        }

        private ObservableCollection<DBoxUser> gridSource;

        private void newButton_Click(object sender, RoutedEventArgs e)
        {
            AddUserWindow addUserWindow = new AddUserWindow();
            if (addUserWindow.ShowDialog() == true)
            {
                MainWindow.Instance.IsBusy = true;
                try
                {
                    DBoxUser user=DBoxCore.AddUser(addUserWindow.Login, addUserWindow.Password);
                    gridSource.Add(user);
                }
                finally {
                    MainWindow.Instance.IsBusy = false;
                }
            }
        }
    }

  
}
