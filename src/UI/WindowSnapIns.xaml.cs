/*
 * Dialog window over a PageVm that shows its snap-ins. It preselects the first snap-in, and it
 * reports Close as DialogResult true and Cancel as false to the code that opened it.
 */
using MellaLor.Model;
using MellaLor.ViewModel;
using System.Linq;
using System.Windows;
using VST = Microsoft.Office.Tools;

namespace MellaLor.UI
{
    /// <summary>Interaction logic for WindowSnapIns.xaml</summary>
    public partial class WindowSnapIns : System.Windows.Window
    {
        public WindowSnapIns()
        {
            InitializeComponent();
        }
        public WindowSnapIns(PageVm pageVm)
        {
            InitializeComponent();

            this.DataContext = pageVm;
            // The count check stops an empty list from setting SelectedSnapIn to null, so the
            // earlier selection stays.
            if (pageVm.SnapIns.Count > 0)
            {
                pageVm.SelectedSnapIn = pageVm.SnapIns.FirstOrDefault();
            }
        }
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

    }
}
