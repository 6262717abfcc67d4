/*
 * Keeps the add-in's application-wide state for Visio and the product catalogue built from stencil
 * files. Initialize reads assembly metadata and settings, then InitializeContent loads and
 * deduplicates stencils, links each master and product back to its parent, fills two
 * case-insensitive lookup caches, and builds the product tree. SelectedViewMode chooses which
 * Build*Tree method RefreshProductTree calls, and each of those groups the flattened product list
 * two or three levels deep. AddDocument, RemoveDocument and InitializeVisio keep DocumentVms in
 * step with the open Visio documents, and MessageForAddon decides which keyboard messages the
 * add-in handles instead of Visio.
 */
using MellaLor.Logging;
using MellaLor.Model;
using MellaLor.Properties;
using MellaLor.Util;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Office.Interop.Visio;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Application = Microsoft.Office.Interop.Visio.Application;

namespace MellaLor.ViewModel
{
    /// <summary>
    /// Either constructor sets IsInitialized before calling Initialize, so later AddDocument or
    /// InitializeVisio calls do not run Initialize a second time.
    /// </summary>
    public class ApplicationVm : ObservableObject
    {
        /// <summary>
        /// Maps PartNumber to product, ignoring case. It stays null until InitializeContent reaches
        /// its cache setup, and when two products share a key the first one loaded is kept.
        /// </summary>
        private Dictionary<string, nicProduct> _productPartNumberCache;
        /// <summary>
        /// Maps ProductNumber to product with the same rules as the part number cache: ignores
        /// case, keeps the first product loaded, and stays null until content loading creates it.
        /// </summary>
        private Dictionary<string, nicProduct> _productProductNumberCache;

        /// <summary>
        /// Public field read by MessageForAddon. While it is non-null, Delete and the listed Ctrl
        /// shortcuts are applied to this text box, and while it is null, keystrokes other than the
        /// metafile paste case pass through to Visio.
        /// </summary>
        public TextBox CurrentTextBox;

        /// <summary>
        /// Builds the view model without a Visio Application, so Application stays null and
        /// GetVisioVersion returns an empty string. Any exception is logged and swallowed, which
        /// can leave the object only partly set up.
        /// </summary>
        public ApplicationVm()
        {
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("ApplicationVm default constructor started"));
            try
            {
                IsInitialized = true;
                Initialize();
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm default constructor failed", ex));
            }
        }

