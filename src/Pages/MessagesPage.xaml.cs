using DBoxMan.Core;
using DBoxMan.Core.Entities;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Message = DBoxMan.Core.Entities.Message;


namespace DBoxMan.UI.Pages
{
	/// <summary>
	/// Interaction logic for MessagesPage.xaml
	/// </summary>
	public partial class MessagesPage : BasePage, IProgressUI
	{
		private ObservableCollection<Message> gridSource;
		
		private DateTime intervalFromDate;
		private DateTime intervalTillDate;
		private DateTime actualFromDate;
		private DateTime actualTillDate;

		private object actualGroupItem;
		private bool isLastlyDownloaded;
		private bool isRecipient;

		private SelectionHelper selectionHelper;

		private bool refreshing;
		private ProgressWindow progressWindow;
		private Exception processException;

		private bool inSorting;

		public string IntervalText
		{
			get
			{
				return $"V intevalu {intervalFromDate.ToString("d")} - {intervalTillDate.ToString("d")}";
			}
		}

		public object MarkedState
		{
			get
			{
				if (gridSource == null)
					return null;

				var any = gridSource.Any(m => m.Marked || m.Files.Any(f => f.Marked));
				var none = gridSource.Any(m => !m.Marked || m.Files.Any(f => !f.Marked));
				if (any && none)
					return null;
				else if (any)
					return true;
				return false;
			}
			set
			{
				bool marked = Convert.ToBoolean(value);

				var selected = selectionHelper.GetSelection();

				MainWindow.Instance.IsBusy = true;
				try
				{
					if (selected.Count > 0)
					{
						foreach (var item in selected)
							item.Marked = marked;
					}
					else
					{
						foreach (var m in gridSource)
						{
							m.Marked = marked;
							foreach (var f in m.Files)
								f.Marked = marked;
						}
					}
				}
				finally
				{
					MainWindow.Instance.IsBusy = false;
				}

				RaisePropertyChanged("MarkedState");
			}
		}

		public MessagesPage()
		{
			InitializeComponent();
			DataContext = this;
			selectionHelper = new SelectionHelper(mainGrid, tableView);
			tableView.SearchControl = searchControl;
			mainGrid.Columns["AcceptanceDate"].SortOrder = DevExpress.Data.ColumnSortOrder.Descending;
			intervalTillDate = DateTime.Today;
			intervalFromDate = DateTime.Today.AddMonths(-6);
		}

		public void Init(bool full)
		{
			MainWindow.Instance.IsBusy = true;

			refreshing = true;
			try
			{
				if (full)
				{
					RefreshTreeList();

					lastItem.IsSelected = true;
					allItem.IsSelected = true;

					isLastlyDownloaded = true;
					actualGroupItem = null;

					LoadGrid();
				}
				else
				{
					RefreshTreeList();

					SetSelectedTreeItem();
				}
			}
			finally
			{
				refreshing = false;
				MainWindow.Instance.IsBusy = false;
			}
		}

		private void SetSelectedTreeItem()
		{
			if (actualGroupItem is Tag)
			{
				foreach (var item in tagsItem.Items)
				{
					var treeItem = item as TreeViewItem;
					if (((Tag)treeItem.Tag).ID == ((Tag)actualGroupItem).ID)
					{
						treeItem.IsSelected = true;
						return;
					}
				}

				allItem.IsSelected = true;
				actualGroupItem = null;
				LoadGrid();
			}
			else if (actualGroupItem is DataBox)
			{
				ItemCollection items;
				if (isRecipient)
					items = recipientItem.Items;
				else
					items = senderItem.Items;

				foreach (var item in items)
				{
					var treeItem = item as TreeViewItem;
					if (((DataBox)treeItem.Tag).ID == ((DataBox)actualGroupItem).ID)
					{
						treeItem.IsSelected = true;
						return;
					}
				}

				allItem.IsSelected = true;
				actualGroupItem = null;
				LoadGrid();
			}
		}

