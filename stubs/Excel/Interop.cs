// Stand-in for Microsoft.Office.Interop.Excel (Excel's COM object model; no registry serves it and Excel cannot run
// here): the objects and members the Mivevia add-in calls, working on in-memory workbooks (ExcelStandIn.Engine).
// Where the real embedded interop gives `object`, these give `dynamic`; COM indexed properties (Offset[..], Range[..],
// AddressLocal[..]) are properties returning an object with an indexer; invoking them VB-style on a dynamic object
// (`sheet.Range(a, b)`) works too (ComObject below).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ExcelStandIn;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlHAlign
    {
        xlHAlignCenter = -4108, xlHAlignCenterAcrossSelection = 7, xlHAlignDistributed = -4117, xlHAlignFill = 5,
        xlHAlignGeneral = 1, xlHAlignJustify = -4130, xlHAlignLeft = -4131, xlHAlignRight = -4152,
    }

    public enum XlUnderlineStyle
    {
        xlUnderlineStyleDouble = -4119, xlUnderlineStyleDoubleAccounting = 5, xlUnderlineStyleNone = -4142,
        xlUnderlineStyleSingle = 2, xlUnderlineStyleSingleAccounting = 4,
    }

    public enum XlBordersIndex
    {
        xlDiagonalDown = 5, xlDiagonalUp = 6, xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10,
        xlInsideVertical = 11, xlInsideHorizontal = 12,
    }

    public enum XlLineStyle
    {
        xlContinuous = 1, xlDash = -4115, xlDashDot = 4, xlDashDotDot = 5, xlDot = -4118, xlDouble = -4119,
        xlSlantDashDot = 13, xlLineStyleNone = -4142,
    }

    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }

    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }

    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }

    /// <summary>
    /// Base of the COM-like objects: on a dynamic receiver, `obj.Prop(a, b)` (how VB and IDispatch call an indexed
    /// property) indexes the object the property returns, and `obj.Prop()` reads the property.
    /// </summary>
    public abstract class ComObject : DynamicObject
    {
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            var prop = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetIndexParameters().Length == 0 &&
                                     string.Equals(p.Name, binder.Name, binder.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
            if (prop == null) return false;
            var value = prop.GetValue(this);
            if (args.Length == 0) { result = value; return true; }
            var indexer = value?.GetType().GetProperties().FirstOrDefault(p => p.GetIndexParameters().Length >= args.Length);
            if (indexer == null) return false;
            var ps = indexer.GetIndexParameters();
            var full = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                full[i] = i < args.Length ? args[i] : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
            try { result = indexer.GetValue(value, full); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return true;
        }
    }

    public class Application : ComObject
    {
        internal readonly List<Workbook> Books = new List<Workbook>();
        internal Workbook ActiveBook;
        internal int BookCounter;
        object statusBar = false;

        /// <summary>
        /// Starts with one open, active workbook, Book1, unlike Excel started through automation,
        /// which opens with no workbook.
        /// </summary>
        internal Application() { Workbooks.Add(); }

        public string Name => "Microsoft Excel";
        public Workbooks Workbooks => new Workbooks(this);
        public Workbook ActiveWorkbook => ActiveBook;
        public dynamic ActiveSheet => ActiveBook?.ActiveSheetObj;
        public Sheets Sheets => ActiveBook?.Sheets;
        public Sheets Worksheets => ActiveBook?.Sheets;
        public Window ActiveWindow => ActiveBook?.Win;
        public dynamic Selection => ActiveBook?.ActiveSheetObj.SelectionRange.Copy();
        public Range ActiveCell => ActiveBook?.ActiveSheetObj.ActiveRange.Copy();
        public Range Cells => ActiveBook?.ActiveSheetObj.Cells;
        public Range Rows => ActiveBook?.ActiveSheetObj.Rows;
        public Range Columns => ActiveBook?.ActiveSheetObj.Columns;
        /// <summary>Application.Range[cell1, cell2]: addresses refer to the active sheet, ranges to their own sheet.</summary>
        public RangeAccessor Range => new RangeAccessor(null);
        public Range get_Range(object Cell1, object Cell2 = null) => Engine.RangeFrom(null, Cell1, Cell2);

        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        /// <summary>The status bar text; false gives it back to Excel (reads false).</summary>
        public dynamic StatusBar
        {
            get => statusBar;
            set => statusBar = value is bool b && !b ? (object)false : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Recalculates every formula cell of every sheet; each first drops its Observe topics, so they are fetched again.</summary>
        public void CalculateFullRebuild() => Engine.Recalculate(this, true);
        /// <summary>
        /// Calculate takes the same path as CalculateFull in this stub, whereas in Excel Calculate
        /// recalculates only cells marked as needing it and CalculateFull recalculates every
        /// formula.
        /// </summary>
        public void CalculateFull() => Engine.Recalculate(this, false);
        public void Calculate() => Engine.Recalculate(this, false);
    }

    public class Workbooks : IEnumerable
    {
        readonly Application app;
        internal Workbooks(Application app) { this.app = app; }

        public Application Application => app;
        public dynamic Parent => app;
        public int Count => app.Books.Count;

        public Workbook this[object Index] =>
            Index is string s ? app.Books.FirstOrDefault(b => string.Equals(b.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Engine.BadIndex()
                              : Engine.At(app.Books, Engine.ToInt(Index));

        /// <summary>A new workbook "BookN" holding "Sheet1"; it becomes the active workbook.</summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored here; in Excel it names a file or a sheet-type constant that the
            // new workbook is built from.
            var book = new Workbook(app, "Book" + (++app.BookCounter));
            app.Books.Add(book);
            app.ActiveBook = book;
            return book;
        }

        public IEnumerator GetEnumerator() => app.Books.ToList().GetEnumerator();
    }

    public class Workbook : ComObject
    {
        internal readonly Application App;
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal Worksheet ActiveSheetObj;
        internal readonly Window Win;
        internal int SheetCounter;

        internal Workbook(Application app, string name)
        {
            App = app;
            Name = name;
            Win = new Window(this);
            ActiveSheetObj = NewSheet(0);
        }

        internal Worksheet NewSheet(int position)
        {
            string n;
            do n = "Sheet" + (++SheetCounter); while (SheetList.Any(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase)));
            var sheet = new Worksheet(this, n);
            SheetList.Insert(Math.Max(0, Math.Min(position, SheetList.Count)), sheet);
            return sheet;
        }

        public string Name { get; }
        public string FullName => Name;
        public Application Application => App;
        public dynamic Parent => App;
        public Sheets Sheets => new Sheets(this);
        public Sheets Worksheets => new Sheets(this);
        public dynamic ActiveSheet => ActiveSheetObj;
        public void Activate() => App.ActiveBook = this;
    }

    public class Sheets : IEnumerable
    {
        readonly Workbook book;
        internal Sheets(Workbook book) { this.book = book; }

        public Application Application => book.App;
        public dynamic Parent => book;
        public int Count => book.SheetList.Count;

        /// <summary>A sheet by name (any case) or by 1-based position; an unknown one throws COMException as Excel does.</summary>
        public dynamic this[object Index] =>
            Index is string s ? book.SheetList.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Engine.BadIndex()
                              : Engine.At(book.SheetList, Engine.ToInt(Index));

        /// <summary>Adds Count (default 1) new sheets before Before, after After, or else before the active sheet; the last becomes active and is returned.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Type is ignored, so every added sheet is a worksheet; in Excel, Type can ask for a
            // chart sheet or a template.
            int pos;
            if (!Engine.IsMissing(Before)) pos = ((Worksheet)Before).Index - 1;
            else if (!Engine.IsMissing(After)) pos = ((Worksheet)After).Index;
            else pos = book.SheetList.IndexOf(book.ActiveSheetObj);
            int n = Engine.IsMissing(Count) ? 1 : Math.Max(1, Engine.ToInt(Count));
            Worksheet last = null;
            for (int i = 0; i < n; i++) last = book.NewSheet(pos + i);
            last.Activate();
            return last;
        }

        public IEnumerator GetEnumerator() => book.SheetList.ToList().GetEnumerator();
    }

    public class Window : ComObject
    {
        readonly Workbook book;
        internal Window(Workbook book) { this.book = book; }

        Worksheet Sheet => book.ActiveSheetObj;
        public Application Application => book.App;
        public dynamic Parent => book;
        public string Caption => book.Name;
        public Range ActiveCell => Sheet.ActiveRange.Copy();
        public dynamic ActiveSheet => Sheet;
        public dynamic Selection => Sheet.SelectionRange.Copy();
        public int SplitRow { get => Sheet.SplitRow; set => Sheet.SplitRow = Math.Max(0, value); }
        public int SplitColumn { get => Sheet.SplitColumn; set => Sheet.SplitColumn = Math.Max(0, value); }
        public bool FreezePanes { get => Sheet.Frozen; set => Sheet.Frozen = value; }
    }

    public class Worksheet : ComObject
    {
        public const int MaxRow = 1048576, MaxColumn = 16384;
        static int lastId;
        internal readonly int SheetId = System.Threading.Interlocked.Increment(ref lastId);
        internal readonly Workbook Book;
        internal readonly Dictionary<long, CellData> Store = new Dictionary<long, CellData>();
        internal readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        internal readonly List<Range> Merges = new List<Range>();
        readonly List<WeakReference<Range>> live = new List<WeakReference<Range>>();
        int pruneAt = 4096;
        internal Range SelectionRange, ActiveRange;
        internal int SplitRow, SplitColumn;
        internal bool Frozen;
        string name;

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            this.name = name;
            SelectionRange = new Range(this, 1, 1, 1, 1);
            ActiveRange = new Range(this, 1, 1, 1, 1);
        }

        internal static long Key(int row, int col) => ((long)row << 15) | (uint)col;

        internal CellData GetCell(int row, int col, bool create)
        {
            if (Store.TryGetValue(Key(row, col), out var c) || !create) return c;
            c = new CellData(this, row, col);
            Store[Key(row, col)] = c;
            return c;
        }

        internal void Track(Range r)
        {
            live.Add(new WeakReference<Range>(r));
            if (live.Count > pruneAt)
            {
                live.RemoveAll(w => !w.TryGetTarget(out _));
                pruneAt = Math.Max(4096, live.Count * 2);
            }
        }

        /// <summary>Inserts blank cells at the rectangle: the cells (and the ranges the code holds) from there on move down or right.</summary>
        internal void InsertBlock(int r1, int c1, int r2, int c2, bool down)
        {
            int n = down ? r2 - r1 + 1 : c2 - c1 + 1;
            var moved = Store.Values.ToList();
            Store.Clear();
            foreach (var c in moved)
            {
                if (down && c.Col >= c1 && c.Col <= c2 && c.Row >= r1) c.Row += n;
                else if (!down && c.Row >= r1 && c.Row <= r2 && c.Col >= c1) c.Col += n;
                if (c.Row > MaxRow || c.Col > MaxColumn) { Engine.DropTopics(c); continue; }
                Store[Key(c.Row, c.Col)] = c;
            }
            foreach (var w in live)
            {
                if (!w.TryGetTarget(out var r)) continue;
                if (down && r.C1 >= c1 && r.C2 <= c2)
                {
                    if (r.R1 >= r1) r.R1 = Math.Min(MaxRow, r.R1 + n);
                    if (r.R2 >= r1) r.R2 = Math.Min(MaxRow, r.R2 + n);
                }
                else if (!down && r.R1 >= r1 && r.R2 <= r2)
                {
                    if (r.C1 >= c1) r.C1 = Math.Min(MaxColumn, r.C1 + n);
                    if (r.C2 >= c1) r.C2 = Math.Min(MaxColumn, r.C2 + n);
                }
            }
            if (!down && r1 == 1 && r2 == MaxRow)
            {
                var old = Widths.ToList();
                Widths.Clear();
                foreach (var kv in old) Widths[kv.Key >= c1 ? kv.Key + n : kv.Key] = kv.Value;
                if (c1 > 1 && Widths.TryGetValue(c1 - 1, out var left))
                    for (int i = 0; i < n; i++) Widths[c1 + i] = left;   // a new column takes the format of the one on its left
            }
        }

        public Application Application => Book.App;
        public dynamic Parent => Book;
        public int Index => Book.SheetList.IndexOf(this) + 1;

        public string Name
        {
            get => name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.Length > 31 || value.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0 ||
                    Book.SheetList.Any(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new COMException("That sheet name is not valid or is taken: " + value, unchecked((int)0x800A03EC));
                name = value;
            }
        }

        public Range Cells => new Range(this, 1, 1, MaxRow, MaxColumn);
        public Range Rows => new Range(this, 1, 1, MaxRow, MaxColumn, RangeKind.Rows);
        public Range Columns => new Range(this, 1, 1, MaxRow, MaxColumn, RangeKind.Columns);
        /// <summary>Worksheet.Range[cell1, cell2] ("A1", "A1:B3", or ranges).</summary>
        public RangeAccessor Range => new RangeAccessor(this);
        public Range get_Range(object Cell1, object Cell2 = null) => Engine.RangeFrom(this, Cell1, Cell2);
        public Hyperlinks Hyperlinks => new Hyperlinks(this);

        /// <summary>The rectangle holding every non-blank cell (A1 when there is none).</summary>
        public Range UsedRange
        {
            get
            {
                var cells = Store.Values.Where(c => !c.IsBlank).ToList();
                if (cells.Count == 0) return new Range(this, 1, 1, 1, 1);
                return new Range(this, cells.Min(c => c.Row), cells.Min(c => c.Col), cells.Max(c => c.Row), cells.Max(c => c.Col));
            }
        }

        public void Activate() { Book.ActiveSheetObj = this; Book.Activate(); }
        /// <summary>
        /// Replace is ignored, so the sheet is only activated; in Excel, Replace set to False adds
        /// the sheet to the current selection of sheets instead of replacing it.
        /// </summary>
        public void Select(object Replace = null) => Activate();
        public void Calculate() => Engine.RecalculateSheet(this, false);

        public void Delete()
        {
            // No confirmation is shown here, whatever DisplayAlerts holds; in Excel, deleting a
            // sheet asks the user first while DisplayAlerts is true.
            if (Book.SheetList.Count == 1) throw new COMException("A workbook must contain at least one visible worksheet.", unchecked((int)0x800A03EC));
            int i = Book.SheetList.IndexOf(this);
            foreach (var c in Store.Values) Engine.DropTopics(c);
            Book.SheetList.Remove(this);
            if (Book.ActiveSheetObj == this) Book.ActiveSheetObj = Book.SheetList[Math.Min(i, Book.SheetList.Count - 1)];
        }
    }

    internal enum RangeKind { Cells, Rows, Columns }

    /// <summary>The object behind Application.Range[..] and Worksheet.Range[..].</summary>
    public sealed class RangeAccessor
    {
        readonly Worksheet sheet;
        internal RangeAccessor(Worksheet sheet) { this.sheet = sheet; }
        public Range this[object Cell1, object Cell2 = null] => Engine.RangeFrom(sheet, Cell1, Cell2);
    }

    /// <summary>The object behind Range.Offset[rowOffset, columnOffset] (column offset optional).</summary>
    public sealed class OffsetAccessor
    {
        readonly Range r;
        internal OffsetAccessor(Range r) { this.r = r; }
        public Range this[object RowOffset, object ColumnOffset = null]
        {
            get
            {
                int dr = Engine.IsMissing(RowOffset) ? 0 : Engine.ToInt(RowOffset), dc = Engine.IsMissing(ColumnOffset) ? 0 : Engine.ToInt(ColumnOffset);
                return new Range(r.Sheet, r.R1 + dr, r.C1 + dc, r.R2 + dr, r.C2 + dc);
            }
        }
    }

    /// <summary>The object behind Range.Resize[rowSize, columnSize].</summary>
    public sealed class ResizeAccessor
    {
        readonly Range r;
        internal ResizeAccessor(Range r) { this.r = r; }
        public Range this[object RowSize, object ColumnSize = null]
        {
            get
            {
                int rows = Engine.IsMissing(RowSize) ? r.R2 - r.R1 + 1 : Engine.ToInt(RowSize);
                int cols = Engine.IsMissing(ColumnSize) ? r.C2 - r.C1 + 1 : Engine.ToInt(ColumnSize);
                return new Range(r.Sheet, r.R1, r.C1, r.R1 + rows - 1, r.C1 + cols - 1);
            }
        }
    }

    /// <summary>The object behind Range.AddressLocal[RowAbsolute:, ColumnAbsolute:, ...]; as a string it is the "$B$4" address.</summary>
    public sealed class AddressAccessor
    {
        readonly Range r;
        internal AddressAccessor(Range r) { this.r = r; }
        public string this[object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null] =>
            r.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);
        public override string ToString() => r.get_Address();
        public static implicit operator string(AddressAccessor a) => a.ToString();
    }

    public class Range : ComObject, IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal int R1, C1, R2, C2;
        internal readonly RangeKind Kind;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, RangeKind kind = RangeKind.Cells)
        {
            if (Math.Min(r1, r2) < 1 || Math.Min(c1, c2) < 1 || Math.Max(r1, r2) > Worksheet.MaxRow || Math.Max(c1, c2) > Worksheet.MaxColumn)
                throw new COMException("Exception from HRESULT: 0x800A03EC (the range is outside the sheet)", unchecked((int)0x800A03EC));
            Sheet = sheet;
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2); C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
            Kind = kind;
            sheet.Track(this);
        }

        internal Range Copy() => new Range(Sheet, R1, C1, R2, C2);
        internal long CellCount => (long)(R2 - R1 + 1) * (C2 - C1 + 1);
        internal bool IsSingle => R1 == R2 && C1 == C2;
        internal CellData FirstCell => Sheet.GetCell(R1, C1, false);
        internal bool Contains(int row, int col) => row >= R1 && row <= R2 && col >= C1 && col <= C2;

        /// <summary>The cells a change applies to: every cell of the range, or only the cells in use for whole rows/columns and huge ranges.</summary>
        internal IEnumerable<CellData> Targets()
        {
            // For whole rows or columns, and for more than 200000 cells, only cells already in the
            // store are changed, so assigning a value there leaves empty cells empty; Excel writes
            // the value into every cell of the range.
            bool whole = (C1 == 1 && C2 == Worksheet.MaxColumn) || (R1 == 1 && R2 == Worksheet.MaxRow);
            if (!whole && CellCount <= 200000)
            {
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++)
                        yield return Sheet.GetCell(r, c, true);
            }
            else
                foreach (var c in Sheet.Store.Values.Where(x => Contains(x.Row, x.Col)).ToList()) yield return c;
        }

        /// <summary>
        /// Format getters of Range, as well as those of Font, Interior and Border below, read only
        /// the first cell, or give the default when that cell was never created; Excel gives null
        /// when the cells of a range differ.
        /// </summary>
        T Get<T>(Func<CellData, T> f, T dflt) { var c = FirstCell; return c == null ? dflt : f(c); }
        internal void Set(Action<CellData> f) { foreach (var c in Targets()) f(c); }

        public Application Application => Sheet.Book.App;
        public Worksheet Worksheet => Sheet;
        public dynamic Parent => Sheet;
        public int Row => R1;
        public int Column => C1;

        public int Count => Kind == RangeKind.Rows ? R2 - R1 + 1 : Kind == RangeKind.Columns ? C2 - C1 + 1 : checked((int)CellCount);
        public long CountLarge => Kind == RangeKind.Rows ? R2 - R1 + 1 : Kind == RangeKind.Columns ? C2 - C1 + 1 : CellCount;
        public Range Cells => new Range(Sheet, R1, C1, R2, C2);
        public Range Rows => new Range(Sheet, R1, C1, R2, C2, RangeKind.Rows);
        public Range Columns => new Range(Sheet, R1, C1, R2, C2, RangeKind.Columns);
        public Range EntireRow => new Range(Sheet, R1, 1, R2, Worksheet.MaxColumn);
        public Range EntireColumn => new Range(Sheet, 1, C1, Worksheet.MaxRow, C2);
        public OffsetAccessor Offset => new OffsetAccessor(this);
        public ResizeAccessor Resize => new ResizeAccessor(this);
        public AddressAccessor AddressLocal => new AddressAccessor(this);

        /// <summary>range[row, column] (1-based, relative to the range); range[n] is the n-th cell, or the n-th row/column of Rows/Columns.</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => ItemAt(RowIndex, ColumnIndex);
            set => ItemAt(RowIndex, ColumnIndex).Value2 = value is Range src ? src.Value2 : value;
        }

        internal Range ItemAt(object rowIndex, object columnIndex)
        {
            if (Engine.IsMissing(columnIndex))
            {
                if (Kind == RangeKind.Columns)
                {
                    int col = rowIndex is string letters ? Engine.ColumnNumber(letters) : C1 + Engine.ToInt(rowIndex) - 1;
                    return new Range(Sheet, R1, col, R2, col);
                }
                int n = Engine.ToInt(rowIndex);
                if (Kind == RangeKind.Rows) return new Range(Sheet, R1 + n - 1, C1, R1 + n - 1, C2);
                int w = C2 - C1 + 1;
                return new Range(Sheet, R1 + (n - 1) / w, C1 + (n - 1) % w, R1 + (n - 1) / w, C1 + (n - 1) % w);
            }
            int r = R1 + Engine.ToInt(rowIndex) - 1;
            int c = columnIndex is string s ? Engine.ColumnNumber(s) : C1 + Engine.ToInt(columnIndex) - 1;
            return new Range(Sheet, r, c, r, c);
        }

        public IEnumerator GetEnumerator()
        {
            if (Kind == RangeKind.Rows) for (int r = R1; r <= R2; r++) yield return new Range(Sheet, r, C1, r, C2);
            else if (Kind == RangeKind.Columns) for (int c = C1; c <= C2; c++) yield return new Range(Sheet, R1, c, R2, c);
            else for (int r = R1; r <= R2; r++) for (int c = C1; c <= C2; c++) yield return new Range(Sheet, r, c, r, c);
        }

        object Values(Func<CellData, object> f)
        {
            if (IsSingle) return f(FirstCell);
            if (CellCount > 1000000) throw new COMException("Range too large to read", unchecked((int)0x8007000E));
            var a = Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    a.SetValue(f(Sheet.GetCell(r, c, false)), r - R1 + 1, c - C1 + 1);
            return a;
        }

        void Put(object value)
        {
            if (value is Array a && a.Rank <= 2)
            {
                int rows = a.Rank == 2 ? a.GetLength(0) : 1, cols = a.Rank == 2 ? a.GetLength(1) : a.Length;
                // An array smaller than the range fills only its own part and leaves the rest
                // untouched, whereas Excel fills the surplus cells with #N/A; an array larger than
                // the range is cut to fit, as in Excel.
                for (int i = 0; i < Math.Min(rows, R2 - R1 + 1); i++)
                    for (int j = 0; j < Math.Min(cols, C2 - C1 + 1); j++)
                    {
                        var v = a.Rank == 2 ? a.GetValue(a.GetLowerBound(0) + i, a.GetLowerBound(1) + j) : a.GetValue(a.GetLowerBound(0) + j);
                        Engine.SetInput(Sheet.GetCell(R1 + i, C1 + j, true), v);
                    }
                return;
            }
            foreach (var c in Targets().ToList()) Engine.SetInput(c, value);
        }

        /// <summary>The cell's value: double, string, bool, an Int32 error code as COM gives (#N/A is -2146826246), or null when empty.</summary>
        public dynamic Value { get => Values(Engine.ComValue); set => Put(value); }
        /// <summary>
        /// Value and Value2 behave alike here; in Excel, Value gives date cells as DateTime and
        /// currency-formatted cells as Decimal, where Value2 gives doubles.
        /// </summary>
        public dynamic Value2 { get => Values(Engine.ComValue); set => Put(value); }
        /// <summary>The formula, or the constant as text ("" when empty); setting text that starts with "=" enters a formula.</summary>
        public dynamic Formula { get => Values(Engine.FormulaText); set => Put(value); }
        public dynamic FormulaLocal { get => Formula; set => Formula = value; }
        public dynamic Text => IsSingle ? Engine.DisplayText(FirstCell) : null;

        public dynamic HasFormula
        {
            get
            {
                if (IsSingle) return FirstCell?.Formula != null;
                int n = Sheet.Store.Values.Count(c => c.Formula != null && Contains(c.Row, c.Col));
                return n == 0 ? (object)false : n == CellCount ? (object)true : null;
            }
        }

        public dynamic NumberFormat { get => Get(c => c.NumberFormat, "General"); set { string f = Convert.ToString(value); Set(c => c.NumberFormat = string.IsNullOrEmpty(f) ? "General" : f); } }
        public dynamic NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }
        public dynamic IndentLevel { get => Get(c => c.Indent, 0); set { int i = Engine.ToInt(value); Set(c => c.Indent = i); } }
        public dynamic HorizontalAlignment { get => Get(c => c.HAlign, (int)XlHAlign.xlHAlignGeneral); set { int a = Engine.ToInt(value); Set(c => c.HAlign = a); } }
        public string ID { get => Get(c => c.Id, ""); set => Set(c => c.Id = value ?? ""); }

        public dynamic ColumnWidth
        {
            // The width of the first column is given even when the columns differ, where Excel
            // gives null.
            get => Sheet.Widths.TryGetValue(C1, out var w) ? w : 8.43;
            set { double w = Engine.ToDouble(value); for (int c = C1; c <= C2; c++) Sheet.Widths[c] = w; }
        }

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(Sheet, this);

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null)
        {
            // ReferenceStyle and RelativeTo are ignored, so the address is always in A1 style,
            // whereas Excel gives R1C1 addresses for xlR1C1. External sheet names are not quoted,
            // whereas Excel wraps names holding spaces in single quotes, as in '[Book1]My
            // Sheet'!$A$1.
            bool ra = Engine.IsMissing(RowAbsolute) || Engine.ToBool(RowAbsolute), ca = Engine.IsMissing(ColumnAbsolute) || Engine.ToBool(ColumnAbsolute);
            string R(int r) => (ra ? "$" : "") + r;
            string C(int c) => (ca ? "$" : "") + Engine.ColumnName(c);
            string a;
            if (C1 == 1 && C2 == Worksheet.MaxColumn) a = R(R1) + ":" + R(R2);
            else if (R1 == 1 && R2 == Worksheet.MaxRow) a = C(C1) + ":" + C(C2);
            else a = C(C1) + R(R1) + (IsSingle ? "" : ":" + C(C2) + R(R2));
            if (!Engine.IsMissing(External) && Engine.ToBool(External)) a = "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + a;
            return a;
        }

        /// <summary>Selects the range on its sheet (activating the sheet); the active cell becomes its first cell.</summary>
        public dynamic Select()
        {
            Sheet.Activate();
            Sheet.SelectionRange = Copy();
            Sheet.ActiveRange = new Range(Sheet, R1, C1, R1, C1);
            return true;
        }

        /// <summary>Makes a cell the active cell (keeping the selection when the cell lies in it), or selects a larger range.</summary>
        public dynamic Activate()
        {
            if (!IsSingle || !Sheet.SelectionRange.Contains(R1, C1) || Sheet.Book.App.ActiveBook != Sheet.Book || Sheet.Book.ActiveSheetObj != Sheet) return Select();
            Sheet.ActiveRange = Copy();
            return true;
        }

        /// <summary>Inserts blank cells here; entire rows shift down, entire columns right, otherwise as Shift says (default by shape).</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            // CopyOrigin is ignored and inserted cells start unformatted, except that inserted
            // whole columns take the width of the column on their left; Excel by default gives
            // inserted cells the formatting of the cells above or to the left.
            bool entireRows = C1 == 1 && C2 == Worksheet.MaxColumn, entireCols = R1 == 1 && R2 == Worksheet.MaxRow;
            bool down = entireRows || (!entireCols &&
                (Engine.IsMissing(Shift) ? C2 - C1 >= R2 - R1 : Engine.ToInt(Shift) == (int)XlInsertShiftDirection.xlShiftDown));
            Sheet.InsertBlock(R1, C1, R2, C2, down);
            return true;
        }

        /// <summary>Merges the cells: the top-left cell keeps its value, the others are cleared.</summary>
        public dynamic Merge(object Across = null)
        {
            // Across is ignored, so the whole rectangle becomes one merged area; in Excel, Across
            // set to True merges each row of the range separately. No warning is shown about the
            // values that are cleared, whereas Excel warns while DisplayAlerts is true.
            if (IsSingle) return null;
            Sheet.Merges.RemoveAll(m => m.R1 <= R2 && m.R2 >= R1 && m.C1 <= C2 && m.C2 >= C1);
            Sheet.Merges.Add(Copy());
            foreach (var c in Sheet.Store.Values.Where(c => Contains(c.Row, c.Col) && !(c.Row == R1 && c.Col == C1)).ToList())
                Engine.SetInput(c, null);
            return null;
        }

        public dynamic UnMerge()
        {
            Sheet.Merges.RemoveAll(m => m.R1 <= R2 && m.R2 >= R1 && m.C1 <= C2 && m.C2 >= C1);
            return null;
        }

        public dynamic MergeCells
        {
            get => Sheet.Merges.Any(m => m.R1 <= R1 && m.R2 >= R2 && m.C1 <= C1 && m.C2 >= C2);
            set { if (Engine.ToBool(value)) Merge(); else UnMerge(); }
        }

        public Range MergeArea
        {
            get
            {
                var m = Sheet.Merges.FirstOrDefault(x => x.Contains(R1, C1));
                return m == null ? new Range(Sheet, R1, C1, R1, C1) : m.Copy();
            }
        }

        public dynamic Calculate()
        {
            foreach (var c in Sheet.Store.Values.Where(c => c.Formula != null && Contains(c.Row, c.Col)).ToList()) Engine.Recalc(c);
            return true;
        }

        public dynamic ClearContents()
        {
            foreach (var c in Sheet.Store.Values.Where(c => Contains(c.Row, c.Col)).ToList()) Engine.SetInput(c, null);
            return true;
        }

        public dynamic Clear()
        {
            ClearContents();
            foreach (var c in Sheet.Store.Values.Where(c => Contains(c.Row, c.Col)).ToList()) c.ClearFormats();
            return true;
        }

        public override string ToString() => Sheet.Name + "!" + get_Address(false, false);
    }

    public class Font
    {
        readonly Range r;
        internal Font(Range r) { this.r = r; }
        T Get<T>(Func<CellData, T> f, T dflt) { var c = r.FirstCell; return c == null ? dflt : f(c); }

        public dynamic Bold { get => Get(c => c.Bold, false); set { bool b = Engine.ToBool(value); r.Set(c => c.Bold = b); } }
        public dynamic Italic { get => Get(c => c.Italic, false); set { bool b = Engine.ToBool(value); r.Set(c => c.Italic = b); } }
        /// <summary>An XlUnderlineStyle number; true means single, false none.</summary>
        public dynamic Underline
        {
            get => Get(c => c.Underline, (int)XlUnderlineStyle.xlUnderlineStyleNone);
            set
            {
                int u = value is bool b ? (b ? (int)XlUnderlineStyle.xlUnderlineStyleSingle : (int)XlUnderlineStyle.xlUnderlineStyleNone) : Engine.ToInt(value);
                r.Set(c => c.Underline = u);
            }
        }
        public dynamic Size { get => Get(c => c.Size ?? 11d, 11d); set { double s = Engine.ToDouble(value); r.Set(c => c.Size = s); } }
        public dynamic Name { get => Get(c => c.FontName ?? "Calibri", "Calibri"); set { string n = Convert.ToString(value); r.Set(c => c.FontName = n); } }
        public dynamic Color { get => Get(c => c.FontColor ?? 0, 0); set { int col = Engine.ToOleColor(value); r.Set(c => c.FontColor = col); } }
    }

    public class Interior
    {
        readonly Range r;
        internal Interior(Range r) { this.r = r; }

        /// <summary>The fill as an OLE (BGR) number; System.Drawing.Color values are accepted too.</summary>
        public dynamic Color
        {
            get => r.FirstCell?.Fill ?? 16777215;
            set { int col = Engine.ToOleColor(value); r.Set(c => { c.Fill = col; c.FillIndex = null; }); }
        }

        public dynamic ColorIndex
        {
            get => r.FirstCell?.FillIndex ?? -4142;
            set { int i = Engine.ToInt(value); r.Set(c => { c.FillIndex = i == -4142 ? (int?)null : i; c.Fill = null; }); }
        }
    }

    public class Borders : IEnumerable
    {
        static readonly int[] Edges = { 7, 8, 9, 10 };
        readonly Range r;
        internal Borders(Range r) { this.r = r; }

        public Border this[XlBordersIndex Index] => new Border(r, (int)Index);
        public int Count => 6;
        public IEnumerator GetEnumerator() => Edges.Select(e => new Border(r, e)).GetEnumerator();

        // Setting these on Borders applies them to the four edges.
        public dynamic LineStyle { get => this[XlBordersIndex.xlEdgeTop].LineStyle; set { foreach (Border b in this) b.LineStyle = value; } }
        public dynamic Weight { get => this[XlBordersIndex.xlEdgeTop].Weight; set { foreach (Border b in this) b.Weight = value; } }
        public dynamic ColorIndex { get => this[XlBordersIndex.xlEdgeTop].ColorIndex; set { foreach (Border b in this) b.ColorIndex = value; } }
        public dynamic Color { get => this[XlBordersIndex.xlEdgeTop].Color; set { foreach (Border b in this) b.Color = value; } }
    }

    public class Border
    {
        readonly Range r;
        readonly int index;
        internal Border(Range r, int index) { this.r = r; this.index = index; }

        BorderData Read() { var c = r.FirstCell; return c?.Borders != null && c.Borders.TryGetValue(index, out var b) ? b : null; }
        void Write(Action<BorderData> f) => r.Set(c =>
        {
            if (c.Borders == null) c.Borders = new Dictionary<int, BorderData>();
            if (!c.Borders.TryGetValue(index, out var b)) c.Borders[index] = b = new BorderData();
            f(b);
        });

        public dynamic LineStyle { get => Read()?.LineStyle ?? (int)XlLineStyle.xlLineStyleNone; set { int v = Engine.ToInt(value); Write(b => b.LineStyle = v); } }
        public dynamic Weight { get => Read()?.Weight ?? (int)XlBorderWeight.xlThin; set { int v = Engine.ToInt(value); Write(b => b.Weight = v); } }
        public dynamic ColorIndex { get => Read()?.ColorIndex ?? -4105; set { int v = Engine.ToInt(value); Write(b => b.ColorIndex = v); } }
        public dynamic Color { get => Read()?.Color ?? 0; set { int v = Engine.ToOleColor(value); Write(b => b.Color = v); } }
        public dynamic TintAndShade { get => Read()?.TintAndShade ?? 0d; set { double v = Engine.ToDouble(value); Write(b => b.TintAndShade = v); } }
    }

    public class Hyperlink
    {
        internal CellData Cell;
        public string Address { get; set; }
        public string SubAddress { get; set; }
        public string ScreenTip { get; set; }
        public string TextToDisplay { get; set; }
        public Range Range => new Range(Cell.Sheet, Cell.Row, Cell.Col, Cell.Row, Cell.Col);
    }

    public class Hyperlinks : IEnumerable
    {
        readonly Worksheet sheet;
        readonly Range within;
        internal Hyperlinks(Worksheet sheet, Range within = null) { this.sheet = sheet; this.within = within; }

        List<Hyperlink> All() => sheet.Store.Values.Where(c => c.Link != null && (within == null || within.Contains(c.Row, c.Col)))
            .OrderBy(c => c.Row).ThenBy(c => c.Col).Select(c => c.Link).ToList();

        public int Count => All().Count;
        public Hyperlink this[object Index] => Engine.At(All(), Engine.ToInt(Index));
        public IEnumerator GetEnumerator() => All().GetEnumerator();

        /// <summary>Links the anchor's cells to the address; an empty cell shows TextToDisplay, or the address.</summary>
        public dynamic Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            var range = Anchor as Range ?? throw new ArgumentException("Anchor must be a Range", nameof(Anchor));
            Hyperlink last = null;
            foreach (var c in range.Targets().ToList())
            {
                last = c.Link = new Hyperlink
                {
                    Cell = c, Address = Address,
                    SubAddress = Engine.IsMissing(SubAddress) ? null : Convert.ToString(SubAddress),
                    ScreenTip = Engine.IsMissing(ScreenTip) ? null : Convert.ToString(ScreenTip),
                    TextToDisplay = Engine.IsMissing(TextToDisplay) ? null : Convert.ToString(TextToDisplay),
                };
                if (last.TextToDisplay != null) Engine.SetInput(c, last.TextToDisplay);
                else if (c.Value == null && c.Formula == null) Engine.SetInput(c, Address);
            }
            return last;
        }
    }
}
