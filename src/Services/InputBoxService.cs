/*
 * Opens a modal input box owned by the main window and returns the entered text, or null when it
 * is cancelled.
 */
using System.Windows;

namespace MellaLor.Services;

public static class InputBoxService
{
    public static string Show(string prompt, string title, string defaultValue = "")
    {
        var dialog = new MellaLor.UI.WindowInputBox(prompt, title, defaultValue)
        {
            Owner = Application.Current?.MainWindow
        };

        return dialog.ShowDialog() == true ? dialog.Result : null;
    }
}
