using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DBoxMan.Core;
using DBoxMan.Core.Entities;

namespace DBoxMan.UI.Pages
{
}
