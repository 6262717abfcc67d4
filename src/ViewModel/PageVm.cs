/*
 * Wraps one Visio page for the UI: it lists the page's recognised shapes, offers a filterable view
 * of every product in the application's cached stencils, and works out which snap-in products can
 * be added to a product and in what quantity. Every constructor ends in Initialize, which builds
 * the product view and then loads the shapes, so DocumentVm and Page must already be set by then.
 * DropProductOnFirstAvailablePort then places a product on the page and glues it to a chosen
 * shape. Errors in the main operations are logged through Flogger rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Data;
using MellaLor.Logging;
using MellaLor.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Visio;
using System.Xml.Serialization;

namespace MellaLor.ViewModel
{
    public class PageVm : ObservableObject, IDisposable
    {    
        /// <summary>
        /// Holds only shapes that nicDrawing recognises; it is refilled by RefreshShapes.
        /// </summary>
        private ObservableCollection<ShapeVm> _shapeVms = new ObservableCollection<ShapeVm>();
        private bool _disposed;
        private Page _page;
        private DocumentVm _DocumentVm;        
        private nicStencil _selectednicStencil;
        private nicMaster _selectednicMaster;
        private nicProduct _selectednicProduct;
        private nicProduct _selectedSnapIn;
        private string _searchMatchText;
        private ApplicationVm.SearchProperty _searchProperty;        
        private CollectionViewSource _nicProductsViewSource;
        private List<nicProduct> _SnapIns;
        private int _maxQuantity;
        private int _selectedQuantity;
        private List<int> _availableQuantities;
        private bool _isExpanded;
        private bool _isSelected;
        /// <summary>
        /// Fallback identity used by ID and Name when there is no usable Visio page.
        /// </summary>
        private int _ID;
        public PageVm()
        {
            Initialize();
        }
        public PageVm(DocumentVm docVm)
        {
            DocumentVm = docVm;
            // Numbers a new page after the pages the document already has, e.g. 3 existing pages
            // give ID 4 and the name "Page 4".
            _ID = docVm.PageVms.Count() + 1;
            Initialize();
        }
        public PageVm(DocumentVm docVm, Page page)
        {
            Page = page;
            DocumentVm = docVm;            
            Initialize();
        }
        ~PageVm()
        {
            // The finalizer path passes false, so it releases nothing; the COM page is released
            // only through an explicit Dispose().
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                if (_page != null)
                {
                    // Drops this wrapper's reference to the Visio page COM object and clears the
                    // field, so Page is null afterwards.
                    Marshal.ReleaseComObject(_page);
                    _page = null;
                }
                _disposed = true;
            }
        }
        private void Initialize()
        {
            try
            {
                // The product view is built before the shapes are loaded; either step failing is
                // logged and leaves the object usable.
                InitializeNicProductsView();
                RefreshShapes();
            }
            catch (Exception e)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("PageVm.Initialize", e));
            }
        }
        /// <summary>
        /// Visio Object, ignored for serialization
        /// </summary>
        [XmlIgnore]
        public Page Page
        {
            get => _page;
            set => SetProperty(ref _page, value);
        }

        /// <summary>
        /// Parent ViewModel, ignored for serialization
        /// </summary>
        [XmlIgnore]
        public DocumentVm DocumentVm
        {
            get => _DocumentVm;
            set => SetProperty(ref _DocumentVm, value);
        }        

        public nicStencil SelectednicStencil
        {
            get => _selectednicStencil;
            set => SetProperty(ref _selectednicStencil, value);
        }

        public nicMaster SelectednicMaster
        {
            get => _selectednicMaster;
            set => SetProperty(ref _selectednicMaster, value);
        }

        public nicProduct SelectednicProduct
        {
            get => _selectednicProduct;
            set => SetProperty(ref _selectednicProduct, value);
        }

        public nicProduct SelectedSnapIn
        {
            get => _selectedSnapIn;
            set => SetProperty(ref _selectedSnapIn, value);
        }

        public string SearchMatchText
        {
            get => _searchMatchText;
            set => SetProperty(ref _searchMatchText, value);
        }

        public ApplicationVm.SearchProperty SearchProperty
        {
            get => _searchProperty;
            set => SetProperty(ref _searchProperty, value);
        }

        /// <summary>
        /// Every value of the search enum, for binding the search-field picker.
        /// </summary>
        public Array SearchProperties => Enum.GetValues(typeof(ApplicationVm.SearchProperty)); 

        /// <summary>
        /// Binding resource for the product list, ignored for serialization
        /// </summary>
        [XmlIgnore]
        public CollectionViewSource NicProductsViewSource
        {
            get => _nicProductsViewSource;
            private set => SetProperty(ref _nicProductsViewSource, value);
        }

        /// <summary>
        /// Ignored for serialization, like the other Visio and binding members; filled by
        /// TrySetSnapIns.
        /// </summary>
        [XmlIgnore]
        public List<nicProduct> SnapIns
        {
            get => _SnapIns;
            private set => SetProperty(ref _SnapIns, value);
        }

        public int MaxQuantity
        {
            get => _maxQuantity;
            // Only a real change rebuilds the choices: the list becomes 1..n and the selection
            // jumps to n, e.g. 4 gives [1,2,3,4] with 4 selected. Setting 0 gives an empty list;
            // setting the same value again keeps the old selection.
            set
            {
                if (SetProperty(ref _maxQuantity, value))
                {
                    AvailableQuantities = Enumerable.Range(1, _maxQuantity).ToList();
                    SelectedQuantity = _maxQuantity;
                }
            }
        }
        public int SelectedQuantity
        {
            get => _selectedQuantity;
            set => SetProperty(ref _selectedQuantity, value);
        }

        public List<int> AvailableQuantities
        {
            get => _availableQuantities;
            set => SetProperty(ref _availableQuantities, value);
        }

        public ObservableCollection<ShapeVm> ShapeVms
        {
            get => _shapeVms;
            set => SetProperty(ref _shapeVms, value);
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
        public string DisplayName => $"{Name} (ID: {ID})";

        /// <summary>
        /// Computed on every read: top-level shapes only, highest UPosition first, ties ordered by
        /// ascending Port. It raises no change notice of its own, so RefreshShapes raises it.
        /// </summary>
        public List<ShapeVm> RootShapeVms => ShapeVms
            .Where(svm => svm.ParentShape == null)
            .OrderByDescending(svm => svm.UPosition)
            .ThenBy(svm => svm.Port)
            .ToList();

        /// <summary>
        /// A Visio page that is gone or invalid has a Stat other than OK, so its ID is not read and
        /// the stored fallback is used instead.
        /// </summary>
        public int ID => Page != null && Page.Stat == (short)VisStatCodes.visStatOK 
            ? Page.ID
            : _ID;

        public string Name => Page != null && Page.Stat == (short)VisStatCodes.visStatOK
            ? Page.Name
            : $"Page {_ID}";

        public void RefreshShapes()
        {
            try
            {
                // Clearing first means an absent, invalid or empty page leaves an empty list
                // rather than stale shapes.
                ShapeVms.Clear();
                if (Page == null || Page.Stat != (short)VisStatCodes.visStatOK || Page.Shapes.Count == 0) return;
                // Visio shape collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= Page.Shapes.Count; i++)
                {
                    Shape shape = Page.Shapes.ItemU[i];
                    if (nicDrawing.IsNicShape(shape) || nicDrawing.IsVNEShape(shape))
                    {
                        ShapeVms.Add(new ShapeVm(this, shape));
                    }
                }
                // Tells bindings to re-read the derived root list now that ShapeVms has changed.
                OnPropertyChanged(nameof(RootShapeVms));
            }
            catch (Exception e)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("PageVm.RefreshShapes", e));
            }
        }

        /// <summary>
        /// Drops the product's master at the target shape's pin and glues the new shape's first
        /// connection point to the target's first free port. Returns null when no master is found
        /// or the drop fails. If a later step throws, the error is logged and the already-dropped
        /// shape is still returned.
        /// </summary>
        public Shape DropProductOnFirstAvailablePort(Shape shape, nicProduct product, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns)
        {
            Shape dropShape = null;
            try
            {
                var master = nicDrawing.GetMasterFromProduct(DocumentVm.Document, product);
                if (master == null) return null;
                dropShape = Page.Drop(master, shape.CellsU["PinX"].ResultIU, shape.CellsU["PinY"].ResultIU);
                if (dropShape == null) return null;

                // When nothing matches, FirstOrDefault returns the default tuple, whose X is
                // 0. That leaves port at 0.
                var portCnxn = cnxns.FirstOrDefault(c => c.pointType != 1 && !c.isConnected);
                var port = 0;
                if (portCnxn.X != 0)
                {
                    port = portCnxn.Row;
                }
                // Row 0 of the dropped shape is glued to the chosen row of the target. When no
                // free port was found, that row is 0 too.
                dropShape.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 0, (short)VisCellIndices.visCnnctX].GlueTo(
                    shape.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)port, (short)VisCellIndices.visCnnctX]);

                // Written as a quoted formula so Visio stores the part number as a string literal.
                dropShape.CellsU["Prop.PartNumber"].FormulaU = $"=\"{product.PartNumber}\"";
            }
            catch (Exception e)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("PageVm.DropProductOnFirstAvailablePort", e));
            }
            return dropShape;
        }        
        private void InitializeNicProductsView()
        {
            NicProductsViewSource = new CollectionViewSource();
            RefreshNicProductsView();
        }

        /// <summary>
        /// Retrieves the products from the stencils cached in ApplicationVm
        /// </summary>
        public void RefreshNicProductsView()
        {
            try
            {
                // Without a document, application or stencil cache there is nothing to list, so
                // the view is emptied.
                if (DocumentVm?.ApplicationVm?.Stencils == null)
                {
                    NicProductsViewSource.Source = null;
                    return;
                }

                // Flattens stencils to masters to products, skipping null entries. Distinct
                // removes products reached through more than one master or stencil.
                var products = DocumentVm.ApplicationVm.Stencils
                    .Where(stencil => stencil?.Masters != null)
                    .SelectMany(stencil => stencil.Masters)
                    .Where(master => master?.Products != null)
                    .SelectMany(master => master.Products)
                    .Distinct()
                    .ToList();

                NicProductsViewSource.Source = products;
                // Removing before adding keeps one filter handler attached, however many times the
                // view is refreshed.
                NicProductsViewSource.Filter -= OnFilterProducts;
                NicProductsViewSource.Filter += OnFilterProducts;
                // Reapplies OnFilterProducts to the new source.
                NicProductsViewSource.View.Refresh();
            }
            catch (Exception e)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("PageVm.RefreshNicProductsView", e));
            }
        }

        /// <summary>
        /// Returns an empty string when there is no shape or no User.ProductsThatAdd cell. Passing
        /// 0 to CellExistsU also counts a cell inherited from the master, not only a local one.
        /// </summary>
        public string GetProductsThatAdd(Shape shape)
        {
            if (shape == null) return "";
            if (shape.CellExistsU["User.ProductsThatAdd", 0] == 0) return "";
            return shape.CellsU["User.ProductsThatAdd"].get_ResultStrU("");
        }

        /// <summary>
        /// Fills SnapIns and MaxQuantity from the text in prodsToAdd and returns true only when at
        /// least one snap-in was found. A null product, empty text or any exception gives false.
        /// </summary>
        public bool TrySetSnapIns(nicProduct product, string prodsToAdd)
        {
            if (product == null) return false;
            try
            {
                if (string.IsNullOrEmpty(prodsToAdd)) return false;
                // An "m:" prefix, in any case, means keyword mode: the later checks override the
                // earlier ones. For example, text containing both "adaptor" and "module" searches
                // for "plug".
                if (prodsToAdd.ToLower().StartsWith("m:"))
                {
                    var matchWord = "snap-in connector";
                    if (prodsToAdd.ToLower().Contains("adaptor")) matchWord = "snap-in adaptor";
                    if (prodsToAdd.ToLower().Contains("module")) matchWord = "plug";
                    if (prodsToAdd.ToLower().Contains("enspace")) matchWord = "enspace";
                    SnapIns = DocumentVm.ApplicationVm.Stencils
                        .Where(s => s?.Masters != null)
                        .SelectMany(s => s.Masters)
                        .Where(m => m?.Products != null && string.IsNullOrEmpty(m.ProductsThatAdd))
                        .SelectMany(m => m.Products)
                        .Where(p => p.Description != null && p.Description.ToLower().Contains(matchWord))
                        .Distinct()
                        .ToList();
                    // In keyword mode one snap-in can go on each port, so the cap is the product's
                    // port count.
                    MaxQuantity = product.PortCount;
                    return SnapIns != null && SnapIns.Count > 0;
                }
                // Otherwise the text is a semicolon-separated list of master product numbers,
                // matched exactly and case-sensitively.
                var productNumbers = prodsToAdd.Split(';');
                SnapIns = DocumentVm.ApplicationVm.Stencils
                    .Where(s => s?.Masters != null)
                    .SelectMany(s => s.Masters)
                    .Where(m => m?.Products != null && productNumbers.Contains(m.MasterProductNumber))
                    .SelectMany(m => m.Products)
                    .Where(p => p != null)
                    .ToList();
                // Ports are shared among the matching snap-ins by integer division. For example, 8
                // ports and 3 snap-ins give a cap of 2; no matches give 0.
                MaxQuantity = SnapIns.Count > 0
                    ? product.PortCount / SnapIns.Count
                    : 0;
                return SnapIns != null && SnapIns.Count > 0;
            }
            catch (Exception e)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("PageVm.TrySetSnapIns", e));
                return false;
            }
        }
        public void OnFilterProducts(object sender, FilterEventArgs e)
        {
            // With no search text, or an item that is not a product, everything is shown.
            if (SearchMatchText == null || e.Item is not nicProduct product)
            {                
                e.Accepted = true;
            }
            else if (product != null)
            {
                // Each case is a case-insensitive substring test on the chosen field; a null field
                // rejects the product. Empty search text accepts every product whose field is not
                // null.
                switch (SearchProperty)
                {
                    case ApplicationVm.SearchProperty.PartNumber:
                        if (product.PartNumber != null && product.PartNumber.ToLower().Contains(SearchMatchText.ToLower())) { e.Accepted = true; }
                        else { e.Accepted = false; }
                        break;
                    case ApplicationVm.SearchProperty.ProductNumber:
                        if (product.ProductNumber != null && product.ProductNumber.ToLower().Contains(SearchMatchText.ToLower())) { e.Accepted = true; }
                        else { e.Accepted = false; }
                        break;
                    case ApplicationVm.SearchProperty.Description:
                        if (product.Description != null && product.Description.ToLower().Contains(SearchMatchText.ToLower())) { e.Accepted = true; }
                        else { e.Accepted = false; }
                        break;
                    case ApplicationVm.SearchProperty.MasterName:
                        if (product.Master.Name != null && product.Master.Name.ToLower().Contains(SearchMatchText.ToLower())) { e.Accepted = true; }
                        else { e.Accepted = false; }
                        break;
                    case ApplicationVm.SearchProperty.ProductLine:
                        if (product.Master.ProductLine != null && product.Master.ProductLine.ToLower().Contains(SearchMatchText.ToLower())) { e.Accepted = true; }
                        else { e.Accepted = false; }
                        break;
                    case ApplicationVm.SearchProperty.Range:
                        if (product.Master.Range != null && product.Master.Range.ToLower().Contains(SearchMatchText.ToLower())) { e.Accepted = true; }
                        else { e.Accepted = false; }
                        break;
                    // A search property not handled above hides every product.
                    default:
                        e.Accepted = false;
                        break;
                }
            }
        }        
    }
}
