// Stand-in for Excel's own work (no Excel can run here): the in-memory cells, the calculation of the formulas the
// add-in writes (=Name(args), optional leading minus and trailing /number) through the registered functions, the
// ExcelAsyncUtil.Observe topics, the macro queue on the host thread, and the C API calls XlCall sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration;
using ExcelDna.Logging;
using ExcelDna.Registration;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    internal sealed class BorderData
    {
        internal int? LineStyle, Weight, ColorIndex, Color;
        internal double? TintAndShade;
    }

    /// <summary>One cell: its formula and value (double, string, bool, ExcelError or null) and its formats.</summary>
    internal sealed class CellData
    {
        internal readonly Worksheet Sheet;
        internal int Row, Col;
        internal string Formula;
        internal ParsedFormula Parsed;
        internal object Value;
        internal string NumberFormat = "General";
        internal bool Bold, Italic;
        internal int Underline = -4142;
        internal double? Size;
        internal string FontName;
        internal int? FontColor, Fill, FillIndex;
        internal int Indent;
        internal int HAlign = 1;
        internal Dictionary<int, BorderData> Borders;
        internal string Id = "";
        internal Hyperlink Link;
        internal HashSet<Topic> Topics = new HashSet<Topic>();

        internal CellData(Worksheet sheet, int row, int col) { Sheet = sheet; Row = row; Col = col; }

        internal bool IsBlank =>
            Formula == null && Value == null && NumberFormat == "General" && !Bold && !Italic && Underline == -4142 &&
            Size == null && FontName == null && FontColor == null && Fill == null && FillIndex == null && Indent == 0 &&
            HAlign == 1 && (Borders == null || Borders.Count == 0) && Id == "" && Link == null;

        internal void ClearFormats()
        {
            NumberFormat = "General"; Bold = Italic = false; Underline = -4142; Size = null; FontName = null;
            FontColor = Fill = FillIndex = null; Indent = 0; HAlign = 1; Borders = null;
        }
    }

    internal enum ArgKind { Missing, Constant, Ref, Bad }

    internal sealed class Arg
    {
        internal ArgKind Kind;
        internal object Value;
        internal int Row, Col;
    }

    /// <summary>A formula of the shapes the add-in writes: [-] (Name(arg, ...) | arg) [/ number].</summary>
    internal sealed class ParsedFormula
    {
        internal bool Ok;
        internal bool Negate;
        internal string Function;
        internal List<Arg> Args = new List<Arg>();
        internal Arg Atom;
        internal double? Divisor;

        internal bool References(int row, int col) =>
            Args.Any(a => a.Kind == ArgKind.Ref && a.Row == row && a.Col == col) ||
            (Atom != null && Atom.Kind == ArgKind.Ref && Atom.Row == row && Atom.Col == col);
    }

    internal sealed class TopicKey : IEquatable<TopicKey>
    {
        readonly string name;
        readonly object[] values;
        internal TopicKey(string name, object[] values) { this.name = name ?? ""; this.values = values; }
        public bool Equals(TopicKey o) => o != null && o.name == name && o.values.Length == values.Length && values.Zip(o.values, Equals).All(x => x);
        public override bool Equals(object obj) => Equals(obj as TopicKey);
        public override int GetHashCode() => values.Aggregate(name.GetHashCode(), (h, v) => h * 31 + (v?.GetHashCode() ?? 0));
        public override string ToString() => name + "(" + string.Join(", ", values.Select(v => v ?? "null")) + ")";
    }

    /// <summary>An Observe topic: the observable's latest value and the cells that use it.</summary>
    internal sealed class Topic : IExcelObserver
    {
        internal readonly TopicKey Key;
        internal readonly HashSet<CellData> Cells = new HashSet<CellData>();   // host thread only
        internal object Value;
        internal bool HasValue, Completed, Disposed;
        internal IDisposable Subscription;

        internal Topic(TopicKey key) { Key = key; }

        internal bool Waiting { get { lock (this) return !HasValue && !Completed && !Disposed; } }

        public void OnNext(object value)
        {
            lock (this)
            {
                if (Disposed) return;
                Value = value;
                HasValue = true;
            }
            Engine.Post(() => Engine.TopicUpdated(this));
        }

        public void OnError(Exception exception)
        {
            LogDisplay.RecordLine("Observe {0} failed: {1}", Key, exception?.Message);
            OnNext(ExcelError.ExcelErrorValue);
        }

        public void OnCompleted() { lock (this) Completed = true; }
    }

    internal static class Engine
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly CultureInfo UsCulture = new CultureInfo("en-US");
        static readonly object MissingArg = new object(), EmptyArg = new object();
        static readonly Dictionary<string, ExcelFunctionRegistration> functions = new Dictionary<string, ExcelFunctionRegistration>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> functionOrder = new List<string>();
        static readonly Dictionary<TopicKey, Topic> topics = new Dictionary<TopicKey, Topic>();
        static int pending;
        static Range clipboard;

        [ThreadStatic] static CellData current;
        [ThreadStatic] static HashSet<Topic> currentTopics;
        [ThreadStatic] static int depth;

        // ---------- functions ----------

        internal static void RegisterFunction(ExcelFunctionRegistration r)
        {
            lock (functions)
            {
                if (!functions.ContainsKey(r.Name)) functionOrder.Add(r.Name);
                else functionOrder[functionOrder.FindIndex(n => string.Equals(n, r.Name, StringComparison.OrdinalIgnoreCase))] = r.Name;
                functions[r.Name] = r;
            }
        }

        internal static IReadOnlyList<string> FunctionNames { get { lock (functions) return functionOrder.ToArray(); } }

        static ExcelFunctionRegistration Function(string name) { lock (functions) return functions.TryGetValue(name, out var r) ? r : null; }

        // ---------- small conversions ----------

        internal static bool IsMissing(object o) => o == null || o is Missing || o is DBNull;

        internal static int ToInt(object o)
        {
            switch (o)
            {
                case null: return 0;
                case Enum e: return Convert.ToInt32(e, Inv);
                case double d: return (int)Math.Round(d, MidpointRounding.AwayFromZero);
                case float f: return (int)Math.Round(f, MidpointRounding.AwayFromZero);
                case string s: return (int)Math.Round(double.Parse(s, Inv), MidpointRounding.AwayFromZero);
                default: return Convert.ToInt32(o, Inv);
            }
        }

        internal static double ToDouble(object o) => o is string s ? double.Parse(s, Inv) : Convert.ToDouble(o, Inv);

        internal static bool ToBool(object o) =>
            o is string s ? bool.Parse(s) : o is bool b ? b : Convert.ToDouble(o, Inv) != 0;

        internal static int ToOleColor(object o) =>
            o is System.Drawing.Color c ? c.R | (c.G << 8) | (c.B << 16) : ToInt(o);

        internal static string ColumnName(int col)
        {
            var sb = new StringBuilder();
            for (; col > 0; col = (col - 1) / 26) sb.Insert(0, (char)('A' + (col - 1) % 26));
            return sb.ToString();
        }

        internal static int ColumnNumber(string letters) =>
            letters.Trim().TrimStart('$').ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + (ch - 'A' + 1));

        internal static string Address(int row, int col) => ColumnName(col) + row;

        internal static COMException BadIndex() => new COMException("Invalid index. (Exception from HRESULT: 0x8002000B (DISP_E_BADINDEX))", unchecked((int)0x8002000B));

        internal static T At<T>(IList<T> list, int index1) => index1 >= 1 && index1 <= list.Count ? list[index1 - 1] : throw BadIndex();

        static bool TryNumber(string s, out double d) =>
            double.TryParse(s.Trim(), NumberStyles.Float, Inv, out d) && !double.IsNaN(d) && !double.IsInfinity(d);

        internal static string NumberText(double d) => d.ToString("G15", Inv);

        internal static string ErrorText(ExcelError e)
        {
            switch (e)
            {
                case ExcelError.ExcelErrorNull: return "#NULL!";
                case ExcelError.ExcelErrorDiv0: return "#DIV/0!";
                case ExcelError.ExcelErrorValue: return "#VALUE!";
                case ExcelError.ExcelErrorRef: return "#REF!";
                case ExcelError.ExcelErrorName: return "#NAME?";
                case ExcelError.ExcelErrorNum: return "#NUM!";
                case ExcelError.ExcelErrorNA: return "#N/A";
                case ExcelError.ExcelErrorGettingData: return "#GETTING_DATA";
                default: return "#ERROR" + (int)e;
            }
        }

        static string Text(object v) =>
            v == null ? "" : v is double d ? NumberText(d) : v is bool b ? (b ? "TRUE" : "FALSE") : v is ExcelError e ? ErrorText(e) : Convert.ToString(v, Inv);

        /// <summary>A cell's value as COM hands it out: errors become their Int32 CVErr codes.</summary>
        internal static object ComValue(CellData c) =>
            c?.Value is ExcelError e ? unchecked((int)0x800A07D0) + (int)e : c?.Value;

        internal static object FormulaText(CellData c) => c == null ? "" : c.Formula ?? Text(c.Value);
        internal static string DisplayText(CellData c) => c == null ? "" : Text(c.Value);

        // ---------- addresses ----------

        static readonly Regex PartRx = new Regex(@"^\$?([A-Za-z]{1,3})?\$?([0-9]+)?$");

        /// <summary>A range from an address ("A1", "$B$4", "A1:C3", "B:B", "3:3", "Sheet2!A1") or from Range objects; addresses default to `sheet`, else the active sheet.</summary>
        internal static Range RangeFrom(Worksheet sheet, object cell1, object cell2)
        {
            var s = sheet;
            var a = Rect(cell1, ref s);
            if (!IsMissing(cell2))
            {
                var b = Rect(cell2, ref s);
                a = (Math.Min(a.r1, b.r1), Math.Min(a.c1, b.c1), Math.Max(a.r2, b.r2), Math.Max(a.c2, b.c2));
            }
            return new Range(s, a.r1, a.c1, a.r2, a.c2);
        }

        static (int r1, int c1, int r2, int c2) Rect(object o, ref Worksheet sheet)
        {
            if (o is Range r)
            {
                sheet = sheet ?? r.Sheet;
                return (r.R1, r.C1, r.R2, r.C2);
            }
            var text = Convert.ToString(o, Inv)?.Trim() ?? "";
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                var name = text.Substring(0, bang).Trim('\'');
                var book = (sheet?.Book ?? ExcelHost.Current.Application.ActiveBook);
                sheet = book.SheetList.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw BadAddress(text);
                text = text.Substring(bang + 1);
            }
            sheet = sheet ?? ExcelHost.Current.Application.ActiveBook.ActiveSheetObj;
            // Only A1-style addresses and Range objects are read; a defined name or an R1C1
            // address, which Excel accepts, throws here.
            var parts = text.Split(':');
            if (parts.Length > 2) throw BadAddress(text);
            var ms = parts.Select(p => PartRx.Match(p.Trim())).ToList();
            if (ms.Any(m => !m.Success || (!m.Groups[1].Success && !m.Groups[2].Success))) throw BadAddress(text);
            var m1 = ms[0];
            var m2 = ms[ms.Count - 1];
            bool hasCol = m1.Groups[1].Success && m2.Groups[1].Success, hasRow = m1.Groups[2].Success && m2.Groups[2].Success;
            int r1 = hasRow ? int.Parse(m1.Groups[2].Value, Inv) : 1, r2 = hasRow ? int.Parse(m2.Groups[2].Value, Inv) : Worksheet.MaxRow;
            int c1 = hasCol ? ColumnNumber(m1.Groups[1].Value) : 1, c2 = hasCol ? ColumnNumber(m2.Groups[1].Value) : Worksheet.MaxColumn;
            if ((!hasCol && !hasRow) || (parts.Length == 1 && !(hasCol && hasRow))) throw BadAddress(text);
            return (Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
        }

        static COMException BadAddress(string a) => new COMException("Not a valid address: " + a, unchecked((int)0x800A03EC));

        // ---------- entering cells ----------

        /// <summary>Puts a value into a cell as Excel does for Value/Value2/Formula: text starting with "=" is a formula, numeric text a number.</summary>
        internal static void SetInput(CellData c, object v)
        {
            if (v is Range r) v = r.FirstCell?.Value;
            if (IsMissing(v)) { SetConstant(c, null); return; }
            // Text is read only as a formula, an apostrophe-quoted string, an invariant-culture
            // number or TRUE/FALSE. Excel also turns text like 12% or 1/2/2020 into a number or
            // date, but such text stays text here.
            if (v is string s)
            {
                if (s.Length > 1 && s[0] == '=') { SetFormula(c, s); return; }
                if (s.Length == 0) { SetConstant(c, null); return; }
                if (s[0] == '\'') { SetConstant(c, s.Substring(1)); return; }
                if (c.NumberFormat != "@")
                {
                    if (TryNumber(s, out var d)) { SetConstant(c, d); return; }
                    if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    { SetConstant(c, s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)); return; }
                }
                SetConstant(c, s);
                return;
            }
            if (v is DateTime dt)
            {
                if (c.NumberFormat == "General") c.NumberFormat = dt.TimeOfDay == TimeSpan.Zero ? "m/d/yyyy" : "m/d/yyyy h:mm";
                SetConstant(c, dt.ToOADate());
                return;
            }
            var n = Normalize(v);
            SetConstant(c, n is ExcelError && !(v is ExcelError) ? Convert.ToString(v, Inv) : n);
        }

        internal static void SetConstant(CellData c, object v)
        {
            DropTopics(c);
            bool changed = c.Formula != null || !Equals(c.Value, v);
            c.Formula = null;
            c.Parsed = null;
            c.Value = v;
            if (changed) Propagate(c);
        }

        internal static void SetFormula(CellData c, string formula)
        {
            DropTopics(c);
            var p = Parse(formula);
            if (p.Ok && p.Function != null && Function(p.Function) is ExcelFunctionRegistration reg && reg.Name != p.Function)
            {
                // Excel shows a known function in its registered spelling.
                int at = formula.IndexOf(p.Function, StringComparison.Ordinal);
                formula = formula.Substring(0, at) + reg.Name + formula.Substring(at + p.Function.Length);
                p.Function = reg.Name;
            }
            c.Formula = formula;
            c.Parsed = p;
            Evaluate(c);
            Propagate(c);
        }

        // ---------- formulas ----------

        internal static ParsedFormula Parse(string formula)
        {
            // Only =[+|-] Name(arguments) [/ number] or a single constant or cell reference is
            // understood. Unlike in Excel, any other formula, such as =A1+B1 or =F(1)/A1, is left
            // not Ok and shows #NAME?.
            var p = new ParsedFormula();
            var s = formula.Substring(1).Trim();
            if (s.StartsWith("+")) s = s.Substring(1).TrimStart();
            if (s.StartsWith("-")) { p.Negate = true; s = s.Substring(1).TrimStart(); }
            int slash = LastTopLevel(s, '/');
            if (slash >= 0)
            {
                if (!TryNumber(s.Substring(slash + 1), out var d)) return p;
                p.Divisor = d;
                s = s.Substring(0, slash).TrimEnd();
            }
            var m = Regex.Match(s, @"^([A-Za-z_][A-Za-z0-9_.]*)\s*\((.*)\)$", RegexOptions.Singleline);
            if (m.Success && LastTopLevel(m.Groups[2].Value, ')') < 0 && Balanced(m.Groups[2].Value))
            {
                p.Function = m.Groups[1].Value;
                var inner = m.Groups[2].Value;
                if (inner.Trim().Length > 0)
                    foreach (var a in SplitTopLevel(inner))
                    {
                        var arg = ParseArg(a);
                        if (arg.Kind == ArgKind.Bad) return p;
                        p.Args.Add(arg);
                    }
                p.Ok = true;
                return p;
            }
            p.Atom = ParseArg(s);
            p.Ok = p.Atom.Kind == ArgKind.Constant || p.Atom.Kind == ArgKind.Ref;
            return p;
        }

        static bool Balanced(string s)
        {
            int depth = 0; bool q = false;
            foreach (var ch in s)
            {
                if (ch == '"') q = !q;
                else if (!q && ch == '(') depth++;
                else if (!q && ch == ')' && --depth < 0) return false;
            }
            return depth == 0 && !q;
        }

        static int LastTopLevel(string s, char what)
        {
            int depth = 0, found = -1; bool q = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '"') q = !q;
                else if (q) continue;
                else if (ch == '(') depth++;
                else if (ch == ')') { if (depth == 0 && what == ')') found = i; depth--; }
                else if (ch == what && depth == 0) found = i;
            }
            return found;
        }

        static IEnumerable<string> SplitTopLevel(string s)
        {
            int depth = 0, start = 0; bool q = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '"') q = !q;
                else if (q) continue;
                else if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (ch == ',' && depth == 0) { yield return s.Substring(start, i - start); start = i + 1; }
            }
            yield return s.Substring(start);
        }

        static readonly Regex RefRx = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$");

        static Arg ParseArg(string a)
        {
            a = a.Trim();
            if (a.Length == 0) return new Arg { Kind = ArgKind.Missing };
            if (a.Length >= 2 && a[0] == '"' && a[a.Length - 1] == '"')
                return new Arg { Kind = ArgKind.Constant, Value = a.Substring(1, a.Length - 2).Replace("\"\"", "\"") };
            if (a.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return new Arg { Kind = ArgKind.Constant, Value = true };
            if (a.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return new Arg { Kind = ArgKind.Constant, Value = false };
            if (TryNumber(a, out var d)) return new Arg { Kind = ArgKind.Constant, Value = d };
            var m = RefRx.Match(a);
            if (m.Success)
            {
                int row = int.Parse(m.Groups[2].Value, Inv), col = ColumnNumber(m.Groups[1].Value);
                if (row >= 1 && row <= Worksheet.MaxRow && col <= Worksheet.MaxColumn) return new Arg { Kind = ArgKind.Ref, Row = row, Col = col };
            }
            // Arguments may only be constants and single-cell references on the same sheet. A
            // range, a sheet-qualified reference, a name or a nested call makes the whole formula
            // give #NAME?, where Excel would evaluate it.
            return new Arg { Kind = ArgKind.Bad };
        }

        static object ArgValue(CellData cell, Arg a)
        {
            switch (a.Kind)
            {
                case ArgKind.Missing: return MissingArg;
                case ArgKind.Ref: return cell.Sheet.GetCell(a.Row, a.Col, false)?.Value ?? EmptyArg;
                default: return a.Value;
            }
        }

        /// <summary>Calculates a formula cell, calling the registered function with the cell as caller; true when its value changed.</summary>
        static bool Evaluate(CellData c)
        {
            if (c.Formula == null) return false;
            object result;
            var prevCell = current;
            var prevTopics = currentTopics;
            var used = new HashSet<Topic>();
            current = c;
            currentTopics = used;
            try { result = Compute(c, c.Parsed); }
            catch (Exception e)
            {
                LogDisplay.RecordLine("Calculating {0}!{1} {2} failed: {3}", c.Sheet.Name, Address(c.Row, c.Col), c.Formula, e.Message);
                result = ExcelError.ExcelErrorValue;
            }
            finally
            {
                current = prevCell;
                currentTopics = prevTopics;
            }
            foreach (var t in c.Topics.Where(t => !used.Contains(t)).ToList()) Release(t, c);
            c.Topics = used;
            bool changed = !Equals(c.Value, result);
            c.Value = result;
            return changed;
        }

        static object Compute(CellData c, ParsedFormula p)
        {
            if (p == null || !p.Ok) return ExcelError.ExcelErrorName;
            object v;
            if (p.Function != null)
            {
                var reg = Function(p.Function);
                if (reg == null) return ExcelError.ExcelErrorName;
                var pars = reg.ParameterRegistrations;
                if (p.Args.Count > pars.Count) return ExcelError.ExcelErrorValue;
                var args = new object[pars.Count];
                for (int i = 0; i < pars.Count; i++)
                {
                    var raw = i < p.Args.Count ? ArgValue(c, p.Args[i]) : MissingArg;
                    if (!Coerce(raw, pars[i], out args[i])) return ExcelError.ExcelErrorValue;
                }
                v = Normalize(reg.Invoke(args));
            }
            else
            {
                v = ArgValue(c, p.Atom);
                if (v == EmptyArg) v = 0d;
            }
            if (!p.Negate && p.Divisor == null) return v;
            if (v is ExcelError) return v;
            double d;
            if (v is double x) d = x;
            else if (v is bool b) d = b ? 1 : 0;
            else if (v is string s && TryNumber(s, out var parsed)) d = parsed;   // Excel coerces numeric text in arithmetic
            else return ExcelError.ExcelErrorValue;
            if (p.Negate) d = -d;
            if (p.Divisor != null)
            {
                if (p.Divisor.Value == 0) return ExcelError.ExcelErrorDiv0;
                d /= p.Divisor.Value;
            }
            return d;
        }

        /// <summary>Converts a cell argument to the parameter's type as Excel-DNA does; false gives #VALUE!.</summary>
        static bool Coerce(object raw, ExcelParameterRegistration p, out object result)
        {
            var t = p.ParameterType;
            var u = Nullable.GetUnderlyingType(t);
            var target = u ?? t;
            result = null;
            if (raw == MissingArg)
            {
                if (p.HasDefaultValue && !(p.DefaultValue is DBNull) && !(p.DefaultValue is Missing)) { result = p.DefaultValue; return true; }
                // A missing argument and, below, an empty cell both reach an object or nullable
                // parameter as null here. Excel-DNA instead passes ExcelMissing.Value and
                // ExcelEmpty.Value to object parameters.
                result = u != null || t == typeof(object) ? null : Default(target);
                return true;
            }
            if (raw == EmptyArg)
            {
                result = u != null || t == typeof(object) ? null : Default(target);
                return true;
            }
            if (t == typeof(object)) { result = raw; return true; }
            if (raw is ExcelError) return false;
            try
            {
                if (target == typeof(string)) { result = Text(raw); return true; }
                if (target == typeof(bool))
                {
                    if (raw is string bs)
                    {
                        if (bs.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) result = true;
                        else if (bs.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) result = false;
                        else return false;
                        return true;
                    }
                    result = raw is bool bb ? bb : (double)raw != 0;
                    return true;
                }
                if (target == typeof(DateTime))
                {
                    if (raw is double dd) { result = DateTime.FromOADate(dd); return true; }
                    if (raw is string ds && (DateTime.TryParse(ds, UsCulture, DateTimeStyles.None, out var dt) || DateTime.TryParse(ds, Inv, DateTimeStyles.None, out dt)))
                    { result = dt; return true; }
                    return false;
                }
                double num;
                if (raw is double n) num = n;
                else if (raw is bool b) num = b ? 1 : 0;
                else if (raw is string s && TryNumber(s, out var parsed)) num = parsed;
                else return false;
                if (target == typeof(double)) result = num;
                else if (target == typeof(float)) result = (float)num;
                else if (target == typeof(decimal)) result = (decimal)num;
                else if (target == typeof(short)) result = checked((short)Math.Truncate(num));
                else if (target == typeof(int)) result = checked((int)Math.Truncate(num));
                else if (target == typeof(long)) result = checked((long)Math.Truncate(num));
                else if (target == typeof(byte)) result = checked((byte)Math.Truncate(num));
                else if (target == typeof(ushort)) result = checked((ushort)Math.Truncate(num));
                else if (target == typeof(uint)) result = checked((uint)Math.Truncate(num));
                else return false;
                return true;
            }
            catch (OverflowException) { return false; }
        }

        static object Default(Type t) =>
            t == typeof(string) ? "" : t == typeof(DateTime) ? DateTime.FromOADate(0) : t.IsValueType ? Activator.CreateInstance(t) : null;

        /// <summary>A function's result as a cell value: numbers become double, dates their serial number, null 0, unknown objects #VALUE!.</summary>
        static object Normalize(object v)
        {
            switch (v)
            {
                case null: return 0d;
                case ExcelError _: case string _: case bool _: return v;
                case double d: return double.IsNaN(d) || double.IsInfinity(d) ? (object)ExcelError.ExcelErrorNum : d;
                case DateTime dt: return dt.ToOADate();
                case char ch: return ch.ToString();
                case Enum _: return ExcelError.ExcelErrorValue;
                case float _: case decimal _: case int _: case short _: case long _: case byte _: case sbyte _: case ushort _: case uint _: case ulong _:
                    return Normalize(Convert.ToDouble(v, Inv));
                // An array result shows only its first element, unlike Excel with dynamic arrays,
                // which spills the whole array into the cells below and to the right.
                case Array a when a.Length > 0:
                    return Normalize(a.Rank == 2 ? a.GetValue(a.GetLowerBound(0), a.GetLowerBound(1)) : a.GetValue(a.GetLowerBound(0)));
                default: return ExcelError.ExcelErrorValue;
            }
        }

        /// <summary>Recalculates a formula cell and, when its value changed, the cells that refer to it.</summary>
        internal static void Recalc(CellData c)
        {
            if (c.Formula != null && Evaluate(c)) Propagate(c);
        }

        static void Propagate(CellData changed)
        {
            // Propagation stops quietly after 100 nested levels, so a longer chain of dependent
            // cells is left stale, and a circular reference ends without the warning Excel gives.
            if (depth > 100) return;
            depth++;
            try
            {
                foreach (var f in changed.Sheet.Store.Values.Where(x => x != changed && x.Parsed != null && x.Parsed.References(changed.Row, changed.Col)).ToList())
                    if (Evaluate(f)) Propagate(f);
            }
            finally { depth--; }
        }

        internal static void Recalculate(Microsoft.Office.Interop.Excel.Application app, bool rebuild)
        {
            var sheets = app.Books.SelectMany(b => b.SheetList).ToList();
            if (rebuild)
            {
                foreach (var s in sheets) foreach (var c in s.Store.Values) DropTopics(c);
                List<Topic> all;
                lock (topics) all = topics.Values.ToList();
                foreach (var t in all) DisposeTopic(t);
            }
            foreach (var s in sheets) RecalculateSheet(s, false);
        }

        internal static void RecalculateSheet(Worksheet s, bool rebuild)
        {
            // Cells are calculated in row then column order, not in Excel's dependency order; a
            // cell computed before one of its inputs changes is brought up to date through
            // Propagate.
            foreach (var c in s.Store.Values.Where(c => c.Formula != null).OrderBy(c => c.Row).ThenBy(c => c.Col).ToList())
            {
                if (rebuild) DropTopics(c);
                Recalc(c);
            }
        }

        // ---------- Observe topics ----------

        static object[] Flatten(object p)
        {
            if (!(p is Array a) || p is string) return new[] { p };
            var list = new List<object>();
            foreach (var x in a) list.AddRange(Flatten(x));
            return list.ToArray();
        }

        internal static object Observe(string name, object parameters, ExcelObservableSource source)
        {
            var key = new TopicKey(name, Flatten(parameters));
            Topic t;
            bool created = false;
            lock (topics)
            {
                if (!topics.TryGetValue(key, out t)) { t = new Topic(key); topics[key] = t; created = true; }
            }
            if (current != null)
            {
                t.Cells.Add(current);
                currentTopics.Add(t);
            }
            if (created)
            {
                try
                {
                    var sub = source()?.Subscribe(t);
                    bool dispose;
                    lock (t) { dispose = t.Disposed; if (!dispose) t.Subscription = sub; }
                    if (dispose) sub?.Dispose();
                }
                catch (Exception e)
                {
                    LogDisplay.RecordLine("Observe {0} failed: {1}", key, e.Message);
                    lock (t) { t.Value = ExcelError.ExcelErrorValue; t.HasValue = true; }
                }
            }
            lock (t) return t.HasValue ? t.Value : ExcelError.ExcelErrorNA;
        }

        /// <summary>
        /// Each update recalculates its cells at once, one posted call per OnNext, whereas Excel
        /// gathers RTD updates and applies them at its throttle interval.
        /// </summary>
        internal static void TopicUpdated(Topic t)
        {
            if (t.Disposed) return;
            foreach (var c in t.Cells.ToList())
                if (c.Topics.Contains(t)) Recalc(c);
        }

        /// <summary>The cell stops using its topics; a topic no cell uses is disposed, so the next calculation subscribes afresh.</summary>
        internal static void DropTopics(CellData c)
        {
            if (c.Topics.Count == 0) return;
            var old = c.Topics;
            c.Topics = new HashSet<Topic>();
            foreach (var t in old) Release(t, c);
        }

        static void Release(Topic t, CellData c)
        {
            t.Cells.Remove(c);
            if (t.Cells.Count == 0) DisposeTopic(t);
        }

        static void DisposeTopic(Topic t)
        {
            lock (topics) { if (topics.TryGetValue(t.Key, out var x) && x == t) topics.Remove(t.Key); }
            IDisposable sub;
            lock (t) { t.Disposed = true; sub = t.Subscription; t.Subscription = null; }
            try { sub?.Dispose(); } catch (Exception e) { LogDisplay.RecordLine("Disposing {0}: {1}", t.Key, e.Message); }
        }

        internal static void DisposeAllTopics()
        {
            List<Topic> all;
            lock (topics) all = topics.Values.ToList();
            foreach (var t in all) DisposeTopic(t);
        }

        internal static int WaitingTopics { get { lock (topics) return topics.Values.Count(t => t.Waiting); } }

        // ---------- the host thread ----------

        internal static int Pending => Volatile.Read(ref pending);

        /// <summary>Runs the action on the host's thread (queued behind what is there already); inline when no host runs.</summary>
        internal static void Post(System.Action action)
        {
            // With no host control the action runs at once on the calling thread.
            // ExcelAsyncUtil.QueueAsMacro in Excel never does this; it always waits until Excel is
            // ready to run a macro.
            var control = ExcelHost.Current?.Marshal;
            if (control == null || control.IsDisposed)
            {
                RunLogged(action);
                return;
            }
            Interlocked.Increment(ref pending);
            try
            {
                control.BeginInvoke((System.Action)(() =>
                {
                    try { RunLogged(action); }
                    finally { Interlocked.Decrement(ref pending); }
                }));
            }
            catch (Exception e)
            {
                Interlocked.Decrement(ref pending);
                LogDisplay.RecordLine("Could not queue a macro: {0}", e.Message);
            }
        }

        static void RunLogged(System.Action action)
        {
            try { action(); }
            catch (Exception e) { LogDisplay.RecordLine("Unhandled exception in a queued macro: {0}", e); }
        }

        // ---------- XlCall ----------

        internal static XlCall.XlReturn XlCall(int fn, object[] args, out object result)
        {
            result = null;
            var app = ExcelHost.Current?.Application;
            object Arg(int i, object dflt) => i < args.Length && !IsMissing(args[i]) ? args[i] : dflt;
            switch (fn)
            {
                case ExcelDna.Integration.XlCall.xlfCaller:
                    result = current != null
                        ? new ExcelReference(current.Row - 1, current.Row - 1, current.Col - 1, current.Col - 1, current.Sheet)
                        : (object)ExcelError.ExcelErrorRef;
                    return ExcelDna.Integration.XlCall.XlReturn.XlReturnSuccess;
                case ExcelDna.Integration.XlCall.xlSheetNm:
                    {
                        var sheet = (Arg(0, null) as ExcelReference)?.Sheet ?? app?.ActiveBook.ActiveSheetObj;
                        if (sheet == null) return ExcelDna.Integration.XlCall.XlReturn.XlReturnFailed;
                        result = "[" + sheet.Book.Name + "]" + sheet.Name;
                        return ExcelDna.Integration.XlCall.XlReturn.XlReturnSuccess;
                    }
                case ExcelDna.Integration.XlCall.xlcFormulaFind:
                    if (app == null || current != null) return ExcelDna.Integration.XlCall.XlReturn.XlReturnFailed;
                    result = Find(app, Convert.ToString(Arg(0, ""), Inv), ToInt(Arg(1, 1)), ToInt(Arg(2, 2)), ToInt(Arg(3, 1)), ToInt(Arg(4, 1)), ToBool(Arg(5, false)));
                    return ExcelDna.Integration.XlCall.XlReturn.XlReturnSuccess;
                case ExcelDna.Integration.XlCall.xlcCopy:
                    if (app == null || current != null) return ExcelDna.Integration.XlCall.XlReturn.XlReturnFailed;
                    clipboard = app.ActiveBook.ActiveSheetObj.SelectionRange.Copy();
                    result = true;
                    return ExcelDna.Integration.XlCall.XlReturn.XlReturnSuccess;
                case ExcelDna.Integration.XlCall.xlcPasteSpecial:
                    // Only paste_num 3 (values) is served, and the other PASTE.SPECIAL arguments,
                    // such as operation, skip blanks and transpose, are ignored. The values go
                    // into a block the size of the copied range, starting at the selection's
                    // top-left cell.
                    if (app == null || current != null || clipboard == null || ToInt(Arg(0, 1)) != 3) return ExcelDna.Integration.XlCall.XlReturn.XlReturnFailed;
                    PasteValues(clipboard, app.ActiveBook.ActiveSheetObj.SelectionRange);
                    result = true;
                    return ExcelDna.Integration.XlCall.XlReturn.XlReturnSuccess;
                // Only the five calls above are served; any other function number fails here,
                // where Excel would run it.
                default:
                    return ExcelDna.Integration.XlCall.XlReturn.XlReturnFailed;
            }
        }

        /// <summary>FORMULA.FIND: the next cell after the active cell (in the selection when it has several cells) whose formula (in_num 1; a constant's formula is its text, as in Excel) or value (2) holds the text; selects it.</summary>
        static bool Find(Microsoft.Office.Interop.Excel.Application app, string text, int inNum, int atNum, int byNum, int dirNum, bool matchCase)
        {
            var sheet = app.ActiveBook.ActiveSheetObj;
            var sel = sheet.SelectionRange;
            bool inSelection = !sel.IsSingle;
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool Match(CellData c)
            {
                // in_num 2 compares the raw value text (numbers in G15) rather than the formatted
                // text Excel searches, and every other in_num, notes included, searches formulas.
                // The text is matched literally, without Excel's ? and * wildcards.
                string s = inNum == 2 ? DisplayText(c) : (string)FormulaText(c);
                if (string.IsNullOrEmpty(s)) return false;
                return atNum == 1 ? string.Equals(s, text, cmp) : s.IndexOf(text, cmp) >= 0;
            }
            (int, int) Pos(int r, int c) => byNum == 2 ? (c, r) : (r, c);
            var found = sheet.Store.Values
                .Where(c => (c.Value != null || c.Formula != null) && (!inSelection || sel.Contains(c.Row, c.Col)) && Match(c))
                .OrderBy(c => Pos(c.Row, c.Col)).ToList();
            if (found.Count == 0) return false;
            if (dirNum == 2) found.Reverse();
            var here = Pos(sheet.ActiveRange.R1, sheet.ActiveRange.C1);
            var next = found.FirstOrDefault(c => dirNum == 2 ? Pos(c.Row, c.Col).CompareTo(here) < 0 : Pos(c.Row, c.Col).CompareTo(here) > 0) ?? found[0];
            if (inSelection) sheet.ActiveRange = new Range(sheet, next.Row, next.Col, next.Row, next.Col);
            else new Range(sheet, next.Row, next.Col, next.Row, next.Col).Select();
            return true;
        }

        static void PasteValues(Range from, Range to)
        {
            int rows = from.R2 - from.R1 + 1, cols = from.C2 - from.C1 + 1;
            var values = new object[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    values[i, j] = from.Sheet.GetCell(from.R1 + i, from.C1 + j, false)?.Value;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    var target = to.Sheet.GetCell(to.R1 + i, to.C1 + j, values[i, j] != null);
                    if (target != null) SetConstant(target, values[i, j]);
                }
        }

        // ---------- Show ----------

        static string Color(int ole) => "#" + (ole & 0xFF).ToString("X2") + ((ole >> 8) & 0xFF).ToString("X2") + ((ole >> 16) & 0xFF).ToString("X2");

        static string AlignName(int a)
        {
            switch (a)
            {
                case -4108: return "center";
                case 7: return "center-across";
                case -4117: return "distributed";
                case 5: return "fill";
                case -4130: return "justify";
                case -4131: return "left";
                case -4152: return "right";
                default: return a.ToString(Inv);
            }
        }

        static string LineName(int v)
        {
            switch (v)
            {
                case 1: return "continuous";
                case -4115: return "dash";
                case 4: return "dashdot";
                case 5: return "dashdotdot";
                case -4118: return "dot";
                case -4119: return "double";
                case 13: return "slantdashdot";
                case -4142: return "none";
                default: return v.ToString(Inv);
            }
        }

        static string WeightName(int v) => v == 1 ? "hairline" : v == 2 ? "thin" : v == -4138 ? "medium" : v == 4 ? "thick" : v.ToString(Inv);

        static readonly Dictionary<int, string> EdgeNames = new Dictionary<int, string>
        {
            [5] = "diagonal-down", [6] = "diagonal-up", [7] = "left", [8] = "top", [9] = "bottom", [10] = "right", [11] = "inside-vertical", [12] = "inside-horizontal",
        };

        internal static string ShowValue(object v)
        {
            switch (v)
            {
                case null: return "(empty)";
                case string s: return "\"" + s.Replace("\"", "\"\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
                default: return Text(v);
            }
        }

        /// <summary>One line per non-empty cell in row order: "B4: =F(1) -> 87 | format=0.0 | bold | ...".</summary>
        internal static string Dump(Worksheet sheet)
        {
            var cells = sheet.Store.Values.Where(c => !c.IsBlank).ToDictionary(c => Worksheet.Key(c.Row, c.Col));
            foreach (var m in sheet.Merges)
            {
                var k = Worksheet.Key(m.R1, m.C1);
                if (!cells.ContainsKey(k)) cells[k] = sheet.GetCell(m.R1, m.C1, true);
            }
            var sb = new StringBuilder();
            foreach (var c in cells.Values.OrderBy(c => c.Row).ThenBy(c => c.Col))
            {
                var parts = new List<string> { (c.Formula != null ? c.Formula + " -> " : "") + ShowValue(c.Value) };
                if (c.NumberFormat != "General") parts.Add("format=" + c.NumberFormat);
                if (c.Bold) parts.Add("bold");
                if (c.Italic) parts.Add("italic");
                if (c.Underline != -4142)
                    parts.Add(c.Underline == 2 ? "underline" : c.Underline == -4119 ? "underline=double" : c.Underline == 4 ? "underline=single-accounting" : c.Underline == 5 ? "underline=double-accounting" : "underline=" + c.Underline);
                if (c.Size != null) parts.Add("size=" + NumberText(c.Size.Value));
                if (c.FontName != null) parts.Add("font=" + c.FontName);
                if (c.FontColor != null) parts.Add("color=" + Color(c.FontColor.Value));
                if (c.Indent != 0) parts.Add("indent=" + c.Indent);
                if (c.Fill != null) parts.Add("fill=" + Color(c.Fill.Value));
                if (c.FillIndex != null) parts.Add("fill=index" + c.FillIndex);
                if (c.HAlign != 1) parts.Add("align=" + AlignName(c.HAlign));
                if (c.Borders != null)
                    foreach (var kv in c.Borders.OrderBy(kv => kv.Key))
                    {
                        var b = kv.Value;
                        var bits = new List<string>();
                        if (b.LineStyle != null) bits.Add(LineName(b.LineStyle.Value));
                        if (b.Weight != null) bits.Add(WeightName(b.Weight.Value));
                        if (b.ColorIndex != null) bits.Add("colorindex" + b.ColorIndex);
                        if (b.Color != null) bits.Add(Color(b.Color.Value));
                        if (b.TintAndShade != null && b.TintAndShade != 0) bits.Add("tint" + NumberText(b.TintAndShade.Value));
                        parts.Add("border-" + (EdgeNames.TryGetValue(kv.Key, out var n) ? n : kv.Key.ToString(Inv)) + "=" + string.Join(",", bits));
                    }
                if (sheet.Widths.TryGetValue(c.Col, out var w)) parts.Add("width=" + NumberText(w));
                if (c.Id != "") parts.Add("id=" + c.Id);
                if (c.Link != null) parts.Add("link=" + c.Link.Address + (string.IsNullOrEmpty(c.Link.SubAddress) ? "" : "#" + c.Link.SubAddress));
                var merge = sheet.Merges.FirstOrDefault(m => m.R1 == c.Row && m.C1 == c.Col);
                if (merge != null) parts.Add("merged=" + Address(merge.R1, merge.C1) + ":" + Address(merge.R2, merge.C2));
                sb.Append(Address(c.Row, c.Col)).Append(": ").Append(string.Join(" | ", parts)).Append('\n');
            }
            return sb.ToString();
        }
    }
}
