/*
 * Asks the user for one line of text in a modal dialog, showing the prompt and a preselected
 * default answer, and on OK copies the typed text into Result.
 */
using System.Windows;

namespace MellaLor.UI
{
    /// <summary>
    /// Interaction logic for WindowInputBox.xaml
    /// </summary>
    public partial class WindowInputBox : Window
    {
        public string Result { get; private set; }

        public WindowInputBox(string prompt, string title, string defaultValue = "")
        {
            InitializeComponent();
            this.Title = title;
            PromptText.Text = prompt;
            InputText.Text = defaultValue;
            InputText.SelectAll();
            InputText.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Result = InputText.Text;
            // Closes a window opened with ShowDialog so that it returns true; if the dialog closes
            // any other way, Result stays null.
            this.DialogResult = true;
        }
    }
}
