// Stand-in for the Visio host (Microsoft.Office.Interop.Visio). Visio can't be had here, so this
// library models the little of it that the add-in calls: documents, pages, masters and shapes whose
// ShapeSheet cells are addressed by name and by section/row/cell, glue between connection points,
// selections, windows with docked stencils, event lists that call advised sinks, and a report
// add-on. It is not a rebuild of Visio: nothing is drawn, and only literal formulas are evaluated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Visio
{
    /// <summary>Gives an indexed property both of its C# forms: X[a] and get_X(a).</summary>
    public sealed class Indexer<TKey, TValue>
    {
        private readonly Func<TKey, TValue> _get;
        private readonly Action<TKey, TValue> _set;
        public Indexer(Func<TKey, TValue> get, Action<TKey, TValue> set = null) { _get = get; _set = set; }
        public TValue this[TKey key] { get => _get(key); set => _set(key, value); }
    }

    public sealed class Indexer<TKey1, TKey2, TValue>
    {
        private readonly Func<TKey1, TKey2, TValue> _get;
        public Indexer(Func<TKey1, TKey2, TValue> get) { _get = get; }
        public TValue this[TKey1 key1, TKey2 key2] => _get(key1, key2);
    }

    public sealed class Indexer<TKey1, TKey2, TKey3, TValue>
    {
        private readonly Func<TKey1, TKey2, TKey3, TValue> _get;
        public Indexer(Func<TKey1, TKey2, TKey3, TValue> get) { _get = get; }
        public TValue this[TKey1 key1, TKey2 key2, TKey3 key3] => _get(key1, key2, key3);
    }

    public sealed class Indexer<TKey1, TKey2, TKey3, TKey4, TValue>
    {
        private readonly Func<TKey1, TKey2, TKey3, TKey4, TValue> _get;
        public Indexer(Func<TKey1, TKey2, TKey3, TKey4, TValue> get) { _get = get; }
        public TValue this[TKey1 key1, TKey2 key2, TKey3 key3, TKey4 key4] => _get(key1, key2, key3, key4);
    }

    public interface IVisEventProc
    {
        object VisEventProc(short nEventCode, object pSourceObj, int nEventID, int nEventSeqNum, object pSubjectObj, object vMoreInfo);
    }

    /// <summary>A window message the host forwards to an add-on (event 708).</summary>
    public class MSGWrap
    {
        public int message { get; set; }
        public int wParam { get; set; }
    }

    /// <summary>A 1-based, enumerable list: the host's collections.</summary>
    public class VisioList<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();
        public short Count => (short)Items.Count;
        public T this[int index] => Items[index - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        /// <summary>An item by name (or universal name) when the key is a string, else by 1-based index.</summary>
        internal T ByNameOrIndex(object key, Func<T, string> name, Func<T, string> nameU) => key is string text
            ? Items.FirstOrDefault(item => nameU(item) == text || name(item) == text) ?? throw new System.Runtime.InteropServices.COMException("Object name not found.")
            : Items[Convert.ToInt32(key) - 1];
    }

    // ------------------------------------------------------------------ events

    public class EventBase
    {
        /// <summary>The event code. Declared on a base type because C# forbids a member named as its class.</summary>
        public short Event { get; internal set; }
    }

    public class Event : EventBase
    {
        internal EventList List;
        internal IVisEventProc Sink;
        public int ID { get; internal set; }
        public short Enabled { get; set; } = -1;
        public void Delete() => List.Items.Remove(this);
    }

    public class EventList : VisioList<Event>
    {
        private static int _nextId;
        private static int _sequence;
        internal readonly object Source;
        internal EventList(object source) { Source = source; }

        public Event AddAdvise(short eventCode, object sinkIUnkOrIDisp, string iidSink, string targetArgs)
        {
            var evt = new Event { Event = eventCode, List = this, Sink = (IVisEventProc)sinkIUnkOrIDisp, ID = ++_nextId };
            Items.Add(evt);
            return evt;
        }

        public Indexer<int, Event> ItemFromID => new Indexer<int, Event>(get_ItemFromID);
        public Event get_ItemFromID(int id) => Items.FirstOrDefault(e => e.ID == id) ?? throw new System.Runtime.InteropServices.COMException("Invalid event identifier.");

        /// <summary>Calls every enabled sink advised for the code; the last answer is returned.</summary>
        internal object Raise(short code, object subject, object moreInfo = null)
        {
            object answer = null;
            foreach (var evt in Items.Where(e => e.Event == code && e.Enabled != 0).ToList())
                answer = evt.Sink?.VisEventProc(code, Source, evt.ID, ++_sequence, subject, moreInfo) ?? answer;
            return answer;
        }
    }

    // ------------------------------------------------------------------ application

    public class Application
    {
        private Window _activeWindow;
        public Application()
        {
            EventList = new EventList(this);
            Documents = new Documents(this);
            Windows = new Windows();
            Addons = new Addons();
            Addons.Items.Add(new Addon("VisRpt"));
        }

        public Documents Documents { get; }
        public Windows Windows { get; }
        public EventList EventList { get; }
        public Addons Addons { get; }
        public short EventsEnabled { get; set; } = -1;
        /// <summary>
        /// This is always false in this stub, whereas Visio gives true while it is carrying out an
        /// undo or redo.
        /// </summary>
        public bool IsUndoingOrRedoing => false;
        /// <summary>
        /// This is settable here with a fixed default, whereas in Visio the property is read-only
        /// and reports the running version.
        /// </summary>
        public string Version { get; set; } = "16.0";
        public Window ActiveWindow { get => _activeWindow; set => _activeWindow = value; }
        public Document ActiveDocument => ActiveWindow?.Document;
        public Page ActivePage => (Page)ActiveWindow?.Page;

        public string MyShapesPath { get; set; } = "";
        public string StencilPaths { get; set; } = "";
        /// <summary>
        /// Scope 1 is always returned and EndUndoScope does nothing, as with the Document's pair,
        /// so no change is ever undone. Visio opens a real undo scope and rolls its changes back
        /// when commit is false.
        /// </summary>
        public int BeginUndoScope(string name) => 1;
        public void EndUndoScope(int scopeId, bool commit) { }

        public void EnumDirectories(string pathsString, out Array nameArray) =>
            nameArray = pathsString.Split(';').Where(System.IO.Directory.Exists).SelectMany(d => System.IO.Directory.GetDirectories(d, "*", System.IO.SearchOption.AllDirectories).Prepend(d)).ToArray();

        /// <summary>Events go to the document's list and then to the application's.</summary>
        internal object Raise(Document document, short code, object subject, object moreInfo = null)
        {
            object answer = null;
            if (EventsEnabled == 0) return null;
            if (document != null) answer = document.EventList.Raise(code, subject, moreInfo);
            return EventList.Raise(code, subject, moreInfo) ?? answer;
        }
    }

    public class InvisibleApp : Application { }

    public class Addon
    {
        public Addon(string name) { NameU = name; Name = name; }
        public string Name { get; }
        public string NameU { get; }
        /// <summary>What the add-on was asked to run, in order.</summary>
        public List<string> Runs { get; } = new List<string>();
        public void Run(string argString) => Runs.Add(argString);
    }

    public class Addons : VisioList<Addon> { }

    // ------------------------------------------------------------------ documents

    public class Documents : VisioList<Document>
    {
        private readonly Application _application;
        private static int _nextId;
        internal Documents(Application application) { _application = application; }

        /// <summary>
        /// A name that matches no document makes First throw InvalidOperationException here,
        /// whereas Visio raises a COM error. Pages and Layers looked up by name behave the same way
        /// in this stub.
        /// </summary>
        public Document this[string name] => Items.First(d => d.Name == name || d.FullName == name);

        /// <summary>Creates a drawing (an empty name, or a template) and raises DocumentCreated.</summary>
        public Document Add(string fileName)
        {
            // The template file is never read, so every new drawing starts with one empty page;
            // Visio builds the drawing from the template's pages, masters and styles.
            var document = Create(string.IsNullOrEmpty(fileName) ? $"Drawing{_nextId + 1}" : fileName, VisDocumentTypes.visTypeDrawing);
            document.Pages.Add();
            _application.Windows.Items.Add(new Window(_application, document) { Owner = _application.Windows });
            _application.ActiveWindow = _application.Windows.Items.Last();
            _application.Raise(document, (short)VisEventCodes.visEvtCodeDocCreate, document);
            return document;
        }

        /// <summary>
        /// Opens a document: a drawing already built in the stand-in becomes the active window's
        /// document and DocumentOpened is raised; any other name opens a stencil, docked in the
        /// active drawing window unless opened hidden.
        /// </summary>
        public Document OpenEx(string fileName, short flags)
        {
            var drawing = Items.FirstOrDefault(d => d.FullName == fileName && d.Type == (short)VisDocumentTypes.visTypeDrawing);
            if (drawing != null)
            {
                _application.ActiveWindow = _application.Windows.Items.First(w => w.Document == drawing);
                _application.Raise(drawing, (short)VisEventCodes.visEvtCodeDocOpen, drawing);
                return drawing;
            }
            // No file is read here, and an unknown name gives a new empty stencil; Visio opens the
            // file and fails when it cannot be found.
            var document = Items.FirstOrDefault(d => d.FullName == fileName) ?? Create(fileName, VisDocumentTypes.visTypeStencil);
            if ((flags & (short)VisOpenSaveArgs.visOpenDocked) != 0 && _application.ActiveWindow != null && !_application.ActiveWindow.Stencils.Contains(fileName))
                _application.ActiveWindow.Stencils.Add(fileName);
            return document;
        }

        private Document Create(string fileName, VisDocumentTypes type)
        {
            var document = new Document(_application, ++_nextId, fileName, type);
            Items.Add(document);
            return document;
        }

        internal void Close(Document document)
        {
            _application.Raise(document, (short)(VisEventCodes.visEvtDel + (int)VisEventCodes.visEvtDoc), document);
            Items.Remove(document);
            _application.Windows.Items.RemoveAll(w => w.Document == document);
            if (_application.ActiveWindow?.Document == document) _application.ActiveWindow = _application.Windows.Items.LastOrDefault();
        }
    }

    public class Document
    {
        private readonly Dictionary<string, string> _solutionXml = new Dictionary<string, string>();

        internal Document(Application application, int id, string fullName, VisDocumentTypes type)
        {
            Application = application;
            ID = id;
            FullName = fullName;
            Name = System.IO.Path.GetFileName(fullName.Replace('\\', '/'));
            Type = (short)type;
            EventList = new EventList(this);
            Pages = new Pages(this);
            Masters = new Masters(this);
            DocumentSheet = new Shape(this, null, null, 0);
        }

        public Application Application { get; }
        public int ID { get; }
        public string Name { get; }
        public string FullName { get; }
        public string Path => System.IO.Path.GetDirectoryName(FullName) ?? "";
        public short Type { get; }
        public short ReadOnly { get; set; }
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
        public EventList EventList { get; }
        public Pages Pages { get; }
        public Masters Masters { get; }
        public Shape DocumentSheet { get; }
        public VisioList<DataRecordset> DataRecordsets { get; } = new VisioList<DataRecordset>();
        public int BeginUndoScope(string name) => 1;
        public void EndUndoScope(int scopeId, bool commit) { }
        public bool this[string solutionXmlName] => _solutionXml.ContainsKey(solutionXmlName);
        public string get_SolutionXMLElement(string name) => _solutionXml.TryGetValue(name, out var xml) ? xml : "";
        public void set_SolutionXMLElement(string name, string xml) => _solutionXml[name] = xml;
        public void Close() => Application.Documents.Close(this);
        internal int NextShapeId;
    }

    // ------------------------------------------------------------------ pages and masters

    public class Pages : VisioList<Page>
    {
        private readonly Document _document;
        internal Pages(Document document) { _document = document; }
        public Page this[string name] => Items.First(p => p.Name == name || p.NameU == name);

        /// <summary>Adds a foreground page and raises PageAdded.</summary>
        public Page Add()
        {
            var page = new Page(_document, Items.Count + 1);
            Items.Add(page);
            _document.Application.Raise(_document, (short)(VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtPage), page);
            return page;
        }
    }

    public class Page
    {
        internal Page(Document document, int id)
        {
            Document = document;
            ID = id;
            Name = NameU = $"Page-{id}";
            Shapes = new Shapes(this, null);
            PageSheet = new Shape(document, this, null, 0);
            Layers = new Layers();
        }

        public Application Application => Document.Application;
        public Document Document { get; }
        public int ID { get; }
        public string Name { get; set; }
        public string NameU { get; set; }
        public short Type { get; set; } = (short)VisPageTypes.visTypeForeground;
        public short Stat => 0;
        public Shapes Shapes { get; }
        public Shape PageSheet { get; }
        public Layers Layers { get; }

        /// <summary>Draws a plain 2-D rectangle (no connection points) and raises ShapeAdded.</summary>
        public Shape DrawRectangle(double x1, double y1, double x2, double y2) => Shapes.Add(Shape.Rectangle(Document, this, null, x1, y1, x2, y2));

        /// <summary>Copies the master's shape, cells included, onto the page with its pin at (x, y).</summary>
        public Shape Drop(object objectToDrop, double x, double y)
        {
            // Only a Master can be dropped in this stub, whereas Visio's Page.Drop also takes
            // shapes and selections.
            var master = (Master)objectToDrop;
            if (!Document.Masters.Items.Contains(master) && !Document.Masters.Items.Any(m => m.Name == master.Name))
            {
                var local = Document.Masters.Add();
                local.Name = local.NameU = master.Name;
                foreach (Shape shape in master.Shapes) local.Shapes.Items.Add(shape.CopyTo(Document, null, local));
                Document.Application.Raise(Document, (short)(VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtMaster), local);
            }
            var dropped = master.Shapes[1].CopyTo(Document, this, master);
            dropped.Master = master;
            dropped.CellsU["PinX"].ResultIU = x;
            dropped.CellsU["PinY"].ResultIU = y;
            return Shapes.Add(dropped);
        }

        public Shape DrawLine(double xBegin, double yBegin, double xEnd, double yEnd)
        {
            var line = Shape.Rectangle(Document, this, null, xBegin, yBegin, xEnd, yEnd);
            line.OneD = -1;
            line.CellsU["BeginX"].ResultIU = xBegin; line.CellsU["BeginY"].ResultIU = yBegin;
            line.CellsU["EndX"].ResultIU = xEnd; line.CellsU["EndY"].ResultIU = yEnd;
            return Shapes.Add(line);
        }

        /// <summary>Drops the master; the link to the data row is not modelled.</summary>
        public Shape DropLinked(object objectToDrop, double x, double y, int dataRecordsetID, int dataRowID, bool applyDataGraphicAfterLink) => Drop(objectToDrop, x, y);

        /// <summary>IDs of the page's container shapes; the stand-in has none.</summary>
        public Array GetContainers(VisContainerNested nestedOptions) => new int[0];
        /// <summary>
        /// This does nothing in this stub, whereas Visio resizes the page to fit its shapes.
        /// </summary>
        public void ResizeToFitContents() { }

        public Selection CreateSelection(VisSelectionTypes selType, VisSelectMode iterationMode, object data)
        {
            var selection = new Selection(Application);
            // Only visSelTypeAll and visSelTypeByMaster fill the selection, iterationMode is
            // ignored, and every other type gives an empty selection. Visio also selects by layer,
            // by type and in other ways.
            if (selType == VisSelectionTypes.visSelTypeAll) selection.Items.AddRange(Shapes.Items);
            if (selType == VisSelectionTypes.visSelTypeByMaster) selection.Items.AddRange(Shapes.Items.Where(s => s.Master != null && s.Master.Name == ((Master)data).Name));
            return selection;
        }
    }

    public class Masters : VisioList<Master>
    {
        private readonly Document _document;
        internal Masters(Document document) { _document = document; }
        public Master this[string name] => ItemU[name];
        public Indexer<object, Master> ItemU => new Indexer<object, Master>(key => ByNameOrIndex(key, m => m.Name, m => m.NameU));

        /// <summary>Copies a master (from a stencil) into this document's masters.</summary>
        public Master Drop(object objectToDrop, double x, double y)
        {
            var source = (Master)objectToDrop;
            var master = Add();
            master.Name = source.Name;
            master.NameU = source.NameU;
            foreach (Shape shape in source.Shapes) master.Shapes.Items.Add(shape.CopyTo(_document, null, master));
            return master;
        }

        /// <summary>Adds an empty master to the stencil or drawing.</summary>
        public Master Add()
        {
            var master = new Master(_document, Items.Count + 1);
            Items.Add(master);
            return master;
        }
    }

    public class Master
    {
        internal Master(Document document, int id)
        {
            Document = document;
            ID = id;
            Name = NameU = $"Master.{id}";
            Shapes = new Shapes(null, this);
            PageSheet = new Shape(document, null, this, 0);
        }

        public Document Document { get; }
        public int ID { get; }
        public short IndexInStencil => (short)(Document.Masters.Items.IndexOf(this));
        public string Name { get; set; }
        public string NameU { get; set; }
        public short Type { get; set; } = (short)VisMasterTypes.visTypeMaster;
        public short MatchByName { get; set; }
        public short OneD => Shapes.Count > 0 ? Shapes[1].OneD : (short)0;
        public Shapes Shapes { get; }
        public Shape PageSheet { get; }

        /// <summary>Draws the master's shape: 2-D, or 1-D when oneD is set.</summary>
        public Shape DrawRectangle(double x1, double y1, double x2, double y2)
        {
            var shape = Shape.Rectangle(Document, null, this, x1, y1, x2, y2);
            Shapes.Items.Add(shape);
            return shape;
        }

        /// <summary>
        /// This writes an empty file here, whereas Visio writes the master's icon as an image.
        /// </summary>
        public void ExportIcon(string fileName, short flags, object transparentRGB) => System.IO.File.WriteAllBytes(fileName, new byte[0]);
    }

    public class Shapes : VisioList<Shape>
    {
        private readonly Page _page;
        private readonly Master _master;
        internal Shapes(Page page, Master master) { _page = page; _master = master; }

        public Shape this[string name] => ItemU[name];
        public Indexer<object, Shape> ItemU => new Indexer<object, Shape>(key => ByNameOrIndex(key, s => s.Name, s => s.NameU));
        public Indexer<int, Shape> ItemFromID => new Indexer<int, Shape>(id => Items.FirstOrDefault(s => s.ID == id) ?? throw new System.Runtime.InteropServices.COMException("Invalid sheet identifier."));
        public Shape get_ItemFromID(int id) => ItemFromID[id];

        internal Shape Add(Shape shape)
        {
            Items.Add(shape);
            if (_page != null) _page.Application.Raise(_page.Document, (short)(VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtShape), shape);
            return shape;
        }
    }

    // ------------------------------------------------------------------ shapes and cells

    public class Shape
    {
        private static readonly Dictionary<(short Row, short Cell), string> ObjectCells = new Dictionary<(short, short), string>
        {
            { (1, 0), "PinX" }, { (1, 1), "PinY" }, { (1, 2), "Width" }, { (1, 3), "Height" }, { (1, 4), "LocPinX" }, { (1, 5), "LocPinY" }, { (1, 6), "Angle" },
            { (4, 0), "BeginX" }, { (4, 1), "BeginY" }, { (4, 2), "EndX" }, { (4, 3), "EndY" },
            { (10, 0), "PageWidth" }, { (10, 1), "PageHeight" }, { (17, 5), "HideText" },
            { (25, 0), "PageLeftMargin" }, { (25, 1), "PageRightMargin" }, { (25, 2), "PageTopMargin" }, { (25, 3), "PageBottomMargin" },
        };
        private static readonly Dictionary<short, string> SectionNames = new Dictionary<short, string>
        {
            { 7, "Connections" }, { 9, "Controls" }, { 241, "Layers" }, { 242, "User" }, { 243, "Prop" }, { 244, "Hyperlink" },
        };
        private static readonly Dictionary<short, string[]> CellSuffixes = new Dictionary<short, string[]>
        {
            { 7, new[] { "X", "Y", "DirX", "DirY", "Type", "D" } },
            { 9, new[] { "X", "Y" } },
            { 241, new[] { "Name", "Member", "Color", "Status", "Visible", "Print" } },
            { 242, new[] { "", "Prompt" } },
            { 243, new[] { "", "Prompt", "Label", "Format", "SortKey", "Type", "Invisible", "Ask" } },
            { 244, new[] { "Description", "Address", "SubAddress" } },
        };

        private readonly Dictionary<string, Cell> _objectCells = new Dictionary<string, Cell>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<short, List<Row>> Sections = new Dictionary<short, List<Row>>();
        internal readonly List<Connect> ConnectList = new List<Connect>();
        internal readonly List<Connect> FromConnectList = new List<Connect>();
        private string _guid;

        internal sealed class Row
        {
            public string Name;
            public readonly Dictionary<short, Cell> Cells = new Dictionary<short, Cell>();
        }

        internal Shape(Document document, Page page, Master master, int id)
        {
            Document = document;
            ContainingPage = page;
            ContainingMaster = master;
            ID = id;
            Name = NameU = id == 0 ? "ThePage" : $"Sheet.{id}";
        }

        internal static Shape Rectangle(Document document, Page page, Master master, double x1, double y1, double x2, double y2)
        {
            var shape = new Shape(document, page, master, ++document.NextShapeId);
            shape.CellsU["Width"].ResultIU = Math.Abs(x2 - x1);
            shape.CellsU["Height"].ResultIU = Math.Abs(y2 - y1);
            shape.CellsU["LocPinX"].ResultIU = Math.Abs(x2 - x1) / 2;
            shape.CellsU["LocPinY"].ResultIU = Math.Abs(y2 - y1) / 2;
            shape.CellsU["PinX"].ResultIU = (x1 + x2) / 2;
            shape.CellsU["PinY"].ResultIU = (y1 + y2) / 2;
            return shape;
        }

        /// <summary>A copy with every cell and row, on another page or master, with a new ID.</summary>
        internal Shape CopyTo(Document document, Page page, Master master)
        {
            var copy = new Shape(document, page, master, ++document.NextShapeId) { OneD = OneD, Text = Text };
            foreach (var pair in _objectCells) copy._objectCells[pair.Key] = new Cell(copy, pair.Value.Section, pair.Value.Row, pair.Value.Column, pair.Key) { FormulaU = pair.Value.FormulaU };
            foreach (var section in Sections)
            {
                copy.Sections[section.Key] = section.Value.Select((row, index) =>
                {
                    var newRow = new Row { Name = row.Name };
                    foreach (var cell in row.Cells) newRow.Cells[cell.Key] = new Cell(copy, section.Key, (short)index, cell.Key, null) { FormulaU = cell.Value.FormulaU };
                    return newRow;
                }).ToList();
            }
            return copy;
        }

        public Application Application => Document.Application;
        public Document Document { get; }
        public Page ContainingPage { get; }
        public int ContainingPageID => ContainingPage?.ID ?? 0;
        public Master ContainingMaster { get; }
        public int ContainingMasterID => ContainingMaster?.ID ?? 0;
        public Shape ContainingShape => ContainingPage?.PageSheet;
        public object Parent => (object)ContainingPage ?? ContainingMaster;
        public Master Master { get; internal set; }
        public int ID { get; }
        public string NameID => ID == 0 ? "ThePage" : $"Sheet.{ID}";
        public string Name { get; set; }
        public string NameU { get; set; }
        public string Text { get; set; } = "";
        public Characters Characters => new Characters(this);
        public short OneD { get; set; }
        public short Stat { get; internal set; }
        public Shapes Shapes { get; } = new Shapes(null, null);
        public Connects Connects => new Connects(ConnectList);
        public Connects FromConnects => new Connects(FromConnectList);
        public short LayerCount => 0;
        public Shape CalloutTarget { get; set; }

        /// <summary>Imports a picture file as a new shape on the same page.</summary>
        public Shape Import(string fileName) => ContainingPage.DrawRectangle(0, 0, 1, 1);
        /// <summary>
        /// This always throws here, and LayerCount is always 0, so no shape is on a layer; Visio
        /// returns the layer at the given index for a shape assigned to layers.
        /// </summary>
        public Layer get_Layer(short index) => throw new System.Runtime.InteropServices.COMException("The shape is on no layer.");
        /// <summary>
        /// This is always empty in this stub, whereas Visio lists the IDs of the callouts
        /// associated with the shape.
        /// </summary>
        public Array CalloutsAssociated => new int[0];

        public Indexer<VisUniqueIDArgs, string> UniqueID => new Indexer<VisUniqueIDArgs, string>(flags =>
        {
            if (_guid == null && flags == VisUniqueIDArgs.visGetOrMakeGUID) _guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            return _guid ?? "";
        });

        // -------------------------------------------------------------- cells by name

        public Cell this[string name] => get_CellsU(name);
        public Indexer<string, Cell> Cells => new Indexer<string, Cell>(get_CellsU);
        public Indexer<string, Cell> CellsU => new Indexer<string, Cell>(get_CellsU);

        public Cell get_CellsU(string name)
        {
            var address = Resolve(name);
            if (address.Section == 1) return ObjectCell(name);
            return GetCell(address.Section, address.Row, address.Cell) ?? throw new System.Runtime.InteropServices.COMException($"Unexpected end of file. ({name})");
        }

        public Indexer<string, short, short> CellExists => new Indexer<string, short, short>(get_CellExistsU);
        public Indexer<string, short, short> CellExistsU => new Indexer<string, short, short>(get_CellExistsU);
        public short get_CellExists(string name, short flags) => get_CellExistsU(name, flags);

        public short get_CellExistsU(string name, short flags)
        {
            var address = Resolve(name);
            if (address.Section == 1)
                return (short)(_objectCells.ContainsKey(name) || ObjectCells.ContainsValue(name) || (Master != null && flags == 0 && Master.Shapes.Count > 0 && Master.Shapes[1] != this && Master.Shapes[1].get_CellExistsU(name, flags) != 0) ? -1 : 0);
            if (address.Cell < 0) return (short)(address.Row >= 0 ? -1 : 0);
            return (short)(address.Row >= 0 ? -1 : 0);
        }

        // -------------------------------------------------------------- cells by section, row and cell

        public Indexer<short, short, short, Cell> CellsSRC => new Indexer<short, short, short, Cell>(get_CellsSRC);

        public Cell get_CellsSRC(short section, short row, short column)
        {
            if (section == 1)
            {
                var name = ObjectCells.TryGetValue((row, column), out var known) ? known : $"Object.{row}.{column}";
                return ObjectCell(name);
            }
            return GetCell(section, row, column) ?? throw new System.Runtime.InteropServices.COMException("Invalid row or cell index.");
        }

        public Indexer<short, short, short, short, short> CellsSRCExists => new Indexer<short, short, short, short, short>(get_CellsSRCExists);
        /// <summary>
        /// Every object-section cell counts as existing here, whatever its row and cell, whereas
        /// Visio checks the address.
        /// </summary>
        public short get_CellsSRCExists(short section, short row, short column, short flags) =>
            section == 1 ? (short)-1 : get_RowExists(section, row, flags);

        public Indexer<short, short> RowCount => new Indexer<short, short>(get_RowCount);
        public short get_RowCount(short section) => (short)(Sections.TryGetValue(section, out var rows) ? rows.Count : 0);

        public Indexer<short, short, short, short> RowExists => new Indexer<short, short, short, short>(get_RowExists);
        public short get_RowExists(short section, short row, short flags) => (short)(row >= 0 && row < get_RowCount(section) ? -1 : 0);

        public short get_SectionExists(short section, short flags) => (short)(section == 1 || Sections.ContainsKey(section) ? -1 : 0);

        public short AddSection(short section)
        {
            if (!Sections.ContainsKey(section)) Sections[section] = new List<Row>();
            return section;
        }

        public short AddNamedRow(short section, string rowName, short rowTag)
        {
            AddSection(section);
            if (Sections[section].Any(r => string.Equals(r.Name, rowName, StringComparison.OrdinalIgnoreCase)))
                throw new System.Runtime.InteropServices.COMException("A row with that name already exists.");
            Sections[section].Add(new Row { Name = rowName });
            return (short)(Sections[section].Count - 1);
        }

        public short AddRow(short section, short row, short rowTag)
        {
            AddSection(section);
            var rows = Sections[section];
            int index = row < 0 || row > rows.Count ? rows.Count : row;
            rows.Insert(index, new Row());
            return (short)index;
        }

        // -------------------------------------------------------------- geometry

        internal double Read(string name) => get_CellsU(name).ResultIU;

        /// <summary>
        /// The flags and the Angle cell are ignored here, whereas Visio honours the bounding-box
        /// flags and the shape's rotation.
        /// </summary>
        public void BoundingBox(short flags, out double left, out double bottom, out double right, out double top)
        {
            if (OneD != 0)
            {
                left = Math.Min(Read("BeginX"), Read("EndX")); right = Math.Max(Read("BeginX"), Read("EndX"));
                bottom = Math.Min(Read("BeginY"), Read("EndY")); top = Math.Max(Read("BeginY"), Read("EndY"));
                return;
            }
            left = Read("PinX") - Read("LocPinX");
            bottom = Read("PinY") - Read("LocPinY");
            right = left + Read("Width");
            top = bottom + Read("Height");
        }

        public void VisualBoundingBox(short flags, out double left, out double bottom, out double right, out double top) =>
            BoundingBox(flags, out left, out bottom, out right, out top);

        /// <summary>Turns a point in the shape's local coordinates into page coordinates (rotation is not modelled).</summary>
        public void XYToPage(double xLocal, double yLocal, out double xPage, out double yPage)
        {
            xPage = Read("PinX") - Read("LocPinX") + xLocal;
            yPage = Read("PinY") - Read("LocPinY") + yLocal;
        }

        /// <summary>IDs of the shapes glued to this one (incoming) or that this one is glued to (outgoing).</summary>
        public Array GluedShapes(VisGluedShapesFlags flags, string categoryFilter, object pOtherConnectedShape)
        {
            // categoryFilter and pOtherConnectedShape are ignored here, whereas Visio uses them to
            // narrow the result.
            bool oneD = flags <= VisGluedShapesFlags.visGluedShapesOutgoing1D;
            bool incoming = flags == VisGluedShapesFlags.visGluedShapesAll1D || flags == VisGluedShapesFlags.visGluedShapesAll2D || flags == VisGluedShapesFlags.visGluedShapesIncoming1D || flags == VisGluedShapesFlags.visGluedShapesIncoming2D;
            bool outgoing = flags != VisGluedShapesFlags.visGluedShapesIncoming1D && flags != VisGluedShapesFlags.visGluedShapesIncoming2D;
            var ids = new List<int>();
            if (incoming) ids.AddRange(FromConnectList.Select(c => c.FromSheet).Where(s => (s.OneD != 0) == oneD).Select(s => s.ID));
            if (outgoing) ids.AddRange(ConnectList.Select(c => c.ToSheet).Where(s => (s.OneD != 0) == oneD).Select(s => s.ID));
            return ids.Distinct().ToArray();
        }

        /// <summary>IDs of the 2-D shapes joined to this one through 1-D connectors.</summary>
        public Array ConnectedShapes(VisConnectedShapesFlags flags, string categoryFilter)
        {
            // Both arguments are ignored here, so shapes at either end of a connector count
            // whatever the direction. Visio picks incoming or outgoing connections by the flags
            // and filters by category.
            var ids = new List<int>();
            foreach (var connector in FromConnectList.Select(c => c.FromSheet).Where(s => s.OneD != 0).Distinct())
                ids.AddRange(connector.ConnectList.Select(c => c.ToSheet).Where(s => s != this).Select(s => s.ID));
            return ids.Distinct().ToArray();
        }

        /// <summary>
        /// No BeforeShapeDelete event is raised here, unlike in Visio, which raises it before
        /// removing the shape.
        /// </summary>
        public void Delete()
        {
            foreach (var connect in ConnectList) connect.ToSheet.FromConnectList.Remove(connect);
            foreach (var connect in FromConnectList) connect.FromSheet.ConnectList.Remove(connect);
            ContainingPage?.Shapes.Items.Remove(this);
            Stat = 8;
        }

        /// <summary>
        /// Export writes an empty file, and ChangePicture changes nothing and returns 1 in this
        /// stub; Visio writes the shape out as a picture and replaces the shape's picture.
        /// </summary>
        public void Export(string fileName) => System.IO.File.WriteAllBytes(fileName, new byte[0]);
        public double ChangePicture(string fileName, short flags) => 1d;

        // -------------------------------------------------------------- name resolution

        private Cell ObjectCell(string name)
        {
            if (!_objectCells.TryGetValue(name, out var cell))
            {
                var address = ObjectCells.FirstOrDefault(p => string.Equals(p.Value, name, StringComparison.OrdinalIgnoreCase));
                cell = new Cell(this, 1, address.Value == null ? (short)-1 : address.Key.Row, address.Value == null ? (short)-1 : address.Key.Cell, name) { FormulaU = "0" };
                if (Master != null && Master.Shapes.Count > 0 && Master.Shapes[1] != this && Master.Shapes[1]._objectCells.TryGetValue(name, out var inherited))
                    cell.FormulaU = inherited.FormulaU;
                _objectCells[name] = cell;
            }
            return cell;
        }

        private Cell GetCell(short section, short row, short column)
        {
            if (row < 0 || !Sections.TryGetValue(section, out var rows) || row >= rows.Count) return null;
            if (!rows[row].Cells.TryGetValue(column, out var cell))
                rows[row].Cells[column] = cell = new Cell(this, section, row, column, null) { FormulaU = section == 242 || section == 243 ? "\"\"" : "0" };
            return cell;
        }

        internal string RowName(short section, short row) => Sections.TryGetValue(section, out var rows) && row >= 0 && row < rows.Count ? rows[row].Name : null;

        internal void SetRowName(short section, short row, string name) => Sections[section][row].Name = name;

        internal string CellName(short section, short row, short column)
        {
            if (section == 1) return null;
            var prefix = SectionNames.TryGetValue(section, out var p) ? p : $"Section{section}";
            var suffix = CellSuffixes.TryGetValue(section, out var s) && column < s.Length ? s[column] : column.ToString(CultureInfo.InvariantCulture);
            var rowName = RowName(section, row);
            if (string.IsNullOrEmpty(rowName)) return $"{prefix}.{suffix}{row + 1}";
            if (section == 9 && column == 0) return $"{prefix}.{rowName}";
            return suffix.Length == 0 ? $"{prefix}.{rowName}" : $"{prefix}.{rowName}.{suffix}";
        }

        /// <summary>Finds the section, row and cell a name addresses; Row is -1 for a row that does not exist.</summary>
        private (short Section, short Row, short Cell) Resolve(string name)
        {
            var parts = name.Split('.');
            var section = SectionNames.FirstOrDefault(p => string.Equals(p.Value, parts[0], StringComparison.OrdinalIgnoreCase)).Key;
            if (section == 0 || parts.Length < 2) return (1, 0, 0);
            var suffixes = CellSuffixes[section];
            var unnamed = Regex.Match(parts[1], @"^([A-Za-z]+)(\d+)$");
            if (parts.Length == 2 && unnamed.Success && section != 242 && section != 243)
            {
                var column = Array.FindIndex(suffixes, s => string.Equals(s, unnamed.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                var rowIndex = int.Parse(unnamed.Groups[2].Value) - 1;
                if (column >= 0 && string.IsNullOrEmpty(RowName(section, (short)rowIndex)) && rowIndex < get_RowCount(section)) return (section, (short)rowIndex, (short)column);
            }
            var rows = Sections.TryGetValue(section, out var list) ? list : new List<Row>();
            var row = (short)rows.FindIndex(r => string.Equals(r.Name, parts[1], StringComparison.OrdinalIgnoreCase));
            if (parts.Length == 2) return (section, row, (short)(section == 244 ? -1 : 0));
            var cell = (short)Array.FindIndex(suffixes, s => string.Equals(s, parts[2], StringComparison.OrdinalIgnoreCase));
            return (section, row, cell);
        }
    }

    public class Characters
    {
        private readonly Shape _shape;
        internal Characters(Shape shape) { _shape = shape; }
        public string Text { get => _shape.Text; set => _shape.Text = value; }
    }

    public class Cell
    {
        private string _formula = "0";
        private readonly string _name;

        internal Cell(Shape shape, short section, short row, short column, string name)
        {
            Shape = shape;
            Section = section;
            Row = row;
            Column = column;
            _name = name;
        }

        public double this[object unitsNameOrCode] => get_Result(unitsNameOrCode);
        public Shape Shape { get; }
        public short Section { get; }
        public short Row { get; }
        public short Column { get; }
        public Application Application => Shape.Application;
        public string Name => _name ?? Shape.CellName(Section, Row, Column);
        public string RowName { get => Shape.RowName(Section, Row) ?? ""; set => Shape.SetRowName(Section, Row, value); }
        public string RowNameU { get => RowName; set => RowName = value; }

        /// <summary>The formula as set, without a leading '='.</summary>
        public string FormulaU { get => _formula; set => _formula = (value ?? "").StartsWith("=") ? value.Substring(1) : value ?? ""; }
        public string Formula { get => FormulaU; set => FormulaU = value; }
        public string FormulaForceU { get => FormulaU; set => FormulaU = value; }

        public double ResultIU { get => get_Result(null); set => FormulaU = value.ToString(CultureInfo.InvariantCulture); }
        public double Result { get => get_Result(null); set => ResultIU = value; }
        /// <summary>
        /// The units argument is ignored here, so the result is always the stored number, whereas
        /// Visio converts the result to the requested units.
        /// </summary>
        private double get_Result(object unitsNameOrCode) => Evaluate() is double d ? d : double.TryParse(Evaluate() as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0d;

        public Indexer<object, string> ResultStr => new Indexer<object, string>(get_ResultStr);
        public Indexer<object, string> ResultStrU => new Indexer<object, string>(get_ResultStr);
        public string get_ResultStrU(object unitsNameOrCode) => get_ResultStr(unitsNameOrCode);
        public string get_ResultStr(object unitsNameOrCode) => Evaluate() is double d ? d.ToString(CultureInfo.InvariantCulture) : (string)Evaluate();

        /// <summary>Literal formulas: numbers, quoted strings with doubled quotes, TRUE/FALSE, and INDEX(n, list cell).</summary>
        private object Evaluate()
        {
            var text = _formula.Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"")) return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)) return 1d;
            if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase)) return 0d;
            var index = Regex.Match(text, @"^INDEX\(\s*(\d+)\s*,\s*([\w.]+)\s*\)$", RegexOptions.IgnoreCase);
            if (index.Success)
            {
                var items = Shape.get_CellsU(index.Groups[2].Value).get_ResultStr("").Split(';');
                var i = int.Parse(index.Groups[1].Value);
                return i < items.Length ? items[i] : "";
            }
            return text;
        }

        /// <summary>
        /// Glues this cell's point (a connection point, or a 1-D end) to the target connection point:
        /// the connection is recorded on both shapes and this shape moves so the two points meet.
        /// </summary>
        public void GlueTo(Cell cellObject)
        {
            var from = Shape;
            var to = cellObject.Shape;
            foreach (var old in from.ConnectList.Where(c => c.FromCell.Section == Section && c.FromCell.Row == Row && c.FromCell.Name == Name).ToList())
            {
                from.ConnectList.Remove(old);
                old.ToSheet.FromConnectList.Remove(old);
            }
            var targetRow = cellObject.Section == 7 ? cellObject.Row : (short)0;
            to.XYToPage(to.get_CellsSRC(7, targetRow, 0).ResultIU, to.get_CellsSRC(7, targetRow, 1).ResultIU, out var x, out var y);
            if (Section == 7)
            {
                var localX = from.get_CellsSRC(7, Row, 0).ResultIU;
                var localY = from.get_CellsSRC(7, Row, 1).ResultIU;
                from.CellsU["PinX"].ResultIU = x - localX + from.Read("LocPinX");
                from.CellsU["PinY"].ResultIU = y - localY + from.Read("LocPinY");
            }
            else
            {
                var end = Name == "EndX" || Name == "EndY" ? "End" : "Begin";
                from.CellsU[end + "X"].ResultIU = x;
                from.CellsU[end + "Y"].ResultIU = y;
            }
            var connect = new Connect(from, this, to, cellObject.Section == 7 ? to.get_CellsSRC(7, targetRow, 0) : cellObject);
            from.ConnectList.Add(connect);
            to.FromConnectList.Add(connect);
            from.ContainingPage?.Application.Raise(from.Document, (short)(VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtConnect), from.Connects);
        }
    }

    public class Connect
    {
        internal Connect(Shape fromSheet, Cell fromCell, Shape toSheet, Cell toCell)
        {
            FromSheet = fromSheet; FromCell = fromCell; ToSheet = toSheet; ToCell = toCell;
        }
        public Shape FromSheet { get; }
        public Cell FromCell { get; }
        public Shape ToSheet { get; }
        public Cell ToCell { get; }
        public short ToPart => (short)(ToCell.Section == 7 ? 100 + ToCell.Row : 3);
    }

    public class Connects : IEnumerable
    {
        private readonly List<Connect> _items;
        internal Connects(List<Connect> items) { _items = items; }
        public short Count => (short)_items.Count;
        public Connect this[int index] => _items[index - 1];
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class Layer
    {
        public string Name { get; set; }
        public string NameU { get; set; }
        public short Index { get; set; }
        /// <summary>
        /// This always throws in this stub, whereas Visio returns the layer's cells.
        /// </summary>
        public Indexer<short, Cell> CellsC => new Indexer<short, Cell>(c => throw new System.Runtime.InteropServices.COMException("No layer cells."));
    }

    public class Layers : VisioList<Layer>
    {
        public Layer this[string name] => Items.First(l => l.Name == name || l.NameU == name);
    }

    // ------------------------------------------------------------------ selection and windows

    public class Selection : IEnumerable
    {
        internal readonly List<Shape> Items = new List<Shape>();
        private readonly Application _application;
        internal Selection(Application application) { _application = application; }

        public int Count => Items.Count;
        public short IterationMode { get; set; }
        public Shape this[int index] => Items[index - 1];
        public Shape PrimaryItem => Items.FirstOrDefault();
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        public void Select(Shape sheetObject, short selectAction)
        {
            if (selectAction == (short)VisSelectArgs.visDeselectAll) Items.Clear();
            if ((selectAction & (short)VisSelectArgs.visSelect) != 0 && !Items.Contains(sheetObject)) Items.Add(sheetObject);
            if (selectAction == (short)VisSelectArgs.visDeselect) Items.Remove(sheetObject);
        }

        public void DeselectAll() => Items.Clear();

        public void BoundingBox(short flags, out double left, out double bottom, out double right, out double top)
        {
            left = bottom = double.MaxValue; right = top = double.MinValue;
            foreach (var shape in Items)
            {
                shape.BoundingBox(flags, out var l, out var b, out var r, out var t);
                left = Math.Min(left, l); bottom = Math.Min(bottom, b); right = Math.Max(right, r); top = Math.Max(top, t);
            }
            if (Items.Count == 0) left = bottom = right = top = 0d;
        }

        public void VisualBoundingBox(short flags, out double left, out double bottom, out double right, out double top) =>
            BoundingBox(flags, out left, out bottom, out right, out top);

        /// <summary>Copies the selected shapes, and the glue between them, onto the page; the copies become the selection.</summary>
        public void Duplicate()
        {
            var copies = new Dictionary<Shape, Shape>();
            foreach (var shape in Items)
            {
                var copy = shape.CopyTo(shape.Document, shape.ContainingPage, shape.ContainingMaster);
                copy.Master = shape.Master;
                copies[shape] = copy;
            }
            foreach (var pair in copies)
                foreach (var connect in pair.Key.ConnectList.Where(c => copies.ContainsKey(c.ToSheet)))
                {
                    var link = new Connect(pair.Value, pair.Value.get_CellsSRC(connect.FromCell.Section, connect.FromCell.Row, connect.FromCell.Column),
                        copies[connect.ToSheet], copies[connect.ToSheet].get_CellsSRC(connect.ToCell.Section, connect.ToCell.Row, connect.ToCell.Column));
                    pair.Value.ConnectList.Add(link);
                    link.ToSheet.FromConnectList.Add(link);
                }
            Items.Clear();
            foreach (var copy in copies.Values) Items.Add(copy.ContainingPage.Shapes.Add(copy));
        }
    }

    public class Window
    {
        internal readonly List<string> Stencils = new List<string>();
        private Page _page;

        internal Window(Application application, Document document)
        {
            Application = application;
            Document = document;
            Selection = new Selection(application);
            Windows = new Windows();
        }

        public Application Application { get; }
        public Document Document { get; }
        public int ID { get; internal set; }
        public short Type { get; internal set; } = (short)VisWinTypes.visDrawing;
        public short SubType => (short)VisWinTypes.visPageWin;
        public Selection Selection { get; set; }
        public Windows Windows { get; }
        public string Caption { get; set; } = "";
        public bool Visible { get; set; } = true;
        private int _windowState;
        /// <summary>A new state moves or resizes the window, so it raises WindowChanged.</summary>
        public int WindowState { get => _windowState; set { _windowState = value; WindowChanged?.Invoke(this); } }
        public event EWindow_WindowChangedEventHandler WindowChanged;
        public event EWindow_BeforeWindowClosedEventHandler BeforeWindowClosed;
        /// <summary>
        /// This is always 0 here, whereas Visio gives the window's handle.
        /// </summary>
        public int WindowHandle32 => 0;
        public ValidationIssue SelectedValidationIssue => null;

        /// <summary>The page shown; setting it turns the window to that page.</summary>
        public object Page { get => _page ?? Document?.Pages.Items.FirstOrDefault(); set => _page = (Page)value; }

        /// <summary>The view's rectangle, as SetViewRect last set it.</summary>
        public (double Left, double Top, double Width, double Height) ViewRect { get; private set; }
        public void SetViewRect(double left, double top, double width, double height) => ViewRect = (left, top, width, height);

        public void Select(Shape sheetObject, short selectAction) => Selection.Select(sheetObject, selectAction);
        public void DeselectAll() => Selection.DeselectAll();
        public void DockedStencils(out Array names) => names = Stencils.ToArray();
        public void Activate() => Application.ActiveWindow = this;
        internal Windows Owner;
        public void Close()
        {
            BeforeWindowClosed?.Invoke(this);
            Owner?.Items.Remove(this);
        }
    }

    public delegate void EWindow_WindowChangedEventHandler(Window Window);
    public delegate void EWindow_BeforeWindowClosedEventHandler(Window Window);

    public class Windows : VisioList<Window>
    {
        private static int _nextId;

        /// <summary>Adds a child window (an anchored add-on window) and returns it.</summary>
        public Window Add(object caption, object flags, object type, object left, object top, object width, object height, object mergeID, object mergeClass, object mergePosition)
        {
            // The position, size and merge arguments are ignored, and the window has no
            // application or document here; Visio places the anchored window as those arguments
            // ask.
            var window = new Window(null, null) { ID = ++_nextId, Caption = Convert.ToString(caption), Type = Convert.ToInt16(type ?? 0), WindowState = Convert.ToInt32(flags ?? 0), Owner = this };
            Items.Add(window);
            return window;
        }

        public Indexer<int, Window> ItemFromID => new Indexer<int, Window>(id => Items.FirstOrDefault(w => w.ID == id) ?? throw new System.Runtime.InteropServices.COMException("Invalid window identifier."));
    }

    public class ValidationIssue { }

    public class DataRecordset
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public VisioList<DataColumn> DataColumns { get; } = new VisioList<DataColumn>();
        internal readonly List<object[]> Rows = new List<object[]>();
        /// <summary>
        /// The criteria string is ignored and every row's ID is returned, unlike Visio, which
        /// returns only the rows that match it.
        /// </summary>
        public Array GetDataRowIDs(string criteria) => Enumerable.Range(1, Rows.Count).ToArray();
        public Array GetRowData(int dataRowID) => Rows[dataRowID - 1];
    }

    public class DataColumn
    {
        public string Name { get; set; }
    }
}
