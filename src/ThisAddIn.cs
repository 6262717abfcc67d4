/*
 * Runs the add-in's application-level logic for Visio: it keeps a view model for each open
 * document, registers Visio event codes against one shared EventSink, routes keystrokes to the
 * panel's focused text box, records assembly and Visio registry details, and launches reports
 * through Visio's reporting add-on. InternalStartup wires ThisAddIn_Startup, which builds the
 * sink, the application's EventList and AppVm before advising the short basic event list; the
 * event and document methods read these, so startup must run first. The longer event list is
 * advised when the first document is registered and deleted when the last one is unregistered,
 * both keyed on AppVm.DocumentVms being empty. Shutdown deletes registered events and then flushes
 * the log.
 */
using MellaLor.Logging;
using MellaLor.Model;
using MellaLor.UI;
using MellaLor.Util;
using MellaLor.ViewModel;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Visio;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Input;
using VisioEvent = Microsoft.Office.Interop.Visio.Event;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using MellaLor.Properties;
using Microsoft.Office.Tools;
using System.Globalization;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MellaLor
{
    //=================================================================================================================
    //
    // Class Name:    ThisAddIn (Add-In Class for Peltelin Visio Template)
    //
    // Description:   This partial class provides the general-purpose Add-In level routines for Visio. Features include:
    //                 +  Maintain List of Open Documents
    //
    //=================================================================================================================				
    [StartupObject(0)]
    public sealed partial class ThisAddIn
    {

        #region "Global Variables"

        /// <summary>
        /// Holds the numeric LCID read from the thread's formatting culture in ThisAddIn_Startup,
        /// not a CultureInfo object.
        /// </summary>
        int _currentCulture;
        public int CurrentCulture
        {
            get
            {
                return _currentCulture;
            }
            set
            {
                _currentCulture = value;
            }
        }


        /// <summary>
        /// Holds the LCID of the thread's UI culture, captured together with CurrentCulture at
        /// startup.
        /// </summary>
        int _currentUICulture;
        public int CurrentUICulture
        {
            get
            {
                return _currentUICulture;
            }
            set
            {
                _currentUICulture = value;
            }
        }

        /// <summary>
        /// Maps a Visio document ID to its view model; entries are added when a document is opened
        /// or created and removed just before it closes, alongside the matching entry in
        /// AppVm.DocumentVms.
        /// </summary>
        private Dictionary<int, DocumentVm> documents = new Dictionary<int, DocumentVm>();
        /// <summary>
        /// Per-document drawing wrappers keyed by document ID and owned here:
        /// UnRegisterVisioDocument disposes each one before removing its entry.
        /// </summary>
        private readonly Dictionary<int, nicDrawing> drawings = new Dictionary<int, nicDrawing>();
        /// <summary>
        /// The one sink passed to every AddAdvise call, so all advised events arrive at the same
        /// object.
        /// </summary>
        private EventSink eventHandler;
        private Microsoft.Office.Interop.Visio.Application theApplication;
        /// <summary>
        /// The application's EventList; every connect, enable, disable and disconnect method
        /// returns at once while it is null, which is the case until startup has set it.
        /// </summary>
        private EventList eventsApplication;
        /// <summary>
        /// Codes for the full event set, rebuilt by FillEventsList and read again by
        /// DisconnectEvents to pick which events to delete.
        /// </summary>
        private List<short> lstEventCodes;
        /// <summary>
        /// Codes advised at startup by ConnectBasicEvents, whether or not any document is
        /// registered.
        /// </summary>
        private List<short> lstBasicEventCodes;
        private object missing;
        /// <summary>
        /// Ribbon instance created when Office asks for the ribbon extensibility object and exposed
        /// through AddInRibbon.
        /// </summary>
        private Ribbon _AddInRibbon;

        // Assembly information, filled by SetAppInfo
        public string Namespace { get; private set; }
        public string Title { get; private set; }
        public string Product { get; private set; }
        public string Copyright { get; private set; }
        public string Company { get; private set; }
        public string Description { get; private set; }
        public string Trademark { get; private set; }
        public string FileVersion { get; private set; }
        public string Version { get; private set; }
        public DateTime ReleaseDate { get; private set; }

        // Visio installation, filled by SetVisioInfo
        public string VisioDwgVer { get; private set; }
        public string VisioClassId { get; private set; }
        public string VisioPlatform { get; private set; }
        public string VisioExePath { get; private set; }
        public string VisioVersion { get; private set; }
        public string VisioFullVersion { get; private set; }
        public string VisioKeyName { get; private set; }
        public bool OfficeIsC2R { get; private set; }
        public string VisioLicenseCache { get; private set; }
        public string VisioStencilPath { get; private set; }
        public string VisioStencilDisplayMode { get; private set; }
        public string VisioTemplatePath { get; private set; }
        public string VisioPersonalTemplates { get; private set; }
        public string VisioMyShapesPath { get; private set; }
        public string OfficeC2RCulture { get; private set; }

        /// <summary>
        /// The panel's text box that has the focus, kept on the application view model.
        /// </summary>
        internal System.Windows.Controls.TextBox CurrentTextBox => AppVm?.CurrentTextBox;

        internal Dictionary<int, DocumentVm> Documents { get { return documents; } }
        /// <summary>
        /// Application view model built at startup; document tracking, window toggling and reports
        /// all go through it.
        /// </summary>
        public ApplicationVm AppVm { get; set; }


        internal Ribbon AddInRibbon
        {
            get
            {
                return _AddInRibbon;
            }
            set
            {
                _AddInRibbon = value;
            }
        }
        #endregion


        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Both handlers rethrow, so a failure while building the sink, reading the EventList
            // or creating AppVm reaches the runtime that raised Startup.
            try
            {
                // Change Thread settings
                CultureInfo currentLanguage = Thread.CurrentThread.CurrentUICulture;

                //Note the culture and multilingual strings in visio drawing
                //Take the preferred culture from running thread and store it.
                CurrentCulture = Thread.CurrentThread.CurrentCulture.LCID;
                // Both LCIDs are read before the UI culture is reassigned, so they reflect the
                // culture the thread started with.
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture.LCID;

                //Return back all
                Thread.CurrentThread.CurrentUICulture = currentLanguage;
                // Reassigns the captured UI culture to this thread and makes it the default for
                // threads created later, so new threads start with the same UI language.
                CultureInfo.DefaultThreadCurrentUICulture = currentLanguage;


                VisioThreadInvoker.Initialize();
                //  Call SetVisioInfo to populate the VisioInfo structure
                SetVisioInfo();
                // SetVisioInfo and SetAppInfo each log and swallow their own errors, so neither
                // can stop startup.
                SetAppInfo();

                // The sink must exist before ConnectBasicEvents hands it to AddAdvise.
                eventHandler = new EventSink();

                // Reads the Application that the designer-side Initialize stored before
                // Globals.ThisAddIn was set.
                theApplication = Globals.ThisAddIn.Application;
                eventsApplication = theApplication.EventList;

                // AppVm must exist before any document handler runs, since
                // OnDocumentOpenedOrCreated and BeforeDocumentClose use it without a null check.
                AppVm = new ApplicationVm(theApplication);

                //  Disabling the events leads to problems with shape selection events
                if (!Convert.ToBoolean(Globals.ThisAddIn.Application.EventsEnabled))
                    if (MessageBox.Show("Event are currently disabled, this add-in requires events to be enabled. " +
                            " Would you like to enable events now?", "Rules Tools", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        // EventsEnabled is a short and Convert.ToInt16(true) writes 1. If the user
                        // cancels, events stay off and the basic events are still advised below.
                        Globals.ThisAddIn.Application.EventsEnabled = Convert.ToInt16(true);
                    }
                // Advises only the short basic list here; the full list waits for the first
                // registered document.
                ConnectBasicEvents();
            }
            catch (COMException cx)
            {
                throw cx;
            }
            catch (Exception x)
            {
                throw x;
            }
        }



        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // Events are deleted before the log is flushed so an error from DisconnectEvents is
            // still written.
            DisconnectEvents();
            Flogger.CloseAndFlush();
        }

        /// <summary>
        /// Clears before adding, so the list holds each code once however often it is filled.
        /// </summary>
        public void FillEventsList()
        {
            //  Fill a collection with all events
            lstEventCodes.Clear();

            // Order carries no meaning for callers: ConnectEvents advises each code and
            // DisconnectEvents only tests membership.
            lstEventCodes.Add(4352);
            lstEventCodes.Add(4224);
            lstEventCodes.Add(-32704);
            lstEventCodes.Add(-32752);
            lstEventCodes.Add(701);
            lstEventCodes.Add(902);
            lstEventCodes.Add(704);
            lstEventCodes.Add(-32512);
            lstEventCodes.Add(16640);
            lstEventCodes.Add(901);
            lstEventCodes.Add(16448);
            lstEventCodes.Add(903);
            lstEventCodes.Add(202);
            lstEventCodes.Add(203);
            lstEventCodes.Add(4608);
            lstEventCodes.Add(12288);
            lstEventCodes.Add(708);
            lstEventCodes.Add(804);
            lstEventCodes.Add(8320);
            lstEventCodes.Add(803);
            lstEventCodes.Add(709);
            lstEventCodes.Add(712);
            lstEventCodes.Add(500);
        }

        public void FillBasicEventsList()
        {
            // Cleared first so repeated calls leave each of the five codes in the list once.
            lstBasicEventCodes.Clear();
            lstBasicEventCodes.Add(2);
            lstBasicEventCodes.Add(1);
            lstBasicEventCodes.Add(7);
            lstBasicEventCodes.Add(8);
            lstBasicEventCodes.Add(16386);
        }
        public void ConnectBasicEvents()
        {
            // Returns before startup has set the EventList, so an early call advises nothing.
            if (eventsApplication == null)
            {
                return;
            }

            FillBasicEventsList();

            foreach (short evtCode in lstBasicEventCodes)
            {
                // Each code is advised to the shared sink with empty action and target arguments.
                eventsApplication.AddAdvise(evtCode, eventHandler, "", "");
            }
        }

        /// <summary>
        /// Has no body, so exit-scope notifications have no effect.
        /// </summary>
        private void VisioApplication_ExitScopeEvent(Microsoft.Office.Interop.Visio.Application app, int nScopeID, string bstrDescription, bool bErrOrCancelled)
        {
        }


        internal bool VisioApplication_MessageForAddon(MSGWrap msg)
        {
            // Returns true when the key was handled here and false to leave it to Visio. A wParam
            // of 112 opens help whether or not a text box has focus.
            if (msg.wParam == 112)
            {
                this.OnActionOpenHelp();
                return true;
            }

            // Every branch below edits the focused panel text box, so without one all other keys
            // go back to Visio.
            if (CurrentTextBox == null) return false;
            // Delete key pressed.
            if (msg.wParam == ((int)System.Windows.Forms.Keys.Delete))
            {
                // Delete is reported handled even with no selection, so Visio does not act on the
                // key while the box has focus.
                if (CurrentTextBox.SelectionLength > 0)
                {
                    CurrentTextBox.Text.Remove(CurrentTextBox.SelectionStart, CurrentTextBox.SelectionLength);
                    // Assigning an empty SelectedText removes the selected characters from the
                    // box.
                    CurrentTextBox.SelectedText = "";
                }
                return true;
            }
            // Ctrl is detected by asking WPF for the live state of either Ctrl key; keys pressed
            // without Ctrl fall through to the final false.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Select All
                if (msg.wParam == ((int)System.Windows.Forms.Keys.A))
                {
                    // The selection is set by start and length, e.g. text "abc" gives start 0 and
                    // length 3, covering the whole content.
                    CurrentTextBox.SelectionStart = 0;
                    CurrentTextBox.SelectionLength = CurrentTextBox.Text.Length;
                    // Writing the text back over its own full selection leaves the content
                    // unchanged.
                    CurrentTextBox.SelectedText = CurrentTextBox.Text;
                    return true;
                }                
                // Copy
                else if (msg.wParam == ((int)System.Windows.Forms.Keys.C))
                {
                    Clipboard.SetText(CurrentTextBox.SelectedText);
                    return true;
                }
                // Cut
                else if (msg.wParam == ((int)System.Windows.Forms.Keys.X))
                {
                    Clipboard.SetText(CurrentTextBox.SelectedText);
                    if (CurrentTextBox.SelectionLength > 0)
                    {
                        // Cut stores the text with the selected range removed, then clears
                        // SelectedText in the same way as Delete.
                        CurrentTextBox.Text = CurrentTextBox.Text.Remove(CurrentTextBox.SelectionStart, CurrentTextBox.SelectionLength);
                        CurrentTextBox.SelectedText = "";
                    }
                    return true;
                }
                // Paste
                else if (msg.wParam == ((int)System.Windows.Forms.Keys.V))
                {
                    // With no text on the clipboard the key goes back to Visio instead of being
                    // consumed.
                    if (!Clipboard.ContainsText()) return false;
                    // Setting SelectedText inserts at the caret when nothing is selected and
                    // replaces the selection otherwise.
                    CurrentTextBox.SelectedText = Clipboard.GetText();
                    return true;
                }

                // undo
                else if (msg.wParam == ((int)System.Windows.Forms.Keys.Z))
                {
                    // Undo and redo use the text box's own edit history, not Visio's.
                    CurrentTextBox.Undo();
                    return true;
                }
                // redo
                else if (msg.wParam == ((int)System.Windows.Forms.Keys.Y))
                {
                    CurrentTextBox.Redo();
                    return true;
                }
                else
                    return false;
            }
            return false;
        }

        private void VisioApplication_DocumentCreated(Microsoft.Office.Interop.Visio.Document document)
        {
            // Created and opened documents take the same path into tracking.
            OnDocumentOpenedOrCreated(document);
        }

        private void VisioApplication_DocumentOpened(Microsoft.Office.Interop.Visio.Document document)
        {
            OnDocumentOpenedOrCreated(document);
        }
        private void Window_SelectionChanged(Microsoft.Office.Interop.Visio.Window visioWindow)
        {
            // Only page windows inside drawing windows go on to look up the validation pane.
            if (visioWindow.Type != (short)VisWinTypes.visDrawing) return;
            if (visioWindow.SubType != (short)VisWinTypes.visPageWin) return;

            // 2263 is the validation pane's window ID. The method returns early when the pane is
            // hidden or no issue is selected.
            Microsoft.Office.Interop.Visio.Window validationPane = visioWindow.Windows.ItemFromID[2263];
            if (!validationPane.Visible) return;
            Microsoft.Office.Interop.Visio.ValidationIssue selectedIssue = validationPane.SelectedValidationIssue;
            if (selectedIssue == null) return;
        }

        private void OnDocumentOpenedOrCreated(Microsoft.Office.Interop.Visio.Document visioDocument)
        {
            // TryCreate decides whether the document gets a view model; on success with a non-null
            // result it is added to both the ID dictionary and AppVm.DocumentVms.
            if (AppVm.TryCreate(visioDocument, out DocumentVm dvm))
            {
                if (dvm != null)
                {
                    // Dictionary.Add throws if the ID is already present, so a document reported
                    // twice raises here before reaching AppVm.
                    documents.Add(visioDocument.ID, dvm);
                    AppVm.DocumentVms.Add(dvm);
                }
            }
        }

        private void VisioApplication_BeforeDocumentClose(Microsoft.Office.Interop.Visio.Document document)
        {
            try
            {
                // Every exception is swallowed, so tracking cleanup never blocks a document from
                // closing.
                int subjectDocumentID = document.ID;

                // Only documents that entered the dictionary are cleaned up; any others pass
                // straight through.
                if (documents != null && documents.ContainsKey(subjectDocumentID))
                {
                    //  Remove from VM
                    DocumentVm documentVm = AppVm.DocumentVms.Single(dc => dc.ID == document.ID);

                    // Single throws unless exactly one view model has this ID; that exception
                    // lands in the catch below and skips both Close and removal from the
                    // dictionary.
                    if (documentVm != null)
                    {
                        AppVm.DocumentVms.Remove(documentVm);
                    }
                    //  Close anchored views for this document, if any
                    documents[subjectDocumentID].Close();

                    //  Remove document from dictionary of open documents
                    documents.Remove(subjectDocumentID);
                }
                return;
            }
            catch (Exception)
            {
                return;
            }
        }


        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Toggle AVT floating window
        /// </summary>
        //---------------------------------------------------------------------------------------
        public void OnActionToggleAppWindow() 
        {
            //  Retrieve VM for the current document
            DocumentVm documentVm = AppVm.DocumentVms.FirstOrDefault(d => d.ID.Equals(Globals.ThisAddIn.Application.ActiveDocument.ID));

            // Nothing happens when the active document has no view model, for example one that
            // TryCreate turned down.
            if (documentVm != null)
            {
                documentVm.ToggleAnchorWindow(ViewHelpers.eAnchorWindowType.Application, null);
            }
        }
        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Open About window
        /// </summary>
        //---------------------------------------------------------------------------------------
        public void OnActionOpenAbout() 
        {
            var aboutWindow = new WindowAbout();

            // ShowDialog blocks until the About window is closed.
            aboutWindow.ShowDialog();
        }
        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Open Help file
        /// </summary>
        //---------------------------------------------------------------------------------------
        public void OnActionOpenHelp()
        {
            try
            {
                // The help file is named relative to the working location; any failure to open it
                // is ignored.
                System.Windows.Forms.Help.ShowHelp(null, "VisBingMaps.chm");
            }
            catch (Exception)
            {
                return;
            }
        }

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Create Ribbon Object
        /// </summary>
        //---------------------------------------------------------------------------------------
        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // Kept in the field so AddInRibbon returns the same instance Office received.
            _AddInRibbon = new Ribbon(this);
            return _AddInRibbon;
        }

        /// <summary>
        /// Sets the AppInfo structure
        /// </summary>
        internal void SetAppInfo()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                //  Get (Namespace) and assembly attributes from AssemblyInfo
                // Indexing [0] throws if an attribute is missing. The catch then only logs, and
                // the properties assigned after the failing line keep their earlier values.
                AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0];
                AssemblyProductAttribute productAttribute = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]);
                AssemblyCopyrightAttribute copyrightAttribute = (AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0];
                AssemblyCompanyAttribute companyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
                AssemblyDescriptionAttribute descriptionAttribute = (AssemblyDescriptionAttribute)assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
                AssemblyFileVersionAttribute fileVersionAttribute = (AssemblyFileVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0];
                AssemblyTrademarkAttribute trademarkAttribute = (AssemblyTrademarkAttribute)assembly.GetCustomAttributes(typeof(AssemblyTrademarkAttribute), false)[0];

                // The namespace comes from this type rather than from the assembly attributes.
                Namespace = GetType().Namespace;
                Title = titleAttribute.Title;
                Product = productAttribute.Product;
                Copyright = copyrightAttribute.Copyright;
                Company = companyAttribute.Company;
                Description = descriptionAttribute.Description;
                Trademark = trademarkAttribute.Trademark;
                FileVersion = fileVersionAttribute.Version;

                //  Format the version as 2 places    
                string[] versionParts = FileVersion.Split('.');
                Version = $"{versionParts[0]}.{Convert.ToInt32(versionParts[1]).ToString("00")}.{Convert.ToInt32(versionParts[2]).ToString("00")}";

                //  Release Update to match codebase timestamp
                Uri codeBaseUri = new Uri(assembly.CodeBase);
                // CodeBase is a file URI; LocalPath turns it into a filesystem path so the file's
                // last write time can stand as the release date.
                FileInfo fi = new FileInfo(codeBaseUri.LocalPath);
                ReleaseDate = fi.LastWriteTime;
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ThisAddin.SetAppInfo", ex));
            }
        }

        internal void SetVisioInfo()
        {
            try
            {
                //  Set the Visio version
                VisioDwgVer = RegistryHelpers.GetVisioDrawingCurrentVersion();
                // An empty drawing version ends the lookup, leaving every later property unset; a
                // null one throws on Length and is logged.
                if (VisioDwgVer.Length.Equals(0)) return;

                // Each lookup feeds the next: the class ID gives platform and exe path, the exe
                // path gives both version strings, and platform plus version give the key for the
                // app settings.
                VisioClassId = RegistryHelpers.GetVisioClassID(VisioDwgVer);
                VisioPlatform = RegistryHelpers.GetVisioPlatform(VisioClassId);
                VisioExePath = RegistryHelpers.GetVisioExe(VisioClassId);
                VisioVersion = RegistryHelpers.GetVisioVersion(VisioExePath);
                VisioFullVersion = RegistryHelpers.GetVisioFullVersion(VisioExePath);
                VisioKeyName = RegistryHelpers.GetVisioKeyName(VisioPlatform, VisioVersion);
                OfficeIsC2R = RegistryHelpers.GetOfficeIsC2R();
                // The remaining settings are read under that key; an exception at any step is
                // logged and leaves the properties after it unset.
                VisioLicenseCache = RegistryHelpers.GetVisioAppSetting(VisioPlatform, VisioKeyName, "LicenseCache");
                VisioStencilPath = RegistryHelpers.GetVisioAppSetting(VisioPlatform, VisioKeyName, "StencilPath");
                VisioStencilDisplayMode = RegistryHelpers.GetVisioAppSetting(VisioPlatform, VisioKeyName, "StencilDisplayMode");
                VisioTemplatePath = RegistryHelpers.GetVisioAppSetting(VisioPlatform, VisioKeyName, "TemplatePath");
                VisioPersonalTemplates = RegistryHelpers.GetVisioAppSetting(VisioPlatform, VisioKeyName, "PersonalTemplates");
                VisioMyShapesPath = RegistryHelpers.GetVisioAppSetting(VisioPlatform, VisioKeyName, "MyShapesPath");
                OfficeC2RCulture = RegistryHelpers.GetOfficeC2RSetting("ClientCulture");
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ThisAddin.SetVisioInfo", ex));

            }
        }

        public void ConnectEvents()
        {
            if (eventsApplication == null)
            {
                return;
            }

            // Refills the full code list before advising, so the list matches what
            // DisconnectEvents will later look for.
            FillEventsList();

            // Advises every code to the shared sink, as ConnectBasicEvents does for the basic
            // list.
            lstEventCodes.ForEach(evtCode => 
                eventsApplication.AddAdvise(evtCode, eventHandler, "", ""));
        }
        public void EnableEvents()
        {
            if (eventsApplication == null)
            {
                return;
            }

            // Walks every event on the application's list, including those advised at startup, and
            // switches on any that are off.
            foreach (VisioEvent visioEvent in eventsApplication)
            {
                // Ignore problematic events
                if (visioEvent.Event.Equals((short)4352) ||
                   visioEvent.Event.Equals((short)2) ||
                   visioEvent.Event.Equals((short)1) ||
                   visioEvent.Event.Equals((short)7) ||
                   visioEvent.Event.Equals((short)8) ||
                   visioEvent.Event.Equals((short)(VisEventCodes.visEvtDel + (int)VisEventCodes.visEvtDoc)))
                {
                    // The skipped codes include 2, 1, 7 and 8 from the basic list and 4352 from
                    // the full list, so their enabled state is left as it is.
                    continue;
                }

                // Enabled uses COM boolean values: 0 for off and -1 for on.
                if (visioEvent.Enabled == 0)
                {
                    visioEvent.Enabled = -1;
                }
            }
        }
        public void DisconnectEvents()
        {
            if (eventsApplication == null)
            {
                return;
            }

            // Errors are logged rather than rethrown, since this also runs during shutdown.
            try
            {
                //Find Event IDs that we've registered
                List<int> eventIDstoRemove = new List<int>();

                // Matches by event code, so every entry on the application's list with a code from
                // lstEventCodes is chosen whoever added it; basic codes not in that list stay.
                foreach (VisioEvent evt in Globals.ThisAddIn.Application.EventList)
                {
                    if (lstEventCodes.Contains(evt.Event))
                    {
                        // IDs are collected first and deleted afterwards so the list being
                        // enumerated is not changed mid-loop.
                        eventIDstoRemove.Add(evt.ID);
                    }
                }

                //Remove the events that were registered
                //Visio does not offer an "Advise" that doesn't specify the arguments and hence deregistration isn't possible
                foreach (int id in eventIDstoRemove)
                {
                    // Each event is looked up again by its ID and deleted from the application's
                    // list.
                    Globals.ThisAddIn.Application.EventList.ItemFromID[id].Delete();
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ThisAddin.DisconnectEvents", ex));
            }
        }
        public void DisableEvents()
        {
            if (eventsApplication == null)
            {
                return;
            }

            foreach (VisioEvent visioEvent in eventsApplication)
            {
                
                // Each event gets its own try, so one failing event does not stop the rest from
                // being switched off.
                try
                {
                    // Ignore problematic events
                    if (visioEvent.Event.Equals((short)4352) ||
                                       visioEvent.Event.Equals((short)2) ||
                                       visioEvent.Event.Equals((short)1) ||
                                       visioEvent.Event.Equals((short)7) ||
                                       visioEvent.Event.Equals((short)8) ||
                                       visioEvent.Event.Equals((short)(VisEventCodes.visEvtDel + (int)VisEventCodes.visEvtDoc)))
                    {
                        continue;
                    }

                    // Only events that are on (-1) are switched off; the skipped codes keep their
                    // state, matching EnableEvents.
                    if (visioEvent.Enabled == -1)
                    {
                        visioEvent.Enabled = 0;
                    }
                }
                catch (Exception)
                {
                    continue;
                }

            }
        }

        internal bool RegisterVisioDocument(Microsoft.Office.Interop.Visio.Document subjectDocument)
        {
            try
            {
                // Returns false for a null or invalid document and after any logged error; true
                // otherwise, including when the document was already registered.
                if (subjectDocument == null) return false;
                if (!VisioHelpers.IsValidDoc(subjectDocument)) return false;


                //  ConnectEvents if they aren't already

                if (AppVm.DocumentVms.Count.Equals(0))
                {
                    // The full event set is connected and enabled only while AppVm.DocumentVms is
                    // empty, that is, for the first document.
                    ConnectEvents();
                    EnableEvents();
                }

                //  Add the document if it isn't registered 

                if (!AppVm.DocumentVms.Any(d => d.ID.Equals(subjectDocument.ID)))
                {
                    // A document already in AppVm.DocumentVms is left alone; otherwise it gets a
                    // view model and a drawing wrapper, the indexer replacing any wrapper stored
                    // under the same ID.
                    AppVm.AddDocument(subjectDocument);
                    drawings[subjectDocument.ID] = new nicDrawing(subjectDocument);
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ThisAddin.RegisterVisioDocument", ex));
                return false;
            }
            return true;
        }
        internal bool UnRegisterVisioDocument(Microsoft.Office.Interop.Visio.Document subjectDocument)
        {
            try
            {
                if (subjectDocument == null) return false;
                if (!VisioHelpers.IsValidDoc(subjectDocument)) return false;

                //  Remove the document

                if (subjectDocument != null && VisioHelpers.IsValidDoc(subjectDocument))
                    if (AppVm.DocumentVms.Any(d => d.ID.Equals(subjectDocument.ID)))
                    {
                        // The view model is removed only when one exists for this ID.
                        AppVm.RemoveDocument(subjectDocument);
                    }

                // The wrapper is disposed before its entry is removed, so the dictionary does not
                // keep a disposed wrapper.
                if (drawings.TryGetValue(subjectDocument.ID, out nicDrawing drawing))
                {
                    drawing.Dispose();
                    drawings.Remove(subjectDocument.ID);
                }

                //  DisconnectEvents if there are no documents
                if (AppVm.DocumentVms.Count.Equals(0))
                {
                    // Once no view models remain, the full event set is deleted and remaining
                    // events are switched off; the next registration connects them again.
                    DisconnectEvents();
                    DisableEvents();
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ThisAddin.UnRegisterVisioDocument", ex));
                return false;
            }
            return true;
        }

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Toggle AVT floating window
        /// </summary>
        //---------------------------------------------------------------------------------------
        public void OnActionToggleAVTWindow()
        {
            //  Retrieve VM for the current document
            DocumentVm documentVm = AppVm.GetDocumentVm(this.Application.ActiveDocument.ID);
            // Looks up through AppVm.GetDocumentVm; a missing view model leaves the window as it
            // is.
            if (documentVm != null)
            {
                documentVm.ToggleAnchorWindow(ViewHelpers.eAnchorWindowType.Application, null);
            }
        }

        /// <summary>
        /// Launches the Settings window
        /// </summary>
        public void OnActionOpenSettings()
        {
        }

        public void OnActionRunReport1()
        {
            // Runs the summary report definition by its fixed name through RunReport's checks.
            RunReport("Peltelin BoM Summary");
        }

        public void OnActionRunReport2()
        {
            // Runs the detailed report definition by its fixed name through RunReport's checks.
            RunReport("Peltelin BoM");
        }

        /// <summary>
        /// checks if the current document is a valid peltelin drawing
        /// </summary>
        /// <returns></returns>
        public bool IsAVTDrawingActive()
        {
            // TryGetValue returns true when the document is tracked.
            bool isTracked = Documents.TryGetValue(Globals.ThisAddIn.Application.ActiveDocument.ID, out DocumentVm dvm);
            // True only when the active document is tracked in Documents and also passes the
            // validity check.
            bool isValidVisioDoc = VisioHelpers.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);

            return isTracked && isValidVisioDoc;
        }

        /// <summary>
        /// Checks if a specific report is available on the current document
        /// </summary>
        /// <param name="rptName"></param>
        /// <returns></returns>
        public bool ReportExists(string rptName)
        {
            // Report definitions are read from the User section of the document sheet, one row at
            // a time.
            short rows = Application.ActiveDocument.DocumentSheet.RowCount[(short)VisSectionIndices.visSectionUser];

            for (int row = 0; row < rows; row++)
            {
                // if its a report property
                if (Application.ActiveDocument.DocumentSheet.CellsSRC[(short)VisSectionIndices.visSectionUser, (short)row, (short)VisCellIndices.visUserValue].RowNameU.StartsWith("visPropRpt"))
                {
                    // get xml from value
                    string xml = Application.ActiveDocument.DocumentSheet.CellsSRC[(short)VisSectionIndices.visSectionUser, (short)row, (short)VisCellIndices.visUserValue].get_ResultStr("");
                    // create reader from string
                    XmlDocument doc = new XmlDocument();
                    // The cell holds XML; LoadXml throws on malformed content and that exception
                    // leaves this method.
                    doc.LoadXml(xml);
                    XmlElement root = doc.DocumentElement;
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    // Binds a prefix to the root's namespace so the XPath can match Name elements
                    // that sit in a default namespace.
                    nsmgr.AddNamespace("nm", root.NamespaceURI);
                    // Takes the first Name element anywhere below the root.
                    XmlNode name = root.SelectSingleNode("descendant::nm:Name", nsmgr);
                    Console.WriteLine(name?.InnerXml);
                    // Compares with case-sensitive ordinal equality; the first matching row ends
                    // the scan.
                    if (name != null && rptName == name.InnerText) return true;
                }
            }
            // False when no row holds a definition with that name, including when the section has
            // no rows.
            return false;
        }

        /// <summary>
        /// find the visio reporting addon
        /// </summary>
        /// <returns></returns>
        private Addon GetReportAddon()
        {
            //  Find the Visio reporting add-on.

            foreach (Microsoft.Office.Interop.Visio.Addon addon in Application.Addons)
            {
                // Compares the universal name, so the match does not depend on Visio's UI
                // language; the first match is returned and null if none.
                if (addon.NameU == "VisRpt")
                    return addon;
            }
            //  Couldn't find it.

            return null;
        }

        private void RunReport(string reportName)
        {
            // Without an active document the same message as for an untracked document is shown.
            if (Application.ActiveDocument == null)
            {
                System.Windows.Forms.MessageBox.Show("This report is for use with Peltelin Visio Template based drawings only", "MellaLor",
                        System.Windows.Forms.MessageBoxButtons.OK);
                return;
            }
            try
            {
                // Only documents known to AppVm may run reports.
                var document = AppVm.GetDocument(Application.ActiveDocument.ID);
                if (document != null)
                {
                    Addon reportAddon = GetReportAddon();
                    // Three outcomes: no reporting add-on, a matching definition run with its name
                    // quoted in an argument such as /rptDefName="X", or a message naming the
                    // missing definition.
                    if (reportAddon == null)
                        System.Windows.Forms.MessageBox.Show("The Visio reports add-on is not installed", "MellaLor",
                            System.Windows.Forms.MessageBoxButtons.OK);
                    else if (ReportExists(reportName))
                        reportAddon.Run("/rptDefName=\"" + reportName + "\"");
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(reportName + " report definition is missing", "MellaLor",
                            System.Windows.Forms.MessageBoxButtons.OK);
                        return;
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("This report is for use with Peltelin Visio Template based drawings only", "MellaLor",
                        System.Windows.Forms.MessageBoxButtons.OK);
                }
            }
            catch (COMException ex)
            {
                // Only COM errors are logged here; other exceptions reach the caller.
                Flogger.WriteError(Flogger.GetFlogDetail("ThisAddin.RunReport", ex));
                return;
            }
        }


        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            // Called from FinishInitialization in the designer part, so both handlers are attached
            // before OnStartup raises Startup.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
		#endregion
    }
}
