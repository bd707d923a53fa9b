/*
 * Stand-in for DevExpress WPF 13.2 (DevExpress.Xpf.Core and the localization it builds on), which
 * no registry here serves: the members the program calls, plainly, on standard WPF.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Utils.Localization;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }
}

namespace DevExpress.Utils.Localization
{
    /// <summary>
    /// A table of texts by ID; setting Active fills the table of the new localizer.
    /// </summary>
    public class XtraLocalizer<T>
    {
        private static XtraLocalizer<T> active;
        private readonly Dictionary<T, string> strings = new Dictionary<T, string>();

        public static XtraLocalizer<T> Active
        {
            get { return active; }
            set
            {
                active = value;
                active.PopulateStringTable();
            }
        }

        protected virtual void PopulateStringTable()
        {
        }

        /// <summary>
        /// The stub only stores the text and offers no way to read it back, so localized texts
        /// change nothing; in DevExpress, the controls take them through GetLocalizedString.
        /// </summary>
        protected void AddString(T id, string text)
        {
            strings[id] = text;
        }
    }
}

namespace DevExpress.Xpf.Core
{
    public enum DXMessageBoxStringId { YesButton, NoButton }

    public class DXMessageBoxLocalizer : XtraLocalizer<DXMessageBoxStringId>
    {
    }

    public static class DXMessageBox
    {
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            if (owner == null)
                return MessageBox.Show(text, caption, button, image, defaultResult);
            return MessageBox.Show(owner, text, caption, button, image, defaultResult);
        }
    }

    public class Theme
    {
        private static readonly List<Theme> themes = new List<Theme>();

        public Theme(string name, string fullName, string category)
        {
            Name = name;
            FullName = fullName;
            Category = category;
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        public string Category { get; private set; }
        public string AssemblyName { get; set; }

        /// <summary>
        /// The stub only adds the theme to a list that nothing reads, so registering it changes no
        /// look; DevExpress makes a registered theme available to ThemeManager by name.
        /// </summary>
        public static void RegisterTheme(Theme theme)
        {
            themes.Add(theme);
        }
    }

    public enum ButtonParts { PART_CloseButton }

    /// <summary>
    /// A window that draws its own title bar, with a close button named PART_CloseButton.
    /// </summary>
    public class DXWindow : Window
    {
        private static ControlTemplate template;

        /// <summary>
        /// Draws just a close button and a drag area in a fixed colour; the DevExpress DXWindow
        /// also has minimize and maximize buttons and follows the applied theme.
        /// </summary>
        public DXWindow()
        {
            WindowStyle = WindowStyle.None;
            Template = template ?? (template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Window'>" +
                "<Border Background='{TemplateBinding Background}' BorderBrush='#34B6C2' BorderThickness='1'><DockPanel>" +
                "<DockPanel x:Name='PART_Header' DockPanel.Dock='Top' Background='#34B6C2'>" +
                "<Button x:Name='" + ButtonParts.PART_CloseButton + "' DockPanel.Dock='Right' Content='X' Width='28'/>" +
                "<TextBlock Text='{TemplateBinding Title}' Margin='8,4'/></DockPanel>" +
                "<AdornerDecorator><ContentPresenter/></AdornerDecorator></DockPanel></Border></ControlTemplate>"));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ((Button)GetTemplateChild(ButtonParts.PART_CloseButton.ToString())).Click += (s, e) => Close();
            ((FrameworkElement)GetTemplateChild("PART_Header")).MouseLeftButtonDown += (s, e) => DragMove();
        }
    }
}

namespace DevExpress.Xpf.Core.Native
{
    public static class LayoutHelper
    {
        /// <summary>
        /// The first element of that name in the visual tree under the root, or null.
        /// </summary>
        public static FrameworkElement FindElementByName(DependencyObject root, string name)
        {
            var element = root as FrameworkElement;
            if (element != null && element.Name == name)
                return element;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                element = FindElementByName(VisualTreeHelper.GetChild(root, i), name);
                if (element != null)
                    return element;
            }
            return null;
        }
    }
}
