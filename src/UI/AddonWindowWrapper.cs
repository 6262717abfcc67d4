using Microsoft.Office.Interop.Visio;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MellaLor.UI
{
    /// <summary>
    /// An anchored add-on window in a Visio drawing window, showing FormToShow inside it.
    /// </summary>
    public class AddonWindowWrapper : IDisposable
    {
        public delegate void TerminateEventHandler(object sender);
        public delegate void WindowEventHandler(Window visioWindow);

        public event TerminateEventHandler Terminate;
        public event WindowEventHandler WindowChanged;
        public event WindowEventHandler WindowActivated;

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        public Window VisioWindow { get; private set; }

        public Form FormToShow { get; set; }

        public bool Visible
        {
            get => VisioWindow != null && VisioWindow.Visible;
            set
            {
                if (VisioWindow != null) VisioWindow.Visible = value;
                if (FormToShow != null) FormToShow.Visible = value;
            }
        }

        public VisWindowStates WindowState
        {
            get => (VisWindowStates)(VisioWindow?.WindowState ?? 0);
            set { if (VisioWindow != null) VisioWindow.WindowState = (int)value; }
        }

        public string WindowCaption
        {
            get => VisioWindow?.Caption ?? "";
            set { if (VisioWindow != null) VisioWindow.Caption = value; }
        }

        /// <summary>
        /// Adds the anchored window to the parent drawing window and shows FormToShow in it.
        /// </summary>
        public void ShowWindow(Window parentWindow, string title, string mergeCaption, string mergeId, int state, int left, int top, int width, int height)
        {
            VisioWindow = parentWindow.Windows.Add(title, state, (short)VisWinTypes.visAnchorBarAddon, left, top, width, height, mergeId, mergeCaption, 0);
            if (FormToShow == null) return;
            FormToShow.TopLevel = false;
            if (VisioWindow.WindowHandle32 != 0) SetParent(FormToShow.Handle, (IntPtr)VisioWindow.WindowHandle32);
            FormToShow.FormClosed += (sender, e) => Terminate?.Invoke(this);
            FormToShow.Show();
            WindowChanged?.Invoke(VisioWindow);
        }

        public void Activate()
        {
            VisioWindow?.Activate();
            WindowActivated?.Invoke(VisioWindow);
        }

        /// <summary>Fills the anchored window with the form.</summary>
        public void MaximizeWindow()
        {
            if (FormToShow != null) FormToShow.Dock = DockStyle.Fill;
        }

        public string GetAppWindowCaption() => VisioWindow?.Caption ?? "";

        public void Dispose()
        {
            FormToShow?.Close();
            FormToShow?.Dispose();
            FormToShow = null;
            VisioWindow?.Close();
            VisioWindow = null;
        }
    }
}