		private void RefreshTreeList()
		{
			tagsItem.Items.Clear();
			var tags = DBoxCore.GetTags(true);
			foreach (Tag tg in tags)
			{
				var item = new TreeViewItem() { Header = tg.Name, Tag = tg };
				item.Selected += Item_Selected;
				tagsItem.Items.Add(item);
			}
			tagsItem.IsExpanded = true;

			recipientItem.Items.Clear();
			var recipientBoxes = DBoxCore.GetDBoxes(DataBox.Flag.Recipient);
			foreach (DataBox db in recipientBoxes)
			{
				var item = new TreeViewItem() { Header = db.Name, Tag = db };
				item.Selected += recipientItem_Selected;
				recipientItem.Items.Add(item);
			}
			recipientItem.IsExpanded = true;

			senderItem.Items.Clear();
			var senderBoxes = DBoxCore.GetDBoxes(DataBox.Flag.Sender);
			foreach (DataBox db in senderBoxes)
			{
				var item = new TreeViewItem() { Header = db.Name, Tag = db };
				item.Selected += Item_Selected;
				senderItem.Items.Add(item);
			}
			senderItem.IsExpanded = true;
		}

		private void LoadGrid()
		{
			MainWindow.Instance.IsBusy = true;
			try
			{
				if (actualGroupItem is DataBox)
				{
					if (isRecipient)
					{
						if (isLastlyDownloaded)
							gridSource = DBoxCore.GetMessagesLastlyDownloadedByRecipient(actualGroupItem as DataBox);
						else
							gridSource = DBoxCore.GetMessagesInIntervalByRecipient(actualGroupItem as DataBox, actualFromDate, actualTillDate);
					}
					else
					{
						if (isLastlyDownloaded)
							gridSource = DBoxCore.GetMessagesLastlyDownloadedBySender(actualGroupItem as DataBox);
						else
							gridSource = DBoxCore.GetMessagesInIntervalBySender(actualGroupItem as DataBox, actualFromDate, actualTillDate);
					}
				}
				else if (actualGroupItem is Tag)
				{
					if (isLastlyDownloaded)
						gridSource = DBoxCore.GetMessagesLastlyDownloadedByTag(actualGroupItem as Tag);
					else
						gridSource = DBoxCore.GetMessagesInIntervalByTag(actualGroupItem as Tag, actualFromDate, actualTillDate);
				}
				else
				{
					if (isLastlyDownloaded)
						gridSource = DBoxCore.GetMessagesLastlyDownloaded();
					else
						gridSource = DBoxCore.GetMessagesInInterval(actualFromDate, actualTillDate);
				}
				mainGrid.ItemsSource = gridSource;
				ExpandGridRows();

				RaisePropertyChanged("MarkedState");
			}
			finally
			{
				MainWindow.Instance.IsBusy = false;
			}
		}

		private void lastItem_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			isLastlyDownloaded = true;
			LoadGrid();
		}

		private void todayItem_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			actualFromDate = DateTime.Today;
			actualTillDate = DateTime.Today.AddDays(1);

