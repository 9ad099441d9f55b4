/*
 * Turns a formula the add-in wrote back into the arguments of the request behind it. It also holds
 * the small Excel helpers the rest of the add-in uses: finding or adding a worksheet, choosing a
 * number format from a value's type and unit, status bar messages, a scope that pauses screen
 * updating, adapting a Task to the observable Excel-DNA expects from async functions, and starting
 * a WebView2 page. ParseFormula passes each argument through ArgumentValue and dimstr, and it
 * depends on the declaration order of CBfunctionType. Everything that touches Excel goes through
 * the Application object from ExcelDnaUtil.
 */
using ExcelDna.Integration;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace SyneDex
{
    public delegate bool PromptForOverwrite();

    internal static class Utilities
    {
        // Reads the Mivevia formula of a cell (the active cell when none is given) back into the arguments GetData used for it.
        // A cell without a Mivevia formula but with a numeric ID (a fact written by the add-in) gives problem = true and the ID.
        internal static bool ParseFormula(ref string metric, ref string cid, ref string year, ref string period,
            ref bool useFiscalPeriod, ref bool problem, ref string spStandardTag, ref int? functionArgsFound,
            ref bool popupsForXbrlIssues, ref bool asOriginallyReported, ref StatementTypes? requestedStatement,
            Excel.Range cell)
        {
            if (cell == null)
                cell = ((Excel.Application)ExcelDnaUtil.Application).ActiveCell;
            string formula = Conversions.ToString(cell.Formula);
            string id = Conversions.ToString(cell.ID);
            // The first opening and the last closing parenthesis bound the argument list, so
            // parentheses inside arguments stay part of them; for a formula ending in
            // ("Sales",B4,2020,"Q1") the text between is "Sales",B4,2020,"Q1".
            int open = formula.IndexOf('('), close = formula.LastIndexOf(')');
            // InStr with CompareMethod.Text ignores case and gives 0 when the text is absent. A
            // formula without the word, without parentheses, or with its last ')' before its first
            // '(' is handled as a plain cell.
            if (Strings.InStr(formula, "mivevia", CompareMethod.Text) == 0 || open < 0 || close < open)
            {
                // Returns false with every ref argument left as the caller passed it.
                if (string.IsNullOrEmpty(id) || !Information.IsNumeric(id))
                    return false;
                // The numeric ID becomes the tag to look up, and popups are asked for only when
                // the cell's value is a number.
                problem = true;
                spStandardTag = id;
                popupsForXbrlIssues = Information.IsNumeric(cell.Value2);
                return true;
            }

            // Each match is one argument. A quoted one keeps its inner text as written, even with
            // commas in it, without its quotes or surrounding spaces; anything else runs to the
            // next comma, is trimmed and may be a cell reference. For "Sales", B4 ,2020 the list
            // is Sales, the value in B4, 2020.
            var args = Regex.Matches(formula.Substring(open + 1, close - open - 1), "\\s*\"([^\"]*)\"\\s*|([^,]+)")
                .Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : ArgumentValue(m.Groups[2].Value.Trim(), cell))
                .ToList();
            // Arguments past the end of the list read as null, so a formula with only two
            // arguments gives year "0" and a null period.
            string Arg(int i) => i < args.Count ? args[i] : null;
            var functionType = MiveviaFunctions.getFunctionTypeFromString(formula);
            useFiscalPeriod = Strings.InStr(formula, "FiscalPeriod", CompareMethod.Text) > 0;
            asOriginallyReported = functionType == CBfunctionType.CalendarMetricPIT || functionType == CBfunctionType.FiscalPeriodMetricPIT
                || functionType == CBfunctionType.XBRLTagPIT || functionType == CBfunctionType.XBRLTagFiscalPeriodPIT;

            // These formulas put a number first and shift metric, year and period one place right;
            // a first argument that is not numeric makes Conversions.ToInteger throw.
            if (functionType == CBfunctionType.NonXBRLFactID)
            {
                functionArgsFound = Conversions.ToInteger(Arg(0));
                metric = Arg(1);
                cid = null;
                year = Arg(2) ?? "0";
                period = Arg(3);
                useFiscalPeriod = true;
                return true;
            }

            metric = Arg(0);
            cid = Arg(1);
            year = Arg(2) ?? "0";
            period = Arg(3);
            // Relies on declaration order in CBfunctionType: XBRLTag through
            // XBRLTextTagFiscalPeriod are values 4 to 9, so the plain, PIT and text tag kinds get
            // dimensions and a statement, and the start and end date kinds (10 and up) do not.
            if (functionType >= CBfunctionType.XBRLTag && functionType <= CBfunctionType.XBRLTextTagFiscalPeriod)
            {
                // VB's Trim and Len treat null as empty, so a missing fifth argument adds nothing;
                // with metric Revenue and "Seg A, Region" the metric becomes Revenue:Seg A:Region.
                if (Strings.Len(Strings.Trim(Arg(4))) > 0)
                    metric = metric + ":" + dimstr(Arg(4));
                if (!string.IsNullOrEmpty(Arg(5)))
                    requestedStatement = (StatementTypes)Enum.Parse(typeof(StatementTypes), Arg(5), true);
                problem = true;
                spStandardTag = id;
            }
            return true;
        }

        // A cell reference argument (B4, $B$4) stands for that cell's value; anything else is taken as written.
        private static string ArgumentValue(string text, Excel.Range cell)
        {
            // One to three letters then digits, each part optionally after a $, such as B4 or
            // $AB$12; the $ signs are dropped and the value is read from the sheet that holds the
            // formula cell.
            if (Regex.IsMatch(text, @"^\$?[A-Za-z]{1,3}\$?\d+$"))
                return Conversions.ToString(((Excel.Worksheet)cell.Worksheet).Range[text.Replace("$", "")].Value2);
            return text;
        }

        // Dimension members separated by comma or colon, joined with colons.
        internal static string dimstr(string dimensions)
        {
            // Pieces are trimmed and empty ones dropped, so "A, B::C" gives A:B:C.
            return string.Join(":", dimensions.Split(',', ':').Select(d => d.Trim()).Where(d => d.Length > 0));
        }

        // The worksheet of that name in the active workbook (Excel's 31 character limit), added when missing, and activated.
        internal static Excel.Worksheet GetSheet(Excel.Application app, string sheetName)
        {
            // Without an open workbook a new one is added so that ActiveWorkbook is not null
            // below.
            if (app.ActiveWorkbook == null)
                app.Workbooks.Add();
            // Names are cut before comparing, so a longer name finds the sheet an earlier call
            // created under the cut name; the comparison ignores case as Excel's sheet names do.
            sheetName = Strings.Left(sheetName, 31);
            Excel.Worksheet sheet = null;
            foreach (Excel.Worksheet existing in app.ActiveWorkbook.Worksheets)
                if (string.Equals(existing.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    sheet = existing;
            if (sheet == null)
            {
                sheet = (Excel.Worksheet)app.ActiveWorkbook.Worksheets.Add();
                sheet.Name = sheetName;
            }
            sheet.Activate();
            return sheet;
        }
    }

    internal static class Formatting
    {
        // The number format for a value of this type and unit; a format the user already set ("general" is none) stays.
        internal static string CellFormat(FormatType formatType, string currentFormat, string unitOfMeasure)
        {
            // Any format other than General, compared without case, is kept; an empty or General
            // format is replaced.
            if (!string.IsNullOrEmpty(currentFormat) && !currentFormat.Equals("general", StringComparison.OrdinalIgnoreCase))
                return currentFormat;
            return FormatValueExcel(formatType, unitOfMeasure);
        }

        internal static string FormatValueExcel(FormatType formatType, string unitOfMeasure)
        {
            // Only the unit USD adds the [$$-409] dollar prefix. Number with USD gives
            // [$$-409]#,##0_);[Red]([$$-409]#,##0): negatives in red parentheses, with _) leaving
            // room so positives line up with them.
            var currency = unitOfMeasure == "USD" ? "[$$-409]" : "";
            switch (formatType)
            {
                case FormatType.Number:
                    return $"{currency}#,##0_);[Red]({currency}#,##0)";
                case FormatType.twoDecimalPointsCurrency:
                case FormatType.perShare:
                    return $"{currency}#,##0.00_);[Red]({currency}#,##0.00)";
                case FormatType.percent:
                    return "0.00%";
                case FormatType.date:
                    return "yyyy-mm-dd";
                // text, and any other type, falls back to General.
                default:
                    return "General";
            }
        }
    }

    internal static class ExcelStatusBar
    {
        internal static void DisplayMessage(string message)
        {
            // Queued as a macro so it may be called from any thread, including calculation and
            // async callbacks; the message shows only once Excel runs the queue.
            ExcelAsyncUtil.QueueAsMacro(() => ((Excel.Application)ExcelDnaUtil.Application).StatusBar = message);
        }
    }

    /// <summary>
    /// Meant for a using block. Dispose sets ScreenUpdating to true whatever it was before, so when
    /// scopes are nested the inner one turns updating back on as it ends.
    /// </summary>
    internal sealed class ScreenUpdatingOff : IDisposable
    {
        private readonly Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;

        public ScreenUpdatingOff()
        {
            app.ScreenUpdating = false;
        }

        public void Dispose()
        {
            app.ScreenUpdating = true;
        }
    }

    internal static class TaskExtensions
    {
        // An IExcelObservable that gives the task's result once, then completes.
        internal static IExcelObservable ToExcelObservable<T>(this Task<T> task) => new TaskObservable<T>(task);

        private sealed class TaskObservable<T> : IExcelObservable, IDisposable
        {
            private readonly Task<T> task;

            public TaskObservable(Task<T> task)
            {
                this.task = task;
            }

            public IDisposable Subscribe(IExcelObserver observer)
            {
                // The observer hears from the continuation once the task has ended. A fault sends
                // its first inner exception, and a cancellation sends a new TaskCanceledException
                // because a canceled task has no exception; success sends one value followed by
                // completion.
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted || t.IsCanceled)
                        observer.OnError(t.Exception?.InnerException ?? new TaskCanceledException(t));
                    else
                    {
                        observer.OnNext(t.Result);
                        observer.OnCompleted();
                    }
                });
                // The observable itself is the subscription and its Dispose does nothing, so
                // unsubscribing neither cancels the task nor stops the observer being called.
                return this;
            }

            public void Dispose()
            {
            }
        }
    }

    internal static class WebView
    {
        // Starts the web view on its page and hands each message the page posts to the handler.
        internal static async Task InitializeAsync(WebView2 webView, Uri source, Action<WebMessage> handler)
        {
            // CoreWebView2 is null until this finishes; the handler is attached before Source is
            // set so that messages posted while the first page loads reach it.
            await webView.EnsureCoreWebView2Async();
            // The posted message arrives as JSON and is read into WebMessage by its DataMember
            // names.
            webView.CoreWebView2.WebMessageReceived += (sender, e) => handler(JsonConvert.DeserializeObject<WebMessage>(e.WebMessageAsJson));
            webView.Source = source;
        }
    }
}
