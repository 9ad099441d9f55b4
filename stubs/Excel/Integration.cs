// Stand-in for Excel-DNA's ExcelDna.Integration (not served by any registry): the members the Mivevia add-in calls
// (IExcelAddIn, ExcelDnaUtil, XlCall, ExcelReference, ExcelError, ExcelAsyncUtil, the function attributes), written
// from how the add-in uses them and backed by the in-memory host in Engine.cs / Host.cs.
using System;
using ExcelStandIn;

namespace ExcelDna.Integration
{
    /// <summary>Implemented by the add-in; the host calls AutoOpen when it loads the add-in, AutoClose when it unloads it.</summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public static class ExcelDnaUtil
    {
        /// <summary>The host's Microsoft.Office.Interop.Excel.Application (set by ExcelHost.Start).</summary>
        public static dynamic Application => ExcelHost.Current?.Application;
    }

    /// <summary>Excel error values, numbered as in the C API.</summary>
    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
        ExcelErrorGettingData = 43,
    }

    /// <summary>A rectangle of cells on a sheet, 0-based rows and columns as in Excel-DNA.</summary>
    public sealed class ExcelReference
    {
        internal readonly Microsoft.Office.Interop.Excel.Worksheet Sheet;

        public ExcelReference(int row, int column) : this(row, row, column, column) { }

        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast)
            : this(rowFirst, rowLast, columnFirst, columnLast, null) { }

        internal ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast;
            Sheet = sheet ?? (ExcelHost.Current?.Application.ActiveWorkbook.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet);
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId => new IntPtr(Sheet?.SheetId ?? 0);

        public override string ToString() =>
            $"{(Sheet == null ? "" : "[" + Sheet.Parent.Name + "]" + Sheet.Name + "!")}R{RowFirst + 1}C{ColumnFirst + 1}:R{RowLast + 1}C{ColumnLast + 1}";
    }

    [Serializable]
    public class XlCallException : Exception
    {
        public XlCall.XlReturn xlReturn;
        public XlCallException(XlCall.XlReturn xlReturn) : base("XlCall failed: " + xlReturn) { this.xlReturn = xlReturn; }
    }

    /// <summary>The C API entry: the few functions and macro commands the add-in sends, carried out by the host.</summary>
    public static class XlCall
    {
        public enum XlReturn
        {
            XlReturnSuccess,
            XlReturnFailed,
        }

        const int xlCommand = 0x8000, xlSpecial = 0x4000;
        public const int xlfCaller = 89;
        public const int xlSheetNm = 5 | xlSpecial;
        public const int xlcCopy = 12 | xlCommand;
        public const int xlcPasteSpecial = 14 | xlCommand;
        public const int xlcFormulaFind = 64 | xlCommand;

        public static object Excel(int xlFunction, params object[] parameters)
        {
            var ret = TryExcel(xlFunction, out var result, parameters);
            if (ret != XlReturn.XlReturnSuccess) throw new XlCallException(ret);
            return result;
        }

        public static XlReturn TryExcel(int xlFunction, out object result, params object[] parameters) =>
            Engine.XlCall(xlFunction, parameters ?? new object[0], out result);
    }

    public delegate void ExcelAction();
    public delegate IExcelObservable ExcelObservableSource();

    public interface IExcelObserver
    {
        void OnCompleted();
        void OnError(Exception exception);
        void OnNext(object value);
    }

    public interface IExcelObservable
    {
        IDisposable Subscribe(IExcelObserver observer);
    }

    public static class ExcelAsyncUtil
    {
        /// <summary>
        /// Called from a worksheet function: the topic (function name + parameter values) is created and subscribed on
        /// the first call, which gives #N/A; each value the observable sends is stored and the cells using the topic are
        /// recalculated, and later calls give the stored value.
        /// </summary>
        public static object Observe(string callerFunctionName, object callerParameters, ExcelObservableSource observableSource) =>
            Engine.Observe(callerFunctionName, callerParameters, observableSource);

        /// <summary>Runs the action later on the host's thread (where Excel would run a macro).</summary>
        public static void QueueAsMacro(ExcelAction action) => Engine.Post(() => action());
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public string Category;
        public string HelpTopic;
        public bool IsVolatile;
        public bool IsHidden;
        public bool IsExceptionSafe;
        public bool IsMacroType;
        public bool IsThreadSafe;
        public bool IsClusterSafe;
        public bool ExplicitRegistration;
        public bool SuppressOverwriteError;
        public ExcelFunctionAttribute() { }
        public ExcelFunctionAttribute(string description) { Description = description; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool AllowReference;
        public ExcelArgumentAttribute() { }
        public ExcelArgumentAttribute(string description) { Description = description; }
    }
}
