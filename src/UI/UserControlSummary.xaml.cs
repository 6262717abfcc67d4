/*
 * Code-behind for a WPF summary view of one product, whose web button opens that product's
 * Master.Url through the operating system shell.
 */
using MellaLor.Model;
using Microsoft.Office.Interop.Visio;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Controls;
using VST = Microsoft.Office.Tools;

namespace MellaLor.UI
{
    /// <summary>Interaction logic for UserControlSummary.xaml</summary>
    public partial class UserControlSummary : System.Windows.Controls.UserControl
    {
        public UserControlSummary()
        {
            InitializeComponent();
        }

        private void buttonWeb_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The click does anything only when the DataContext is a nicProduct; otherwise the
            // cast yields null and nothing happens.
            nicProduct product = this.DataContext as nicProduct;
            if (product != null)
            {
                // Because UseShellExecute is set, the shell chooses the program registered for the
                // Url instead of starting the Url as an executable.
                Process.Start(new ProcessStartInfo() { FileName = product.Master.Url, UseShellExecute = true });
            }

        }

        private void ListView_Click(object sender, System.Windows.RoutedEventArgs e)
        {

        }
    }
}
