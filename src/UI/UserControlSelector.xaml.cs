/*
 * Code-behind for a WPF selector control that only loads its XAML-defined layout.
 */
using Microsoft.Office.Interop.Visio;
using System.Windows.Controls;
using VST = Microsoft.Office.Tools;

namespace MellaLor.UI
{
    public partial class UserControlSelector : System.Windows.Controls.UserControl
    {
        public UserControlSelector()
        {
            InitializeComponent();
        }
    }
}
