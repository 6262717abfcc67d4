/*
 * Wraps one Visio document as a bindable view model. It builds a PageVm for each foreground page,
 * tracks the active and selected page, and totals the products on those pages' shapes into a
 * summary keyed by part number. Calls into the Visio object model go through
 * VisioThreadInvoker.Invoke. It also manages one docked add-on window for the Application window
 * type: an AddonWindowWrapper hosting a FormAnchor, which is created on demand, shown or toggled,
 * and unhooked when Visio reports it terminated. Construction registers the instance as the
 * ApplicationVm's active document, and Close removes the anchor window before disposing the pages
 * and releasing the COM document.
 */
using MellaLor.Logging;
using MellaLor.Model;
using MellaLor.UI;
using MellaLor.Util;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Office.Interop.Visio;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;

namespace MellaLor.ViewModel
{
    public class DocumentVm : ObservableObject, IDisposable
    {
        /// <summary>
        /// Set once Dispose(bool) has run. After that, further Dispose calls return at once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// COM reference to the Visio document. Dispose(true) releases it with
        /// Marshal.ReleaseComObject and then clears it.
        /// </summary>
        private Microsoft.Office.Interop.Visio.Document _document;
        private ObservableCollection<ProductSummaryItem> _productSummary = new ObservableCollection<ProductSummaryItem>();
        private PageVm _activePageVm;
        private PageVm _selectedPageVm;
        private bool _isExpanded = true;
        private ApplicationVm? _ApplicationVm;
        private GridLength _AppPanelWidth;
        private GridLength _AppPanelHeight;
        private ObservableCollection<PageVm> _pageVms = new ObservableCollection<PageVm>();
        private bool _isSelected;
        /// <summary>
        /// The only wrapper slot this class tracks. SetAddonWindowWrapper fills it, and
        /// CleanupAnchorWindow and AnchorWindowClosed clear it. GetAddonWindowWrapper returns it
        /// for the Application type and null for every other type.
        /// </summary>
        private AddonWindowWrapper? _AnchorWindowApp;

        /// <summary>
        /// With no ApplicationVm, Initialize registers nothing. Document stays null, so ID reads -1
        /// and DisplayName reads "Unnamed Document".
        /// </summary>
        public DocumentVm()
        {
            Initialize();
        }

        public DocumentVm(ApplicationVm appVm)
        {
            // The ApplicationVm must be assigned before Initialize, because Initialize reads it to
            // register this instance as the active document.
            ApplicationVm = appVm;
            Initialize();
        }

