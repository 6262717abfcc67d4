/*
 * Code-behind for a WPF explorer control that only loads its XAML-defined layout in the
 * constructor.
 */
using System.Windows.Controls;
using VST = Microsoft.Office.Tools;

namespace MellaLor.UI
{
    /// <summary>Interaction logic for UserControlExplorer.xaml</summary>
    public partial class UserControlExplorer : System.Windows.Controls.UserControl
    {
        public UserControlExplorer()
        {
            InitializeComponent();
        }

    }
}
