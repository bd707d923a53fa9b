using System.Resources;
using System.Windows;
using DevExpress.Utils;
using DevExpress.Xpf.Grid;
using DBoxMan.Core;

namespace DBoxMan.UI
{
}