			isLastlyDownloaded = false;
			LoadGrid();
		}

		private void weekItem_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			actualFromDate = DateTime.Today.AddDays(-7);
			actualTillDate = DateTime.Today.AddDays(1);

			isLastlyDownloaded = false;
			LoadGrid();
		}

		private void monthItem_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			actualFromDate = DateTime.Today.AddMonths(-1);
			actualTillDate = DateTime.Today.AddDays(1);

			isLastlyDownloaded = false;
			LoadGrid();
		}

		private void intervalItem_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			actualFromDate = intervalFromDate;
			actualTillDate = intervalTillDate.AddDays(1);

			isLastlyDownloaded = false;
			LoadGrid();
		}

		private void Item_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			isRecipient = false;

			var item = e.Source as TreeViewItem;
			actualGroupItem = item.Tag;

			LoadGrid();
		}

		private void recipientItem_Selected(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;

			CommitEditing();

			isRecipient = true;

			var item = e.Source as TreeViewItem;
			actualGroupItem = item.Tag;

			LoadGrid();
		}

		public void Failed(Exception ex)
		{
			processException = ex;
		}

		public bool CheckAborted()
		{
			if (progressWindow.Aborted)
				progressWindow.Aborted = DXMessageBox.Show(MainWindow.Instance, "Skutečně si přejete akci ukončit?", MainWindow.Instance.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
			return progressWindow.Aborted;
		}

		public bool ProgressIndeterminate
		{
			get
			{
				return progressWindow.progressBar.IsIndeterminate;
			}
			set
			{
				progressWindow.progressBar.IsIndeterminate = value;
			}
		}

		public string ProgressInfo
		{
			get
			{
				return progressWindow.Title;
			}
			set
			{
				progressWindow.Title = value;
			}
		}

		public int ProgressMax
		{
			get
			{
				return Convert.ToInt32(progressWindow.progressBar.Maximum);
			}
			set
			{
				progressWindow.progressBar.Maximum = value;
			}
		}

		public int ProgressPos
		{
			get
			{
				return Convert.ToInt32(progressWindow.progressBar.Value);
			}
			set
			{
				progressWindow.progressBar.Value = value;
			}
		}

		private void intevalButton_Click(object sender, RoutedEventArgs e)
		{
			CommitEditing();

			var ciw = new ChangeIntervalWindow();
			ciw.FromDate = intervalFromDate;
			ciw.TillDate = intervalTillDate;
			
			if (ciw.ShowDialog() == true)
			{
				intervalFromDate = ciw.FromDate;
				intervalTillDate = ciw.TillDate;

				RaisePropertyChanged("IntervalText");

				if (intervalItem.IsSelected)
				{
					actualFromDate = intervalFromDate;
					actualTillDate = intervalTillDate.AddDays(1);
					LoadGrid();
				}
			}
		}

		private async void downloadButton_Click(object sender, RoutedEventArgs e)
		{
			CommitEditing();

			if (!RegistrationWindow.Check())
				return;

			MainWindow.Instance.Enabled = false;
			progressWindow = new ProgressWindow();
			progressWindow.Show();

			await DBoxCore.DownloadMessages(this);

			progressWindow.Close();
			MainWindow.Instance.Enabled = true;

			if (processException != null)
			{
				Utils.LogException(processException);
				DXMessageBox.Show(MainWindow.Instance, "Nastala chyba:\r\n" + processException.Message, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				processException = null;
			}
			else
			{
				Init(true);
			}
		}

		private async void printButton_Click(object sender, RoutedEventArgs e)
		{
			CommitEditing();
			
			if (!RegistrationWindow.Check())
				return;

			MainWindow.Instance.Enabled = false;
			progressWindow = new ProgressWindow();
			progressWindow.Show();

			var prMessages = gridSource.Where(m => m.Marked || m.Files.Any(f => f.Marked)).OrderByDescending(m => m.AcceptanceDate).ThenByDescending(m => m.MessageID).ToList();
			var unprintable = prMessages.SelectMany(m => m.Files.Where(f => f.Marked && !f.IsPrintable).Select(f => new { FileName = f.Name, FileType = f.FileType })).ToList();
			bool cancel = true;
			if (unprintable.Count > 0)
			{
				cancel = false;

				string fileTypes = String.Join(", ", unprintable.Select(f => f.FileType).Distinct().ToArray());

				string message = $"Pokoušíte se tisknout nepodporovaný typ přílohy ({fileTypes})." +
									"Tuto přílohu vytisknete tak, že otevřete asociovaný program stiskem lupy náhledu a v něm provedete tisk." +
									"Pokud tuto zprávu vidíte příliš často, dejte nám vědět, " +
									"pokusíme se daný typ přílohy zařadit mezi podporované.";

				int count = prMessages.Sum(m => (m.Marked ? 1 : 0) + m.Files.Sum(f => f.Marked ? 1 : 0));
				if (unprintable.Count == count)
				{
					DXMessageBox.Show(MainWindow.Instance, message, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else
				{
					if (DXMessageBox.Show(MainWindow.Instance, message + "\r\n\r\nTisk nebude proveden. Přejete si označit nepodporované přílohy?", MainWindow.Instance.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						selectionHelper.ClearSelection();
						foreach (var m in prMessages)
						{
							foreach (var f in m.Files)
							{
								if (!f.IsPrintable)
									selectionHelper.AddSelected(f);
							}
						}
					}
				}
			}

			if (cancel)
				await DBoxCore.PrintMessages(this, prMessages);

			progressWindow.Close();
			MainWindow.Instance.Enabled = true;
			if (processException != null)
			{
				Utils.LogException(processException);
				DXMessageBox.Show(MainWindow.Instance, "Nastala chyba:\r\n" + processException.Message, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				processException = null;
			}
		}

		private async void sendButton_Click(object sender, RoutedEventArgs e)
		{
			CommitEditing();
			
			if (!RegistrationWindow.Check())
				return;

			MainWindow.Instance.Enabled = false;
			progressWindow = new ProgressWindow();
			progressWindow.Show();

			var sndMessages = gridSource.Where(m => m.Marked || m.Files.Any(f => f.Marked)).Take(30).ToList();
			var files = await DBoxCore.PrepareToSend(this, sndMessages);
			if (files == null)
			{
				progressWindow.Close();
				MainWindow.Instance.Enabled = true;
				return;
			}

			if (processException != null)
			{
				Utils.LogException(processException);
				DXMessageBox.Show(MainWindow.Instance, "Nastala chyba:\r\n" + processException.Message, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				processException = null;
			}
			else
			{
				try
				{
					var mmm = new MapiMailMessage();
					foreach (var file in files)
					{
						mmm.Files.Add(file);
					}
					mmm.ProcessError = delegate(string error)
					{
						this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate()
						{
							Utils.LogError(error);
							DXMessageBox.Show(MainWindow.Instance, "Nastala chyba:\r\n" + error, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);
						});
					};
					mmm.ShowDialog();
				}
				catch (Exception ex)
				{
					Utils.LogException(ex);
					DXMessageBox.Show(MainWindow.Instance, "Nastala chyba:\r\n" + ex.Message, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}

			progressWindow.Close();
			MainWindow.Instance.Enabled = true;
		}

		private async void exportButton_Click(object sender, RoutedEventArgs e)
		{
			CommitEditing();
			
			if (!RegistrationWindow.Check())
				return;

			string dirName;
			using (var dialog = new FolderBrowserDialog())
			{
				dialog.ShowNewFolderButton = false;
				if (dialog.ShowDialog(this.GetIWin32Window()) != DialogResult.OK)
					return;
				dirName = dialog.SelectedPath;
			}

			MainWindow.Instance.Enabled = false;
			progressWindow = new ProgressWindow();
			progressWindow.Show();

			var exMessages = gridSource.Where(m => m.Marked || m.Files.Any(f => f.Marked)).ToList();
			await DBoxCore.ExportMessages(this, exMessages, dirName);

			progressWindow.Close();
			MainWindow.Instance.Enabled = true;
			if (processException != null)
			{
				Utils.LogException(processException);
				DXMessageBox.Show(MainWindow.Instance, "Nastala chyba:\r\n" + processException.Message, MainWindow.Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				processException = null;
			}
		}

		private void addTagTemplate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var m = (sender as Border).DataContext as Message;

			var atw = new AddMessageTagWindow(m.ID);
			if (atw.ShowDialog() == true)
			{
				foreach (var tag in atw.SelectedTags)
					m.AddTagRelation(tag);
			}
		}

		private void deleteRowTemplate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var t = (sender as Border).DataContext as EditGridCellData;
			var tg = t.RowData.Row as Tag;
			var m = t.View.DataControl.DataContext as Message;

			m.RemoveTagRelation(tg);
		}

		private void previewPdfRowTemplate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var f = ((sender as Border).DataContext as EditGridCellData).RowData.Row as AttachedFile;

			var path = Path.Combine(Path.GetTempPath(), "DBoxMan_" + Guid.NewGuid().ToString());
			Directory.CreateDirectory(path);
			var fileName = Path.Combine(path, Path.GetFileName(f.FileName));
			using (var outStream = new FileStream(fileName, FileMode.OpenOrCreate))
			{
				f.FileData.WriteTo(outStream);
			}
			Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
		}

		private void previewZfoRowTemplate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var m = tableView.FocusedRowData.Row as Message;

			var path = Path.Combine(Path.GetTempPath(), "DBoxMan_" + Guid.NewGuid().ToString());
			Directory.CreateDirectory(path);
			var fileName = Path.Combine(path, Path.GetFileName(m.FileName));
			using (var outStream = new FileStream(fileName, FileMode.OpenOrCreate))
			{
				m.FileData.WriteTo(outStream);
			}
			Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
		}

		private void mainGrid_FilterChanged(object sender, RoutedEventArgs e)
		{
			if (String.IsNullOrEmpty(searchControl.SearchText))
				ExpandGridRows();
		}

		private void mainGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1)
			{
				selectionHelper.ProcessMouseDown(e.OriginalSource as FrameworkElement);
			}
		}

		private void tableView_CellValueChanging(object sender, CellValueChangedEventArgs e)
		{
			if (e.Column.FieldName == "Marked")
			{
				tableView.CommitEditing();
				RaisePropertyChanged("MarkedState");
			}
		}

		private void CheckEdit_EditValueChanged(object sender, DevExpress.Xpf.Editors.EditValueChangedEventArgs e)
		{
			RaisePropertyChanged("MarkedState");
		}

		private void mainGrid_StartSorting(object sender, RoutedEventArgs e)
		{
			if (inSorting)
				return;

			inSorting = true;
			try
			{
				mainGrid.Columns["MessageID"].SortOrder = DevExpress.Data.ColumnSortOrder.Descending;
			}
			finally
			{
				inSorting = false;
			}
		}

		private void CommitEditing()
		{
			if (tableView.FocusedView == null)
			{
				tableView.CommitEditing();
			}
			else
			{
				tableView.FocusedView.CommitEditing();
			}
		}

		public override bool CheckSave()
		{
			CommitEditing();
			return true;
		}

		private void ExpandGridRows()
		{
			int rowCount = gridSource.Count;
			for (int i = 0; i < rowCount; i++)
				mainGrid.ExpandMasterRow(i, null);
		}

		class SelectionHelper
		{
			private GridControl gridControl;
			private TableView tableView;
			private int startMasterIdx = -1;
			private int startDetailIdx;
			private List<ISelectedHolder> selectedHolders = new List<ISelectedHolder>();

			internal SelectionHelper(GridControl gridControl, TableView tableView)
			{
				this.gridControl = gridControl;
				this.tableView = tableView;
			}

			internal List<IMarkedHolder> GetSelection()
			{
				return selectedHolders.Select(i => i as IMarkedHolder).ToList();
			}

			internal void ProcessMouseDown(FrameworkElement frameworkElement)
			{
				var hitInfo = tableView.CalcHitInfo(frameworkElement);
				if (hitInfo.InRowCell)
				{
					ClearSelection();
					return;
				}

				if (hitInfo.HitTest == TableViewHitTest.RowIndicator)
				{
					if (Keyboard.Modifiers != ModifierKeys.Control && Keyboard.Modifiers != ModifierKeys.Shift)
						ClearSelection();

					int selMasterIdx, selDetailIdx;
					var rowInfo = frameworkElement.DataContext as RowData;
					var row = rowInfo.Row as ISelectedHolder;
					if (row is AttachedFile)
					{
						selMasterIdx = gridControl.FindRowByValue(string.Empty, rowInfo.View.DataContext);
						selDetailIdx = hitInfo.RowHandle;
					}
					else
					{
						selMasterIdx = hitInfo.RowHandle;
						selDetailIdx = -1;
					}

					if (Keyboard.Modifiers == ModifierKeys.Control)
					{
						if (selectedHolders.Contains(row))
						{
							selectedHolders.Remove(row);
							row.Selected = false;
							startMasterIdx = -1;
						}
						else
						{
							startMasterIdx = selMasterIdx;
							startDetailIdx = selDetailIdx;
							AddSelected(row);
						}
					}

					if (startMasterIdx != -1 && Keyboard.Modifiers == ModifierKeys.Shift)
					{
						int start, end;
						if (startMasterIdx == selMasterIdx)
						{
							if (startDetailIdx < selDetailIdx)
							{
								start = startDetailIdx;
								end = selDetailIdx;
							}
							else
							{
								start = selDetailIdx;
								end = startDetailIdx;
							}

							if (start == -1)
							{
								start = 0;
								ISelectedHolder mrow;
								if (row is Message)
									mrow = row;
								else
									mrow = rowInfo.View.DataContext as ISelectedHolder;
								AddSelected(mrow);
							}

							var detail = gridControl.GetVisibleDetail(startMasterIdx) as GridControl;
							for (int i = start; i <= end; i++)
							{
								var item = detail.GetRow(i) as ISelectedHolder;
								AddSelected(item);
							}

						}
						else
						{
							int startDetail, endDetail;
							if (startMasterIdx < selMasterIdx)
							{
								start = gridControl.GetRowVisibleIndexByHandle(startMasterIdx);
								end = gridControl.GetRowVisibleIndexByHandle(selMasterIdx);
								startDetail = startDetailIdx;
								endDetail = selDetailIdx;
							}
							else
							{
								start = gridControl.GetRowVisibleIndexByHandle(selMasterIdx);
								end = gridControl.GetRowVisibleIndexByHandle(startMasterIdx);
								startDetail = selDetailIdx;
								endDetail = startDetailIdx;
							}

							if (startDetail > -1)
							{
								var detail = gridControl.GetVisibleDetail(gridControl.GetRowHandleByVisibleIndex(start)) as GridControl;
								for (int i = startDetail; i < detail.VisibleRowCount; i++)
								{
									var item = detail.GetRow(i) as ISelectedHolder;
									AddSelected(item);
								}
								start++;
							}
							for (int i = start; i <= end; i++)
							{
								var msgRow = gridControl.GetRowHandleByVisibleIndex(i);
								var message = gridControl.GetRow(msgRow) as Message;
								AddSelected(message);
								if (i == end)
								{
									var detail = gridControl.GetVisibleDetail(msgRow) as GridControl;
									for (int j = 0; j <= endDetail; j++)
									{
										var item = detail.GetRow(j) as ISelectedHolder;
										AddSelected(item);
									}
								}
								else
								{
									foreach (var a in message.Files)
									{
										AddSelected(a);
									}
								}
							}
						}
						startMasterIdx = -1;
					}
				}
			}

			internal void AddSelected(ISelectedHolder item)
			{
				if (!item.Selected)
				{
					selectedHolders.Add(item);
					item.Selected = true;
				}
			}

			internal void ClearSelection()
			{
				foreach (var holder in selectedHolders)
				{
					holder.Selected = false;
				}
				selectedHolders.Clear();
				startMasterIdx = -1;
			}
		}
	}
}
