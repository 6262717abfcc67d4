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

        /// <summary>
        /// Only checks the new DataContext as a DocumentVm; nothing else is done here.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext != null)
            {
                DocumentVm docVm = this.DataContext as DocumentVm;


            }
        }
    }
}
