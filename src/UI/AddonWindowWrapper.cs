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

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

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
            // Visio closes the anchored window itself (its close box) without closing the form.
            VisioWindow.BeforeWindowClosed += window => Terminate?.Invoke(this);
            VisioWindow.WindowChanged += VisioWindowChanged;
            if (FormToShow == null) return;
            FormToShow.TopLevel = false;
            if (VisioWindow.WindowHandle32 != 0) SetParent(FormToShow.Handle, (IntPtr)VisioWindow.WindowHandle32);
            FitFormToWindow();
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
        public void MaximizeWindow() => FitFormToWindow();

        private void VisioWindowChanged(Window visioWindow)
        {
            FitFormToWindow();
            WindowChanged?.Invoke(visioWindow);
        }

        /// <summary>
        /// The form is a child of the anchored window (SetParent), so docking has no effect: it is
        /// sized to the window's client area instead.
        /// </summary>
        private void FitFormToWindow()
        {
            if (FormToShow == null || VisioWindow == null || VisioWindow.WindowHandle32 == 0) return;
            if (GetClientRect((IntPtr)VisioWindow.WindowHandle32, out RECT rect))
                FormToShow.SetBounds(0, 0, rect.Right - rect.Left, rect.Bottom - rect.Top);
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