        public DocumentVm(ApplicationVm appVm, Microsoft.Office.Interop.Visio.Document document)
        {
            ApplicationVm = appVm;
            Document = document;
            Initialize();
            ApplicationVm.ActiveDocumentVm = this;
            // Pages are loaded only when a document was supplied. Otherwise PageVms stays an empty
            // collection.
            if (Document != null)
            {
                // Page enumeration touches COM objects, so it runs inside the invoker together
                // with the active-page lookup.
                VisioThreadInvoker.Invoke(() =>
                {
                    foreach (Page page in document.Pages)
                    {
                        // Only foreground pages get a PageVm. Background pages are skipped.
                        if (page.Type == (short)VisPageTypes.visTypeForeground)
                        {
                            PageVms.Add(new PageVm(this, page));
                        }
                    }

                    // Visio can have no active page, and then ActivePageVm is left null.
                    if (document.Application.ActivePage != null)
                    {
                        // The application's active page is matched by ID against this document's
                        // PageVms. If no PageVm has that ID, ActivePageVm stays unset.
                        if (PageVms.Any(p => p.ID.Equals(document.Application.ActivePage.ID)))
                        {
                            ActivePageVm = PageVms.First(p => p.ID.Equals(document.Application.ActivePage.ID));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Passes false, so the finalizer only sets _disposed. It touches neither the page models
        /// nor the COM document.
        /// </summary>
        ~DocumentVm()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Full cleanup has already run, so the finalizer is not needed for this instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed state and the COM document reference are released only when disposing is true,
        /// never on the finalizer thread. The _disposed flag makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // Writes the field directly, dropping the back-reference to the application model.
                _ApplicationVm = null;
                // The loop walks a ToList snapshot, so changes made to PageVms while pages are
                // disposed cannot break the enumeration.
                if (PageVms != null)
                {
                    // Dispose the page view models in the collection
                    foreach (PageVm? pageVm in PageVms.ToList())
                    {
                        if (pageVm != null)
                        {
                            // Each page's link back to this document is cleared before the page is
                            // disposed.
                            pageVm.DocumentVm = null;
                            pageVm.Dispose();
                        }
                    }
                    // After disposal PageVms is null. RefreshPageVms and
                    // UpdateProductSummaryForDocument enumerate it, so they must not be called on
                    // a disposed instance.
                    PageVms = null;
                }
                ActivePageVm = null; // The underlying Page object should be disposed of elsewhere if needed
            }

            if (disposing && _document != null)
            {
                // Releases this wrapper's reference to the COM document. The field is then nulled,
                // so a second release cannot happen even without the _disposed guard.
                Marshal.ReleaseComObject(_document);
                _document = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Registers this instance as the application's active document whenever an ApplicationVm
        /// is present. Both constructors that take one go through here.
        /// </summary>
        private void Initialize()
        {
            if (ApplicationVm != null)
            {
                ApplicationVm.ActiveDocumentVm = this;
            }
        }
        /// <summary>
        /// The anchor window is cleaned up first, while its event handlers still point at a live
        /// instance, and then everything else is disposed. Any exception is logged and not
        /// rethrown, so callers never see Close fail.
        /// </summary>
        public void Close()
        {
            try
            {
                CleanupAllAnchorWindows();
                Dispose();
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.Close", ex));
            }
        }

        /// <summary>
        /// Returns -1 when no document is attached. IsAnchorWindowOpen uses ID &gt;= 0 as its guard
        /// before scanning windows.
        /// </summary>
        public int ID
        {
            get { return Document?.ID ?? -1; }
        }
        /// <summary>
        /// Falls back to "Unnamed Document" when there is no document or when reading Name throws.
        /// The error is logged rather than passed to the binding.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string name = "Unnamed Document";
                try
                {
                    if (Document != null)
                    {
                        name = Document.Name;
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.DisplayName", ex));
                }

                return name;
            }
        }
        public Microsoft.Office.Interop.Visio.Document Document
        {
            get => _document;
            set => SetProperty(ref _document, value);
        }
        public PageVm ActivePageVm
        {
            get => _activePageVm;
            set => SetProperty(ref _activePageVm, value);
        }
        public PageVm SelectedPageVm
        {
            get => _selectedPageVm;
            set => SetProperty(ref _selectedPageVm, value);
        }
        public ApplicationVm? ApplicationVm
        {
            get => _ApplicationVm;
            set => SetProperty(ref _ApplicationVm, value);
        }
        public GridLength AppPanelWidth
        {
            get => _AppPanelWidth;
            set => SetProperty(ref _AppPanelWidth, value);
        }
        public GridLength AppPanelHeight
        {
            get => _AppPanelHeight;
            set => SetProperty(ref _AppPanelHeight, value);
        }
        public ObservableCollection<ProductSummaryItem> ProductSummary
        {
            get => _productSummary;
            set => SetProperty(ref _productSummary, value);
        }
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public ObservableCollection<PageVm> PageVms
        {
            get => _pageVms;
            set => SetProperty(ref _pageVms, value);
        }

        /// <summary>
        /// Clears PageVms and rebuilds it from the document's foreground pages, then re-selects the
        /// active page by ID. The whole pass runs inside the invoker, and any exception is logged
        /// and swallowed.
        /// </summary>
        public void RefreshPageVms()
        {
            try
            {
                VisioThreadInvoker.Invoke(() =>
                {
                    PageVms.Clear();
                    foreach (Page page in Document.Pages)
                    {
                        if (page.Type == (short)VisPageTypes.visTypeForeground)
                        {
                            if (PageVms.Any(p => p.ID.Equals(page.ID)))
                            {
                                PageVms.First(p => p.ID.Equals(page.ID)).RefreshShapes();
                            }
                            else
                            {
                                PageVms.Add(new PageVm(this, page));
                            }
                        }
                    }

                    // If the application's active page has no matching PageVm here, ActivePageVm
                    // keeps whatever value it had before the refresh.
                    if (Document.Application.ActivePage != null)
                    {
                        if (PageVms.Any(p => p.ID.Equals(Document.Application.ActivePage.ID)))
                        {
                            ActivePageVm = PageVms.First(p => p.ID.Equals(Document.Application.ActivePage.ID));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.RefreshPageVms", ex));
            }
        }
        /// <summary>
        /// Reports whether this document's anchor window of the given type is visible. It scans
        /// every Visio window whose document ID equals ID, and the child windows of each. A child
        /// window matches when its caption equals either the plain title or the merge title for the
        /// type, and isOpen takes that child's Visible value. The result is false when nothing
        /// matches, when ID is -1, or when an error is logged.
        /// </summary>
        public bool IsAnchorWindowOpen(ViewHelpers.eAnchorWindowType windowType)
        {
            bool isOpen = false;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    if (ID >= 0)
                    {
                        foreach (Microsoft.Office.Interop.Visio.Window window in ApplicationVm.Application.Windows)
                        {
                            if (window.Document.ID == ID)
                            {
                                foreach (Microsoft.Office.Interop.Visio.Window childWindow in window.Windows)
                                {
                                    if (childWindow.Caption == ViewHelpers.GetAppTitle(windowType))
                                    {
                                        isOpen = childWindow.Visible;
                                        // This break leaves only the child-window loop. If the
                                        // document has several windows, a match found in a later
                                        // one overwrites isOpen.
                                        break;
                                    }
                                    if (childWindow.Caption == ViewHelpers.GetAppMergeTitle(windowType))
                                    {
                                        isOpen = childWindow.Visible;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.IsAnchorWindowOpen", ex));
                }
            });
            return isOpen;
        }
        /// <summary>
        /// Shows, hides or toggles the anchor window for the type. With no wrapper, or a wrapper
        /// that has no VisioWindow, a new window is built and shown, and the visibility argument is
        /// not consulted. Otherwise a null visibility flips Visible, for example true to false, and
        /// true or false sets it directly. Whenever the window ends up visible, its desired state
        /// is applied again and it is activated.
        /// </summary>
        public void ToggleAnchorWindow(ViewHelpers.eAnchorWindowType windowType, bool? visibility = null)
        {
            AddonWindowWrapper addonWindowWrapper;
            try
            {
                addonWindowWrapper = GetAddonWindowWrapper(windowType);

                VisioThreadInvoker.Invoke(() =>
                {
                    try
                    {
                        if (addonWindowWrapper == null || addonWindowWrapper.VisioWindow == null)
                        {
                            // The return value lands only in the local variable.
                            // SetAddonWindowWrapper has already stored the new wrapper in the
                            // _AnchorWindowApp field.
                            addonWindowWrapper = SetAnchorWindow(addonWindowWrapper, windowType);
                        }
                        else
                        {
                            if (!visibility.HasValue)
                            {
                                addonWindowWrapper.Visible = !addonWindowWrapper.Visible; // Toggle visibility
                            }
                            else
                            {
                                addonWindowWrapper.Visible = visibility.Value;
                            }
                            if (addonWindowWrapper.Visible)
                            {
                                var desiredPosition = GetDesiredWindowPosition(windowType);
                                addonWindowWrapper.WindowState = desiredPosition;
                                addonWindowWrapper.Activate();
                                // A bit test against the combined state flags, so MaximizeWindow
                                // runs only when the maximized flag is part of the desired state.
                                if ((desiredPosition & VisWindowStates.visWSMaximized) == VisWindowStates.visWSMaximized)
                                {
                                    addonWindowWrapper.MaximizeWindow();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.ToggleAnchorWindow", ex));
                    }
                });
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.ToggleAnchorWindow", ex));
            }
        }
        /// <summary>
        /// Builds a fresh wrapper through SetAddonWindowWrapper, which also cleans up any previous
        /// one, so the incoming anchorWindow value is discarded. It hosts a new FormAnchor bound to
        /// this document and window type, then docks the wrapper to the first drawing window of
        /// this document. On any exception it logs and returns null.
        /// </summary>
        private AddonWindowWrapper? SetAnchorWindow(AddonWindowWrapper? anchorWindow, ViewHelpers.eAnchorWindowType windowType)
        {
            try
            {
                int iLeft = 0;
                int iTop = 0;
                // Initial position 0,0 and size 630 by 500, passed to ShowWindow along with the
                // desired window state.
                int iWidth = 630;
                int iHeight = 500;

                // Only the Application type yields a wrapper here. For any other type the next
                // line throws, and the method logs the error and returns null.
                anchorWindow = SetAddonWindowWrapper(windowType);
                anchorWindow.FormToShow = new FormAnchor();
                ((FormAnchor)anchorWindow.FormToShow).SetDocument(this, windowType);
                var windowState = GetDesiredWindowPosition(windowType);
                foreach (Microsoft.Office.Interop.Visio.Window window in ApplicationVm.Application.Windows)
                {
                    // Only a drawing window of this same document is used as the parent. The
                    // Terminate, WindowChanged and WindowActivated handlers are attached only when
                    // such a window is found.
                    if (window.Type == (short)Microsoft.Office.Interop.Visio.VisWinTypes.visDrawing && window.Document.ID == ID)
                    {
                        var sWindowTitle = ViewHelpers.GetAppTitle(windowType);
                        anchorWindow.ShowWindow(window, sWindowTitle, ViewHelpers.GetAppMergeTitle(windowType), ViewHelpers.GetCustomMergeId(windowType), (int)windowState, iLeft, iTop, iWidth, iHeight);
                        anchorWindow.Terminate += AnchorWindowClosed;
                        anchorWindow.WindowChanged += AnchorWindowChanged;
                        anchorWindow.WindowActivated += AnchorWindowActivated;
                        break;
                    }
                }
                // Runs even if no matching drawing window was found, in which case ShowWindow was
                // never called.
                anchorWindow.MaximizeWindow();
                anchorWindow.Visible = true;
                return anchorWindow;
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.SetAnchorWindow", ex));
                return null;
            }
        }
        /// <summary>
        /// Works like ToggleAnchorWindow except that the window always becomes visible. In the
        /// maximized case it also resets the caption from GetAppWindowCaption after maximizing.
        /// </summary>
        public void MaximizeAnchorWindow(ViewHelpers.eAnchorWindowType windowType)
        {
            try
            {
                AddonWindowWrapper addonWindowWrapper = GetAddonWindowWrapper(windowType);
                try
                {
                    if (addonWindowWrapper == null || addonWindowWrapper.VisioWindow == null)
                    {
                        addonWindowWrapper = SetAnchorWindow(addonWindowWrapper, windowType);
                        addonWindowWrapper.Visible = true;
                    }
                    else
                    {
                        addonWindowWrapper.Visible = true;
                        if (addonWindowWrapper.Visible)
                        {
                            var desiredPosition = GetDesiredWindowPosition(windowType);
                            addonWindowWrapper.WindowState = desiredPosition;
                            addonWindowWrapper.Activate();
                            if ((desiredPosition & VisWindowStates.visWSMaximized) == VisWindowStates.visWSMaximized)
                            {
                                addonWindowWrapper.MaximizeWindow();
                                addonWindowWrapper.WindowCaption = addonWindowWrapper.GetAppWindowCaption();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.MaximizeAnchorWindow", ex));
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.MaximizeAnchorWindow", ex));
            }
        }
        /// <summary>
        /// Builds the Visio window state from flag values. As written, every window type gets the
        /// same combination: maximized, docked top and one further bit.
        /// </summary>
        private VisWindowStates GetDesiredWindowPosition(ViewHelpers.eAnchorWindowType windowType)
        {
            VisWindowStates windowState = VisWindowStates.visWSMaximized | VisWindowStates.visWSDockedTop | (VisWindowStates)0x08000000;
            if (windowType.Equals(ViewHelpers.eAnchorWindowType.Application))
            {
                windowState = VisWindowStates.visWSMaximized | VisWindowStates.visWSDockedTop | (VisWindowStates)0x08000000;
            }
            return windowState;
        }
        /// <summary>
        /// Kept out of XmlSerializer output, and read-only, because only SetAddonWindowWrapper and
        /// the cleanup paths change the field.
        /// </summary>
        [XmlIgnore]
        public AddonWindowWrapper? AnchorWindowApp { get => _AnchorWindowApp; }
        public AddonWindowWrapper? GetAddonWindowWrapper(ViewHelpers.eAnchorWindowType windowType)
        {
            switch (windowType)
            {
                case ViewHelpers.eAnchorWindowType.Application:
                    return _AnchorWindowApp;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Inside the invoker, any existing Application wrapper is cleaned up before its
        /// replacement is stored, so at most one is tracked at a time. Any other window type
        /// returns null and leaves state unchanged.
        /// </summary>
        public AddonWindowWrapper? SetAddonWindowWrapper(ViewHelpers.eAnchorWindowType windowType)
        {
            AddonWindowWrapper? addonWindowWrapper = null;
            VisioThreadInvoker.Invoke(() =>
            {
                switch (windowType)
                {
                    case ViewHelpers.eAnchorWindowType.Application:
                        CleanupAnchorWindow(ref _AnchorWindowApp);
                        _AnchorWindowApp = new AddonWindowWrapper();
                        addonWindowWrapper = _AnchorWindowApp;
                        break;
                }
            });
            return addonWindowWrapper;
        }
        /// <summary>
        /// Called from Close. It covers the one wrapper slot this class keeps, and logs any failure
        /// instead of throwing.
        /// </summary>
        private void CleanupAllAnchorWindows()
        {
            try
            {
                CleanupAnchorWindow(ref _AnchorWindowApp);
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.CleanupAllAnchorWindows", ex));
            }
        }
        /// <summary>
        /// Takes the field by ref so it can null the field itself. It detaches the changed and
        /// activated handlers and disposes the wrapper if it implements IDisposable. If either step
        /// throws, the error is logged and the field keeps its old reference, because the nulling
        /// comes after them.
        /// </summary>
        private void CleanupAnchorWindow(ref AddonWindowWrapper? anchorWindow)
        {
            if (anchorWindow != null)
            {
                try
                {
                    // Unsubscribe from event handlers to prevent memory leaks
                    anchorWindow.WindowChanged -= AnchorWindowChanged;
                    anchorWindow.WindowActivated -= AnchorWindowActivated;

                    // Invoke cleanup method
                    if (anchorWindow is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }

                    // Nullify the field
                    anchorWindow = null;
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.CleanupAnchorWindow", ex));
                }
            }
        }
        /// <summary>
        /// Terminate handler. It detaches all three handlers from the closing wrapper. The field is
        /// cleared only when it still holds that same instance, so a newer wrapper created in the
        /// meantime is not dropped.
        /// </summary>
        private void AnchorWindowClosed(object sender)
        {
            try
            {
                AddonWindowWrapper? visioWindowWrapper = sender as AddonWindowWrapper;
                if (visioWindowWrapper != null)
                {
                    visioWindowWrapper.Terminate -= AnchorWindowClosed;          // Unsubscribe from the event
                    visioWindowWrapper.WindowChanged -= AnchorWindowChanged;
                    visioWindowWrapper.WindowActivated -= AnchorWindowActivated;
                    if (ReferenceEquals(_AnchorWindowApp, visioWindowWrapper))
                    {
                        _AnchorWindowApp = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.AnchorWindowClosed", ex));
            }
        }
        private void AnchorWindowChanged(Microsoft.Office.Interop.Visio.Window visioWindow)
        {
        }
        private void AnchorWindowActivated(Microsoft.Office.Interop.Visio.Window visioWindow)
        {
        }
        /// <summary>
        /// Finds the Visio master for a product. It returns null at once if the product or its
        /// Master is null. Among this document's docked stencils it looks for one whose Name equals
        /// the product's stencil name, with a case-sensitive match. In that stencil it takes the
        /// first master whose Name or NameU equals the master name, ignoring case. It returns null
        /// when nothing matches or an error is logged.
        /// </summary>
        internal Master SelectMasterByProduct(nicProduct selectedProduct)
        {
            if (selectedProduct == null || selectedProduct.Master == null) return null;

            Master foundMaster = null;

            try
            {
                VisioThreadInvoker.Invoke(() =>
                {
                    foreach (Microsoft.Office.Interop.Visio.Document stencil in VisioHelpers.GetDockedStencils(this.Document))
                    {
                        if (stencil.Name.Equals(selectedProduct.Master.Stencil.StencilName))
                        {
                            try
                            {
                                // MasterExists is checked first. When it says the master is
                                // absent, only a diagnostic entry is written and no masters are
                                // scanned.
                                if (VisioHelpers.MasterExists(stencil, selectedProduct.Master.Name))
                                {
                                    foreach (Master m in stencil.Masters)
                                    {
                                        if (m.Name.Equals(selectedProduct.Master.Name, StringComparison.OrdinalIgnoreCase) || m.NameU.Equals(selectedProduct.Master.Name, StringComparison.OrdinalIgnoreCase))
                                        {
                                            foundMaster = m;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"DocumentVm.SelectMasterByProduct - Master {selectedProduct.Master.Name} not found in stencil {stencil.Name}"));
                                }
                            }
                            catch (Exception ex)
                            {
                                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.SelectMasterByProduct - Select Master", ex));
                            }
                            // The search stops at the first stencil whose name matches, whether or
                            // not a master was found there. Later stencils with the same name are
                            // never examined.
                            break;
                        }

                        if (foundMaster != null) break;
                    }
                });
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("DocumentVm.SelectMasterByProduct", ex));
            }

            return foundMaster;
        }

        /// <summary>
        /// Rebuilds ProductSummary from the given shapes. It clears the summary first, so a null
        /// argument leaves it empty. Shapes without a product are dropped and the rest are grouped
        /// by part number. Quantity is the shape count, and the descriptive fields come from the
        /// first shape in each group. For example, parts P2, P2 and P1 give rows P1 with quantity 1
        /// and P2 with quantity 2, sorted by part number.
        /// </summary>
        public void UpdateProductSummary(IEnumerable<ShapeVm> shapeVms)
        {
            ProductSummary.Clear();
            if (shapeVms == null) return;
            var productSummaryList = shapeVms
                .Where(s => s.Product != null)
                .GroupBy(s => s.Product.PartNumber)
                .Select(g => new ProductSummaryItem
                {
                    Quantity = g.Count(),
                    PartNumber = g.First().Product.PartNumber,
                    Description = g.First().Product.Description,
                    ProductLine = g.First().Product.Master?.ProductLine ?? "",
                    Range = g.First().Product.Master?.Range ?? "",
                    MasterName = g.First().Product.Master?.Name ?? "",
                    Manufacturer = g.First().Product.Master?.Manufacturer ?? ""
                })
                .OrderBy(p => p.PartNumber);

            // The LINQ query is deferred and runs here, after the Clear above, and each row raises
            // its own collection-change notification.
            foreach (var item in productSummaryList)
            {
                ProductSummary.Add(item);
            }
        }
        /// <summary>
        /// Summarises every shape on every page of this document in one pass. PageVms must not be
        /// null, which rules out calling this after Dispose.
        /// </summary>
        public void UpdateProductSummaryForDocument()
        {
            var allShapeVms = PageVms.SelectMany(p => p.ShapeVms);
            UpdateProductSummary(allShapeVms);
        }

        /// <summary>
        /// Each read creates a new one-element collection holding this instance, so items added to
        /// the returned collection are not kept.
        /// </summary>
        public ObservableCollection<DocumentVm> DocumentCollection
        {
            get { return new ObservableCollection<DocumentVm> { this }; }
        }

    }
}
