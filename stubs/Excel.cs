// Stand-in for Excel (Microsoft.Office.Interop.Excel): an in-memory application, workbook and
// worksheet that keep the values and formatting the add-in sets, so an export can be followed and
// checked. Not a rebuild of Excel: nothing is shown, calculated or saved.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlRgbColor { rgbLightBlue = 15128749 }
    public enum XlHAlign { xlHAlignCenter = -4108 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; } = true;
        public Window ActiveWindow { get; } = new Window();
        public void Quit() { }
    }

    public class Window
    {
        public bool FreezePanes { get; set; }
    }

    public class Workbooks
    {
        public List<Workbook> Items { get; } = new List<Workbook>();
        /// <summary>
        /// The template argument is ignored and the new workbook always holds one sheet named
        /// Sheet1, whereas Excel builds the workbook from the given template.
        /// </summary>
        public Workbook Add(object template = null)
        {
            var workbook = new Workbook();
            Items.Add(workbook);
            return workbook;
        }
    }

    public interface _Workbook
    {
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
    }

    public class Workbook : _Workbook
    {
        public Sheets Sheets { get; } = new Sheets();
        /// <summary>
        /// This does nothing in this stub, and Application.Quit is empty as well; Excel closes the
        /// workbook and quits the application.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null) { }
    }

    public class Sheets
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet> { new Worksheet { Name = "Sheet1" } };
        /// <summary>
        /// Only a number works here, because a sheet name fails the int cast; Excel also accepts
        /// the sheet's name.
        /// </summary>
        public object this[object index] => _sheets[(int)index - 1];
    }

    public class Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), object> Values = new Dictionary<(int, int), object>();
        public string Name { get; set; }
        public CellsAccessor Cells => new CellsAccessor(this);
        public Range Columns => new Range(this, 1, 1, int.MaxValue, int.MaxValue);
        public RowsAccessor Rows => new RowsAccessor(this);
        public ListObjects ListObjects { get; } = new ListObjects();
        /// <summary>Every range the add-in formatted or selected, with its formatting.</summary>
        public List<Range> Ranges { get; } = new List<Range>();
        public RangeAccessor Range => new RangeAccessor(this);
        internal Range Register(Range range) { Ranges.Add(range); return range; }
    }

    public class CellsAccessor
    {
        private readonly Worksheet _sheet;
        internal CellsAccessor(Worksheet sheet) { _sheet = sheet; }
        public dynamic this[int row, int column]
        {
            get => _sheet.Register(new Range(_sheet, row, column, row, column));
            set => _sheet.Values[(row, column)] = value;
        }
    }

    public class RangeAccessor
    {
        private readonly Worksheet _sheet;
        internal RangeAccessor(Worksheet sheet) { _sheet = sheet; }
        public Range this[object cell1, object cell2] =>
            _sheet.Register(new Range(_sheet, ((Range)cell1).Row, ((Range)cell1).Column, ((Range)cell2).LastRow, ((Range)cell2).LastColumn));
    }

    public class RowsAccessor
    {
        private readonly Worksheet _sheet;
        internal RowsAccessor(Worksheet sheet) { _sheet = sheet; }
        public dynamic this[int row] => _sheet.Register(new Range(_sheet, row, 1, row, int.MaxValue));
    }

    public class Range
    {
        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            Row = row; Column = column; LastRow = lastRow; LastColumn = lastColumn;
        }
        public int Row { get; }
        public int Column { get; }
        public int LastRow { get; }
        public int LastColumn { get; }
        public Font Font { get; } = new Font();
        public Interior Interior { get; } = new Interior();
        public object HorizontalAlignment { get; set; }
        /// <summary>
        /// Both methods only return true in this stub, whereas Excel selects the range and resizes
        /// its rows or columns to fit.
        /// </summary>
        public object Select() => true;
        public object AutoFit() => true;
    }

    public class Font
    {
        public object Bold { get; set; }
        public object Size { get; set; }
    }

    public class Interior
    {
        public object Color { get; set; }
    }

    public class ListObjects
    {
        public List<ListObject> Items { get; } = new List<ListObject>();
        public ListObject Add(XlListObjectSourceType SourceType, object Source, object LinkSource, XlYesNoGuess XlListObjectHasHeaders, object Destination)
        {
            var list = new ListObject { Range = (Range)Source };
            Items.Add(list);
            return list;
        }
    }

    public class ListObject
    {
        public string Name { get; set; }
        public object TableStyle { get; set; }
        public Range Range { get; set; }
    }
}
