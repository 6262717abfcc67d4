/*
 * Code-behind for a WPF detail view of one product, whose web button hands the product master's
 * Url to the operating system shell.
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
    /// <summary>Interaction logic for UserControlDetail.xaml</summary>
    public partial class UserControlDetail : System.Windows.Controls.UserControl
    {
        public UserControlDetail()
        {
            InitializeComponent();
        }

        private void buttonWeb_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            nicProduct product = this.DataContext as nicProduct;
            // If the DataContext is not a nicProduct, the cast yields null and the click does
            // nothing.
            if (product != null)
            {
                // UseShellExecute lets the shell open the Url with its registered handler instead
                // of running it as a program.
                Process.Start(new ProcessStartInfo() { FileName = product.Master.Url, UseShellExecute = true });
            }

        }
    }
}
