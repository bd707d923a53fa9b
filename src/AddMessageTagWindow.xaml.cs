/*
 * Lets the user mark tags for one message: the tags DBoxCore allows for it fill the grid, the user
 * marks rows, and SelectedTags returns the marked ones after OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DBoxMan.Core;
using DBoxMan.Core.Entities;

namespace DBoxMan.UI
{
    public partial class AddMessageTagWindow
    {
        IList<Tag> list;

        public AddMessageTagWindow(Guid messageID)
        {
            InitializeComponent();

            Owner = MainWindow.Instance;

            list = DBoxCore.GetMessageAllowedTags(messageID);

            valueGrid.ItemsSource = list;

            // With no allowed tags, OK stays disabled and the dialog can only be cancelled.
            okButton.IsEnabled = list.Count > 0;
        }

        public IList<Tag> SelectedTags
        {
            get { return list.Where(t => t.Marked).ToList(); }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
