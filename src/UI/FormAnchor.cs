/*
 * Wraps the WPF explorer view in a borderless WinForms form that stays off the taskbar, through an
 * ElementHost that fills the form. Until SetDocument is called, the explorer has no data context
 * and DocumentVm is null. SetDocument stores the view model and the window type, sets the caption
 * for that type and binds the explorer.
 */
using MellaLor.Util;
using MellaLor.ViewModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace MellaLor.UI
{
    /// <summary>
    /// The form shown in the drawing's anchored panel: it hosts UserControlExplorer, whose data
    /// context is the drawing's DocumentVm.
    /// </summary>
    public class FormAnchor : Form
    {
        private readonly ElementHost _host;
        private readonly UserControlExplorer _explorer;

        public FormAnchor()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            _explorer = new UserControlExplorer();
            _host = new ElementHost { Dock = DockStyle.Fill, Child = _explorer };
            Controls.Add(_host);
        }

        public DocumentVm DocumentVm { get; private set; }

        public ViewHelpers.eAnchorWindowType WindowType { get; private set; }

        public void SetDocument(DocumentVm documentVm, ViewHelpers.eAnchorWindowType windowType)
        {
            DocumentVm = documentVm;
            WindowType = windowType;
            Text = ViewHelpers.GetAppTitle(windowType);
            _explorer.DataContext = documentVm;
        }
    }
}