        /// <summary>
        /// Stores the Visio Application before Initialize runs. This constructor does not scan open
        /// documents; they arrive through AddDocument.
        /// </summary>
        public ApplicationVm(Application application)
        {
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("ApplicationVm constructor (Application) started"));
            try
            {
                Application = application;
                IsInitialized = true;
                Initialize();
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm constructor (Application) failed", ex));
            }
        }

        /// <summary>
        /// Makes ClearLogs a one-shot setting. If the saved value is true, the ClearLogs setter
        /// saves true again, the logs are cleared, and then setting false saves false, so the next
        /// start does not clear them again.
        /// </summary>
        private void CheckLogs()
        {
            ClearLogs = Settings.Default.ClearLogs;
            if (ClearLogs)
            {
                Flogger.ClearLogs();
                ClearLogs = false;
            }
        }
        private void Initialize()
        {
            try
            {
                CheckLogs();
                // The current diagnostic flag is kept so it can be restored at the end. Meanwhile
                // _LogDiagnostic is forced to true on the first run, when HasRunOnce is false, and
                // to false after that.
                bool logDiag = _LogDiagnostic;
                _LogDiagnostic = !Settings.Default.HasRunOnce;
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("ApplicationVm.Initialize started"));
                // Get user settings
                Username = Environment.UserName;
                // Gather information about the application and the environment
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Each attribute lookup indexes [0]. If the assembly lacks one of these
                // attributes, the index throws and the catch ends Initialize, skipping the rest of
                // the steps.
                Title = ((AssemblyTitleAttribute)assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
                Product = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
                Copyright = ((AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
                Company = ((AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0]).Company;
                Description = ((AssemblyDescriptionAttribute)assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;
                string[] versionParts = assembly.GetName().Version.ToString().Split('.');
                Version = string.Format("{0}.{1}.{2}", versionParts[0], Convert.ToInt32(versionParts[1]).ToString("00"), Convert.ToInt32(versionParts[2]).ToString("00"));
                // Must be created before InitializeContent, because RefreshProductTree calls Clear
                // and Add on this collection.
                ProductTreeItems = new ObservableCollection<TreeViewItemVm>();
                // InitializeContent contains no await, so it runs to completion here. The caches
                // and the tree are therefore filled before the completion log line and the
                // settings save.
                InitializeContent();
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("ApplicationVm.Initialize completed"));
                // Restored only on the success path. If an earlier step throws, the forced value
                // remains and HasRunOnce is not saved, so the next start again behaves like a
                // first run.
                _LogDiagnostic = logDiag;
                Settings.Default.HasRunOnce = true;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm.Initialize failed", ex));
            }
        }

        /// <summary>
        /// Catches and logs its own exceptions. A failure partway through leaves Stencils, the
        /// caches and the tree in whatever state they had reached.
        /// </summary>
        private async void InitializeContent()
        {
            try
            {
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("ApplicationVm.Initialize - Starting InitializeContent"));
                
                var folder = Common.GetProductsFolder();
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("ApplicationVm.Initialize - folder : " + folder));
                
                // An exception here, for example from a missing folder, ends loading before the
                // caches exist, so both product lookups then return null.
                List<nicStencil> loadedStencils = DeveloperHelpers.GetnicStencils(folder);
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"ApplicationVm.Initialize - loadedStencils : {loadedStencils.Count}"));
                
                // Deduplicate stencils by StencilName
                Stencils = loadedStencils
                    .GroupBy(s => s.StencilName)
                    .Select(g => g.First())
                    .ToList();
                
                // Stencils now holds one stencil per StencilName, the first loaded for each name
                // in load order, so this count can be smaller than the loaded count above.
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"ApplicationVm.Initialize - Stencils : {Stencils.Count}"));
                
                // Initialize caches
                _productPartNumberCache = new Dictionary<string, nicProduct>(StringComparer.OrdinalIgnoreCase);
                // Both caches are recreated on each load, so any entries from an earlier load are
                // dropped. The OrdinalIgnoreCase comparer makes "ab-1" and "AB-1" the same key.
                _productProductNumberCache = new Dictionary<string, nicProduct>(StringComparer.OrdinalIgnoreCase);
                
                // Log details about each stencil and its masters
                foreach (var stencil in Stencils)
                {
                    Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"ApplicationVm.Initialize - Loaded stencil: {stencil.StencilTitle}"));
                    foreach (var master in stencil.Masters)
                    {
                        Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"ApplicationVm.Initialize - -- Loaded master: {master.Name}"));
                        
                        // Set the Stencil reference for this master
                        master.Stencil = stencil;
                        
                        // The back-references set in this loop (master.Stencil and product.Master)
                        // are what BuildStencilTree, BuildProductLineTree and BuildRangeTree group
                        // by. Products without them are left out of those trees.
                        foreach (var product in master.Products)
                        {
                            Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"ApplicationVm.Initialize - ---- Loaded product: {product.PartNumber} [{product.ProductNumber}] {product.Description}"));
                            
                            // Set the Master reference for this product
                            product.Master = master;
                            
                            // Populate the caches with unique keys
                            if (!_productPartNumberCache.ContainsKey(product.PartNumber))
                            {
                                // The ContainsKey guard keeps the first product seen for a key. A
                                // later product with the same part number, even in a different
                                // stencil, is not reachable through the lookup.
                                _productPartNumberCache[product.PartNumber] = product;
                            }
                            if (!_productProductNumberCache.ContainsKey(product.ProductNumber))
                            {
                                _productProductNumberCache[product.ProductNumber] = product;
                            }
                        }
                    }
                }
                
                // Runs only after every product has its Master set, so the grouping trees see the
                // full catalogue.
                RefreshProductTree();
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm.InitializeContent failed", ex));
            }
        }

        /// <summary>
        /// Returns null when the key is unknown, or when content loading failed before the cache
        /// was created.
        /// </summary>
        public nicProduct GetProductFromPartNumber(string partNumber)
        {
            if (_productPartNumberCache != null && _productPartNumberCache.TryGetValue(partNumber, out var product))
            {
                return product;
            }
            return null;
        }

        /// <summary>
        /// Performs the same guarded lookup as GetProductFromPartNumber, but against the product
        /// number cache. It returns null for an unknown key or when the cache was never created.
        /// </summary>
        public nicProduct GetProductFromProductNumber(string productNumber)
        {
            if (_productProductNumberCache != null && _productProductNumberCache.TryGetValue(productNumber, out var product))
            {
                return product;
            }
            return null;
        }

        public void OnFilterStencils(object sender, FilterEventArgs e)
        {           
       
        }

        /// <summary>
        /// Adds a DocumentVm for each valid open document, calling Initialize first if it has not
        /// run yet, then reads the Visio registry details through SetVisioInfo. It returns at once
        /// when no Application is set.
        /// </summary>
        private void InitializeVisio()
        {
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("InitializeVisio started"));
            if (Application == null)
            {
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("InitializeVisio - Application is null, returning"));
                return;
            }

            try
            {
                foreach (Document document in Application.Documents)
                {
                    if (VisioHelpers.IsValidDoc(document))
                    {
                        if (!IsInitialized)
                        {
                            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("InitializeVisio - Calling Initialize() from document loop"));
                            IsInitialized = true;
                            Initialize();
                        }
                        // DocumentVms is not cleared first, so each call appends to whatever the
                        // collection already holds.
                        DocumentVms.Add(new DocumentVm(this, document));
                    }
                }
                SetVisioInfo();
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"InitializeVisio completed - Found {DocumentVms.Count} documents"));
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm.InitializeVisio failed", ex));
            }
        }

        /// <summary>
        /// Set only by the Application constructor. A null value makes InitializeVisio,
        /// GetVisioVersion and MessageForAddon return early.
        /// </summary>
        public Application Application { get; private set; }
        /// <summary>
        /// Guard used by AddDocument and InitializeVisio so that Initialize runs at most once
        /// through those paths.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// The setter raises change notification only when the whole collection is replaced. Adds
        /// and removes notify through ObservableCollection itself.
        /// </summary>
        public ObservableCollection<DocumentVm> DocumentVms
        {
            get => _documentVms;
            set => SetProperty(ref _documentVms, value);
        }
        private ObservableCollection<DocumentVm> _documentVms = new ObservableCollection<DocumentVm>();

        /// <summary>
        /// MessageForAddon handles no keys while this is null.
        /// </summary>
        public DocumentVm ActiveDocumentVm
        {
            get => _activeDocumentVm;
            set => SetProperty(ref _activeDocumentVm, value);
        }

        private DocumentVm _activeDocumentVm;

        /// <summary>
        /// Replaced as a whole by InitializeContent with the deduplicated list. It starts as an
        /// empty list, which RefreshProductTree treats as nothing to build.
        /// </summary>
        public List<nicStencil> Stencils
        {
            get => stencils;
            set => SetProperty(ref stencils, value);
        }

        private List<nicStencil> stencils = new List<nicStencil>();

        public bool IsBusy
        {
            get => _IsBusy;
            set => SetProperty(ref _IsBusy, value);
        }
        
        private bool _IsBusy;

        /// <summary>
        /// XmlIgnore leaves this property out when the object is written with XmlSerializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Messages
        {
            get { return _Messages; }
            set { SetProperty(ref _Messages, value); }
        }

        private string _Messages;

        public string Username { get => username; private set => SetProperty(ref username, value); }

        private string username;

        /// <summary>
        /// LogDiagnostic and its field are overridden temporarily by Initialize and restored
        /// afterwards, and the property raises change notification only when the value changes.
        /// </summary>
        public bool LogDiagnostic { get => _LogDiagnostic; set => SetProperty(ref _LogDiagnostic, value); }

        private bool _LogDiagnostic;

        public bool LogUsage { get => _LogUsage; set => SetProperty(ref _LogUsage, value); }

        private bool _LogUsage;

        public bool LogPerformance { get => _LogPerformance; set => SetProperty(ref _LogPerformance, value); }

        private bool _LogPerformance;

        /// <summary>
        /// Writes through to user settings and saves them, but only when SetProperty reports an
        /// actual change, so assigning the same value does not save again.
        /// </summary>
        public bool ClearLogs
        {
            get
            {
                return _ClearLogs;
            }
            set
            {
                if (SetProperty(ref _ClearLogs, value))
                {
                    Settings.Default.ClearLogs = _ClearLogs;
                    Settings.Default.Save();
                }
            }
        }

        private bool _ClearLogs;

        /// <summary>
        /// Stays null until Initialize creates it. The Build*Tree results are copied into this
        /// collection rather than replacing it.
        /// </summary>
        public ObservableCollection<TreeViewItemVm> ProductTreeItems
        {
            get => _productTreeItems;
            set => SetProperty(ref _productTreeItems, value);
        }
        private ObservableCollection<TreeViewItemVm> _productTreeItems;

        /// <summary>
        /// Each real change rebuilds the product tree. Only "ProductLine", "Range", "Stencil",
        /// "PartNumber" and "ProductNumber" produce nodes; any other value leaves the tree empty
        /// after it is cleared.
        /// </summary>
        public string SelectedViewMode
        {
            get => _selectedViewMode;
            set
            {
                if (SetProperty(ref _selectedViewMode, value))
                {
                    RefreshProductTree();
                }
            }
        }
        /// <summary>
        /// Set through the field, so the starting value does not trigger a rebuild;
        /// InitializeContent builds the first tree.
        /// </summary>
        private string _selectedViewMode = "ProductLine";

        #region Properties

        /// <summary>
        /// Each member carries a Description attribute holding its display text.
        /// </summary>
        public enum SearchProperty
        {
            [System.ComponentModel.Description("Part Number")]
            PartNumber,
            [System.ComponentModel.Description("Product Number")]
            ProductNumber,
            [System.ComponentModel.Description("Description")]
            Description,
            [System.ComponentModel.Description("Master Name")]
            MasterName,
            [System.ComponentModel.Description("Product Line")]
            ProductLine,
            [System.ComponentModel.Description("Range")]
            Range
        }

        /// <summary>
        /// Reads Settings.Default.Help and Settings.Default.Web each time they are accessed, with
        /// no caching.
        /// </summary>
        public string HelpUrl
        {
            get
            {
                return Settings.Default.Help;
            }
        }
        public string WebSite
        {
            get
            {
                return Settings.Default.Web;
            }
        }

        /// <summary>
        /// Resolves to Program Files\Company\Product. Path.Combine throws if Company or Product is
        /// still null, as happens when Initialize failed before reading them.
        /// </summary>
        public string InstallationFolder
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Company, Product);
            }
        }

        /// <summary>
        /// Same shape as InstallationFolder, but under the common application data folder, so it
        /// depends on Company and Product in the same way.
        /// </summary>
        public string DataFolder
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Company, Product);
            }
        }

        /// <summary>
        /// These Visio and Office values are filled only by SetVisioInfo and stay null until it
        /// succeeds.
        /// </summary>
        public string VisioDwgVer { get; private set; }
        public string VisioClassId { get; private set; }
        public string VisioPlatform { get; private set; }
        public string VisioExePath { get; private set; }
        public string VisioVersion { get; private set; }
        public string VisioFullVersion { get; private set; }
        public string VisioKeyName { get; private set; }
        public string VisioLicenseCache { get; private set; }
        public string VisioStencilDisplayMode { get; private set; }
        public string VisioStencilPath { get; private set; }
        public string VisioTemplatePath { get; private set; }
        public string VisioPersonalTemplates { get; private set; }
        public string VisioMyShapesPath { get; private set; }
        public bool OfficeIsC2R { get; private set; }
        public string OfficeC2RCulture { get; private set; }

        /// <summary>
        /// Taken from the executing assembly's attributes and version by Initialize.
        /// </summary>
        public string Title { get; private set; }
        public string Product { get; private set; }
        public string Copyright { get; private set; }
        public string Company { get; private set; }
        public string Description { get; private set; }
        public string Version { get; private set; }

        #endregion Properties

        /// <summary>
        /// Skips null documents and documents whose ID is already tracked. For a valid document, it
        /// runs Initialize once if that has not happened yet, then wraps the document.
        /// </summary>
        public void AddDocument(Document document)
        {
            if (document == null) return;
            if (DocumentVms.Any(d => d.ID.Equals(document.ID))) return;
            // Invalid documents are ignored without logging, so the call does nothing for them.
            if (VisioHelpers.IsValidDoc(document))
            {
                if (!IsInitialized)
                {
                    IsInitialized = true;
                    Initialize();
                }
                DocumentVms.Add(new DocumentVm(this, document));
            }
        }

        /// <summary>
        /// Does nothing for null or untracked documents.
        /// </summary>
        public void RemoveDocument(Document document)
        {
            if (document == null) return;
            if (!DocumentVms.Any(d => d.ID.Equals(document.ID))) return;
            // Matches on ID rather than on object identity, so a different COM wrapper for the
            // same Visio document is still found. Removing it from the collection updates any
            // bound views before the document view model is disposed.
            var documentVm = DocumentVms.First(d => d.ID.Equals(document.ID));
            DocumentVms.Remove(documentVm);
            if (documentVm is IDisposable) ((IDisposable)documentVm).Dispose();
            documentVm.Dispose();
        }

        /// <summary>
        /// Creates a DocumentVm without adding it to DocumentVms and without the duplicate-ID check
        /// that AddDocument performs. Exceptions are logged and reported as false with documentVm
        /// set to null.
        /// </summary>
        public bool TryCreate(Document document, out DocumentVm documentVm)
        {
            documentVm = null;
            try
            {
                if (VisioHelpers.IsValidDoc(document))
                {
                    documentVm = new DocumentVm(this, document);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm.TryCreate failed", ex));
            }
            return false;
        }

        /// <summary>
        /// Uses a linear search by ID and returns null when no tracked view model has that ID.
        /// </summary>
        internal Document GetDocument(int ID)
        {
            var documentVm = DocumentVms.FirstOrDefault(x => x.ID == ID);
            if (documentVm is null) return null;
            return documentVm.Document;
        }

        /// <summary>
        /// Returns the first tracked view model with the given ID, or null when there is none.
        /// </summary>
        internal DocumentVm GetDocumentVm(int ID)
        {
            return DocumentVms.FirstOrDefault(x => x.ID == ID);
        }

        /// <summary>
        /// Each registry lookup feeds the next: drawing version, then class ID, then platform and
        /// exe path, then version, then key name, and finally the per-application settings read
        /// under that key.
        /// </summary>
        internal void SetVisioInfo()
        {
            //get (x86) (x64) configuration
            try
            {
                VisioDwgVer = RegistryHelpers.GetVisioDrawingCurrentVersion();
                // An empty version string stops the chain and leaves every other Visio property
                // unchanged. A null string throws on Length and is logged by the catch.
                if (VisioDwgVer.Length == 0) return;
                VisioClassId = RegistryHelpers.GetVisioClassID(VisioDwgVer);
                VisioPlatform = RegistryHelpers.GetVisioPlatform(VisioClassId);
                VisioExePath = RegistryHelpers.GetVisioExe(VisioClassId);
                VisioVersion = RegistryHelpers.GetVisioVersion(VisioExePath);
                VisioFullVersion = RegistryHelpers.GetVisioFullVersion(VisioExePath);
                VisioKeyName = RegistryHelpers.GetVisioKeyName(VisioPlatform, VisioVersion);
                OfficeIsC2R = RegistryHelpers.GetOfficeIsC2R();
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
                Flogger.WriteError(Flogger.GetFlogDetail("ApplicationVm.SetVisioInfo", ex));
            }
        }

        /// <summary>
        /// Returns the live version string from the Visio Application, unlike VisioVersion, which
        /// is read from the registry.
        /// </summary>
        public string GetVisioVersion()
        {
            if (Application == null) return "";
            return Application.Version;
        }

        private void RefreshProductTree()
        {
            // With no stencils the method returns before Clear, so an existing tree is left as it
            // was.
            if (Stencils == null || Stencils.Count == 0) return;
            
            // Cleared before the switch, so an unrecognised SelectedViewMode leaves the tree
            // empty.
            ProductTreeItems.Clear();
            // Flattens every product of every master of every stencil. The same product object can
            // appear here only once per master list it sits in.
            var products = Stencils.SelectMany(s => s.Masters).SelectMany(m => m.Products).ToList();
            
            List<TreeViewItemVm> treeItems = null;
            
            // Compares exact, case-sensitive strings against SelectedViewMode.
            switch (SelectedViewMode)
            {
                case "ProductLine":
                    treeItems = BuildProductLineTree(products);
                    break;
                case "Range":
                    treeItems = BuildRangeTree(products);
                    break;
                case "Stencil":
                    treeItems = BuildStencilTree(products);
                    break;
                case "PartNumber":
                    treeItems = BuildPartNumberTree(products);
                    break;
                case "ProductNumber":
                    treeItems = BuildProductNumberTree(products);
                    break;
            }

            // A null result only comes from an unmatched mode; each Build*Tree method returns a
            // list, possibly empty.
            if (treeItems != null)
            {
                foreach (var item in treeItems)
                {
                    ProductTreeItems.Add(item);
                }
            }
        }
        
        /// <summary>
        /// Builds three levels: product line, then master name, then products sorted by PartNumber.
        /// A null ProductLine or master Name is shown as "Unknown", and products without a Master
        /// are left out.
        /// </summary>
        private List<TreeViewItemVm> BuildProductLineTree(List<nicProduct> products)
        {
            var tree = new List<TreeViewItemVm>();
            // Keys are sorted with the default string comparer, so "Unknown" falls in alphabetical
            // order among the real names.
            var plGroups = products.Where(p => p.Master != null).GroupBy(p => p.Master.ProductLine ?? "Unknown").OrderBy(g => g.Key);
            
            foreach (var plGroup in plGroups)
            {
                var plNode = new TreeViewItemVm(plGroup.Key, null);

                // Masters are grouped by Name within the product line, so two masters with the
                // same name merge into a single node.
                var masterGroups = plGroup.GroupBy(p => p.Master.Name ?? "Unknown").OrderBy(g => g.Key);
                foreach (var masterGroup in masterGroups)
                {
                    var sortedProducts = masterGroup.OrderBy(p => p.PartNumber).ToList();
                    // The master node carries the first product by PartNumber as its item, while
                    // group nodes above it carry null.
                    var masterNode = new TreeViewItemVm(masterGroup.Key, sortedProducts.FirstOrDefault());
                    
                    foreach (var p in sortedProducts)
                    {
                        var productNode = new TreeViewItemVm(p.PartNumber + " [" + p.ProductNumber + "] " + p.Description, p);
                        // Products whose header text matches exactly are collapsed into one node.
                        // For example, two entries both reading "A1 [P1] Cable" give a single
                        // child, backed by the first one.
                        if (!masterNode.Children.Any(c => c.Header == productNode.Header))
                        {
                            masterNode.Children.Add(productNode);
                        }
                    }
                    if (!plNode.Children.Any(c => c.Header == masterNode.Header))
                    {
                        plNode.Children.Add(masterNode);
                    }
                }
                
                if (!tree.Any(c => c.Header == plNode.Header))
                {
                    tree.Add(plNode);
                }
            }
            return tree;
        }

        /// <summary>
        /// Has the same shape and rules as BuildProductLineTree, but the top level groups by
        /// Master.Range.
        /// </summary>
        private List<TreeViewItemVm> BuildRangeTree(List<nicProduct> products)
        {
            var tree = new List<TreeViewItemVm>();
            var rangeGroups = products.Where(p => p.Master != null).GroupBy(p => p.Master.Range ?? "Unknown").OrderBy(g => g.Key);
            
            foreach (var rangeGroup in rangeGroups)
            {
                var rangeNode = new TreeViewItemVm(rangeGroup.Key, null);
                
                var masterGroups = rangeGroup.GroupBy(p => p.Master.Name ?? "Unknown").OrderBy(g => g.Key);
                foreach (var masterGroup in masterGroups)
                {
                    var sortedProducts = masterGroup.OrderBy(p => p.PartNumber).ToList();
                    var masterNode = new TreeViewItemVm(masterGroup.Key, sortedProducts.FirstOrDefault());
                    
                    foreach (var p in sortedProducts)
                    {
                        var productNode = new TreeViewItemVm(p.PartNumber + " [" + p.ProductNumber + "] " + p.Description, p);
                        if (!masterNode.Children.Any(c => c.Header == productNode.Header))
                        {
                            masterNode.Children.Add(productNode);
                        }
                    }
                    if (!rangeNode.Children.Any(c => c.Header == masterNode.Header))
                    {
                        rangeNode.Children.Add(masterNode);
                    }
                }
                
                if (!tree.Any(c => c.Header == rangeNode.Header))
                {
                    tree.Add(rangeNode);
                }
            }
            return tree;
        }



        /// <summary>
        /// Groups first by StencilTitle, then by master name, then lists products. It needs both
        /// Master and Master.Stencil, which InitializeContent sets; products missing either are
        /// left out.
        /// </summary>
        private List<TreeViewItemVm> BuildStencilTree(List<nicProduct> products)
        {
            var tree = new List<TreeViewItemVm>();

            var stencilGroups = products.Where(p => p.Master != null && p.Master.Stencil != null)
                .GroupBy(p => p.Master.Stencil.StencilTitle ?? "Unknown")
                .OrderBy(g => g.Key);

            foreach (var stencilGroup in stencilGroups)
            {
                var stencilNode = new TreeViewItemVm(stencilGroup.Key, null);

                var masterGroups = stencilGroup.GroupBy(p => p.Master.Name ?? "Unknown").OrderBy(g => g.Key);
                foreach (var masterGroup in masterGroups)
                {
                    var sortedProducts = masterGroup.OrderBy(p => p.PartNumber).ToList();
                    var masterNode = new TreeViewItemVm(masterGroup.Key, sortedProducts.FirstOrDefault());

                    foreach (var p in sortedProducts)
                    {
                        var productNode = new TreeViewItemVm(p.PartNumber + " [" + p.ProductNumber + "] " + p.Description, p);
                        if (!masterNode.Children.Any(c => c.Header == productNode.Header))
                        {
                            masterNode.Children.Add(productNode);
                        }
                    }
                    if (!stencilNode.Children.Any(c => c.Header == masterNode.Header))
                    {
                        stencilNode.Children.Add(masterNode);
                    }
                }
                
                if (!tree.Any(c => c.Header == stencilNode.Header))
                {
                    tree.Add(stencilNode);
                }
            }
            return tree;
        }



        /// <summary>
        /// Builds a two-level tree from GetRootPartPrefix: the first two characters, then the first
        /// token. For example, "AB12-345" goes under root "AB" and sub-node "AB12". Products with
        /// no PartNumber are left out.
        /// </summary>
        private List<TreeViewItemVm> BuildPartNumberTree(List<nicProduct> products)
        {
            var tree = new List<TreeViewItemVm>();

            // Level 0: the first two characters
            var rootGroups = products.Where(p => !string.IsNullOrEmpty(p.PartNumber))
                .GroupBy(p => GetRootPartPrefix(p.PartNumber, level: 0))
                .OrderBy(g => g.Key);

            foreach (var rootGroup in rootGroups)
            {
                var rootNode = new TreeViewItemVm(rootGroup.Key, null);
                
                // Level 1: grouped within each level-0 group
                var subGroups = rootGroup.GroupBy(p => GetRootPartPrefix(p.PartNumber, level: 1))
                    .OrderBy(g => g.Key);

                foreach (var subGroup in subGroups)
                {
                    // Sub-nodes carry no product, and only the leaf nodes below them do.
                    var subNode = new TreeViewItemVm(subGroup.Key, null);
                    
                    // Two levels only: the products sit directly under level 1
                    var subGroupProducts = subGroup.OrderBy(p => p.PartNumber);
                    
                    foreach(var p in subGroupProducts)
                    {
                        // The leaf header is "PartNumber [ProductNumber] Description", and
                        // identical headers are collapsed into one node as in the other trees.
                        var productNode = new TreeViewItemVm($"{p.PartNumber} [{p.ProductNumber}] {p.Description}", p);
                        if (!subNode.Children.Any(c => c.Header == productNode.Header))
                        {
                            subNode.Children.Add(productNode);
                        }
                    }
                    
                    if (!rootNode.Children.Any(c => c.Header == subNode.Header))
                    {
                        rootNode.Children.Add(subNode);
                    }
                }
                
                // Each root is added only once
                if (!tree.Any(c => c.Header == rootNode.Header))
                {
                    tree.Add(rootNode);
                }
            }
            return tree;
        }



        /// <summary>
        /// Builds a two-level tree from GetRootProductPrefix: the text before the first '-', then
        /// the text before the first '.'. For example, "AB-12.3" goes under root "AB" and sub-node
        /// "AB-12". Products with no ProductNumber are left out.
        /// </summary>
        private List<TreeViewItemVm> BuildProductNumberTree(List<nicProduct> products)
        {
            var tree = new List<TreeViewItemVm>();

            // Level 0: the text before the first '-'
            var rootGroups = products.Where(p => !string.IsNullOrEmpty(p.ProductNumber))
                .GroupBy(p => GetRootProductPrefix(p.ProductNumber, level: 0))
                .OrderBy(g => g.Key);

            foreach (var rootGroup in rootGroups)
            {
                var rootNode = new TreeViewItemVm(rootGroup.Key, null);
                
                // Level 1: grouped within each level-0 group
                var subGroups = rootGroup.GroupBy(p => GetRootProductPrefix(p.ProductNumber, level: 1))
                    .OrderBy(g => g.Key);

                foreach (var subGroup in subGroups)
                {
                    var subNode = new TreeViewItemVm(subGroup.Key, null);
                    
                    // Two levels only: the products sit directly under level 1
                    var subGroupProducts = subGroup.OrderBy(p => p.ProductNumber);
                    
                    foreach(var p in subGroupProducts)
                    {
                        // ProductNumber leads the header here, so leaves sort and read by product
                        // number.
                        var productNode = new TreeViewItemVm($"{p.ProductNumber} [{p.PartNumber}] {p.Description}", p);
                        if (!subNode.Children.Any(c => c.Header == productNode.Header))
                        {
                            subNode.Children.Add(productNode);
                        }
                    }
                    
                    if (!rootNode.Children.Any(c => c.Header == subNode.Header))
                    {
                        rootNode.Children.Add(subNode);
                    }
                }
                
                // Each root is added only once
                if (!tree.Any(c => c.Header == rootNode.Header))
                {
                    tree.Add(rootNode);
                }
            }
            return tree;
        }

        /// <summary>
        /// Level 0 gives the first two characters. At any other level it gives the first token
        /// split on '.', '-', '_' or space, or the first four characters when the token test is
        /// false.
        /// </summary>
        private string GetRootPartPrefix(string value, int level = 0)
        {
            if (string.IsNullOrEmpty(value)) return "Unknown";

            string[] tokens = value.Split(new[] { '.', '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting never yields more parts than there are characters, so this test is true
            // for any string longer than one character, even with no separator. "ABCDEF" gives the
            // token "ABCDEF", and only a one-character value such as "A" falls through to the
            // Substring branch, which returns "A".
            bool tokensFound = tokens.Length < value.Length;

            string prefix = "";
            if (level == 0)
            {
                // Math.Min guards short values, so "A" gives "A" rather than throwing.
                prefix = value.Substring(0, Math.Min(value.Length, 2));
            }
            else if (tokensFound)
            {
                // Empty entries are removed, so a leading separator is skipped. For example,
                // "-AB12" gives "AB12".
                prefix = tokens.GetValue(0).ToString();
            }
            else
            {
                prefix = value.Substring(0, Math.Min(value.Length, 4));
            }
            return prefix;
        }

        /// <summary>
        /// Only levels 0 and 1 split the value; any other level, or a failed test, returns the
        /// whole value.
        /// </summary>
        private string GetRootProductPrefix(string value, int level = 0)
        {
            if (string.IsNullOrEmpty(value)) return "Unknown";

            string[] dashParts = value.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on '-' yields at most as many parts as there are characters, so this test
            // is true for any string longer than one character, even with no '-' in it. For
            // "AB-12.3" it gives dashParts[0] = "AB"; for "XYZ" it gives the whole string "XYZ" as
            // the prefix.
            bool dashPartsFound = dashParts.Length < value.Length;
            
            string[] dotParts = value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Uses the same length test as the dash split. At level 1, "AB-12.3" gives "AB-12",
            // and "AB-12" with no dot gives the whole string "AB-12".
            bool dotPartsFound = dotParts.Length < value.Length;

            string prefix = "";
            if (level == 0 && dashPartsFound)
            {
                prefix = dashParts.GetValue(0).ToString();
            }
            else if (level == 1 && dotPartsFound)
            {
                prefix = dotParts.GetValue(0).ToString();
            }
            else
            {
                // Also reached for one-character values at either level, so "X" groups under "X".
                prefix = value;
            }
            return prefix;
        }

        /// <summary>
        /// Returns true when the add-in handles the message, and false to let it pass through to
        /// Visio. The guards run in order: no Application, undo or redo in progress, no active
        /// document, the metafile paste case, then the text box shortcuts.
        /// </summary>
        public bool MessageForAddon(Microsoft.Office.Interop.Visio.MSGWrap msg)
        {
            if (Application is null) return false;  // Not running
            if (Application.IsUndoingOrRedoing) return false;  // App is busy
            if (ActiveDocumentVm is null) return false;    // User not in an active document
            // A wParam of 86 is the 'V' key code. While no text box is current and the clipboard
            // holds a metafile together with text, the message is reported as handled. Without
            // text, it passes through.
            if (CurrentTextBox is null && System.Windows.Clipboard.ContainsData(System.Windows.DataFormats.EnhancedMetafile) && msg.wParam == 86)
            {

                // Don't allow paste to canvas if text contained in clipboard

                if (!System.Windows.Clipboard.ContainsText()) return false;

                // This path does not touch any text box; the message is only reported as handled.
                return true;
            }

            if (CurrentTextBox is null) return false;  // Not hovering over textbox

            // Delete is handled here, before the Ctrl check, so it is taken whether or not Ctrl is
            // down.
            if (msg.wParam == 46)        // Delete
            {
                // A message value of 258 is passed through unhandled.
                if (msg.message == 258) return false;
                if (CurrentTextBox.SelectionLength > 0)
                {

                    // Delete
                    CurrentTextBox.Text.Remove(CurrentTextBox.SelectionStart, CurrentTextBox.SelectionLength);

                    //Clear
                    CurrentTextBox.SelectedText = "";

                }

                // Returned even when nothing is selected, so Delete never reaches the shape while
                // a text box is current.
                return true; // Hijack / prevent "delete" in shape

            }

            // Reads the live WPF keyboard state rather than any modifier data in msg.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {

                // Codes below 65 pass through to Visio even while Ctrl is down.
                if (msg.wParam < 65) return false;  // Doesn't need to be handled - ASCII

                // ^A = Select All
                // ^C = Copy
                // ^X = Cut
                // ^V - Paste
                // ^Z - Undo
                // ^Y - Redo

                if (msg.wParam == 112) return true;

                // Selects the whole text, then writes the same text back into the selection, so
                // the content does not change.
                if (msg.wParam == 65)        // Select All
                {
                    CurrentTextBox.SelectionStart = 0;
                    CurrentTextBox.SelectionLength = CurrentTextBox.Text.Length;
                    CurrentTextBox.SelectedText = CurrentTextBox.Text;
                    return true;

                }

                // Copies the current selection to the clipboard and reports the key as handled so
                // Visio does not copy the shape.
                if (msg.wParam == 67)        // Copy
                {
                    System.Windows.Clipboard.SetText(CurrentTextBox.SelectedText);
                    return true;

                }

                // Puts the selection on the clipboard first, then removes the selected range by
                // rebuilding Text and clears the selection. With nothing selected, only the
                // clipboard is written.
                if (msg.wParam == 88)        // Cut
                {
                    System.Windows.Clipboard.SetText(CurrentTextBox.SelectedText);

                    if (CurrentTextBox.SelectionLength > 0)
                    {
                        CurrentTextBox.Text = CurrentTextBox.Text.Remove(CurrentTextBox.SelectionStart, CurrentTextBox.SelectionLength);
                        CurrentTextBox.SelectedText = "";
                    }

                    return true;

                }

                // Checked after the earlier metafile case, which returns before this point
                // whenever no text box is current.
                if (msg.wParam == 86)       // Paste
                {
                    if (!System.Windows.Clipboard.ContainsText()) return false;  // No text for the textbox to handle so we'll send it on to Visio
                    // Replaces the current selection, or inserts at the caret when nothing is
                    // selected, with the clipboard text.
                    CurrentTextBox.SelectedText = System.Windows.Clipboard.GetText();   
                    
                    return true;
                }

                // Undo and Redo use the text box's own history and not Visio's, which is guarded
                // against earlier through IsUndoingOrRedoing.
                if (msg.wParam == 90)        // Undo
                {
                    CurrentTextBox.Undo();

                    return true;
                }

                if (msg.wParam == 89)        // Redo
                {
                    CurrentTextBox.Redo();
                    return true;

                }



                // Any other Ctrl combination from 65 upward passes through to Visio.
                return false;
            }
            // Keys pressed without Ctrl, other than Delete, are never handled while a text box is
            // current.
            return false;


        }

    }
}
