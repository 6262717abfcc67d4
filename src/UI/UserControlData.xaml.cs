/*
 * Code-behind for a WPF data control whose constructor builds the XAML-defined layout;
 * InitializeComponent must run before any named element in it is used.
 */
using MellaLor.Model;
using MellaLor.Services;
using MellaLor.ViewModel;
using Microsoft.Office.Interop.Visio;
using Microsoft.Office.Tools;
using System.Windows.Controls;

namespace MellaLor.UI
{
    /// <summary>Interaction logic for UserControlData.xaml</summary>
    public partial class UserControlData : System.Windows.Controls.UserControl
    {
        public UserControlData()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
