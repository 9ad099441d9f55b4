/*
 * Supplies the ribbon callbacks. Enablement checks scan the selection. Commands parse selected
 * formulas and open a trace pane, a web page or a browser link, clear the cache and recalculate,
 * or freeze formulas. The build-formula pane ctp and the trace pane share the left dock. Opening a
 * trace pane hides ctp and records that in ctpwasvisible, and the trace pane's visibility handler
 * shows ctp again when the trace pane closes. The URL builders read the host from the logged-in
 * client, so one must exist when they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;

using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelDna.Logging;
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Application = Microsoft.Office.Interop.Excel.Application;
using CustomTaskPane = ExcelDna.Integration.CustomUI.CustomTaskPane;

namespace SyneDex
{
    /// <summary>
    /// ComVisible lets Excel reach the public callback methods through COM.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : ExcelRibbon
    {
        private CustomTaskPane ctp;
        private CustomTaskPane _tracePane;
        /// <summary>
        /// One form instance lives as long as the ribbon and is shown modally on each request.
        /// </summary>
        private readonly AsReportedArguments asReportedForm = new AsReportedArguments();
        /// <summary>
        /// True while ctp is hidden because a trace pane opened over it.
        /// taskPaneValue_VisibleChanged reads and clears it.
        /// </summary>
        private bool ctpwasvisible;


        public Ribbon()
        {
            TracePane = null;
        }

        /// <summary>
        /// The setter moves the visibility handler from the old pane to the new one, so only the
        /// current trace pane can restore ctp. Both accessors lock on the ribbon instance.
        /// </summary>
        private CustomTaskPane TracePane
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get => _tracePane;
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_tracePane != null)
                {
                    _tracePane.VisibleStateChange -= taskPaneValue_VisibleChanged;
                }

                _tracePane = value;
                if (_tracePane != null)
                {
                    _tracePane.VisibleStateChange += taskPaneValue_VisibleChanged;
                }
            }
        }

        public void ShowTemplateMenu(IRibbonControl ctl)
        {
            // Without a logged-in client the call returns null and the click does nothing.
            if (MiveviaAPIClient.GetLoggedInClient(false) == null) return;
            var templates = new Templates {StartPosition = FormStartPosition.CenterScreen};
            templates.ShowDialog();
        }

        public void GoUserGuide(IRibbonControl ctl)
        {
            var si = new ProcessStartInfo("http://www.finsheet-data.example/home/exceluserguide");
            Process.Start(si);
        }

        public void GetAsReportedStatement(IRibbonControl ctl)
        {
            var isLoggedIn = MiveviaAPIClient.GetLoggedInClient(false) != null;
            if (isLoggedIn)
            {
                asReportedForm.StartPosition = FormStartPosition.CenterParent;
                asReportedForm.ShowDialog();
            }
        }

        public void SetCredentials(IRibbonControl ctl)
        {
            var c = new Credentials(false) {StartPosition = FormStartPosition.CenterScreen};
            c.ShowDialog();
        }

        public void displayLog(IRibbonControl ctl)
        {
            LogDisplay.Show();
        }

        /// <summary>
        /// Empties the whole default MemoryCache, gathering the keys into a list before removing
        /// them. A full rebuild then recalculates every formula, which finds no cached values.
        /// </summary>
        public void refreshAll(IRibbonControl ctl)
        {
            var c = MemoryCache.Default;
            var keys = c.Select(kvp => kvp.Key).ToList();
            foreach (var key in keys) c.Remove(key);

            App.CalculateFullRebuild();
        }

        /// <summary>
        /// Half the primary screen width, e.g. 960 on a 1920-pixel screen.
        /// </summary>
        public static int InitialCTPWidth =>
            Screen.PrimaryScreen.Bounds.Width / 2;

        public void SearchDataPoints(IRibbonControl ctl)
        {
            ctp = CustomTaskPaneManager.BuildCustomTaskPane(
                typeof(BuildFormulaControl),
                "Build Formula",
                InitialCTPWidth,
                MsoCTPDockPosition.msoCTPDockPositionLeft);
            // Hiding the trace pane fires its visibility handler, which may show ctp; ctp already
            // refers to the newly built pane here.
            BuildFormulaControl.ctp = ctp;
            if (TracePane != null && TracePane.Visible) TracePane.Visible = false;
        }

        public void OpenFootnotePage(IRibbonControl ctl)
        {
            var client = MiveviaAPIClient.GetLoggedInClient(false);
            if (client == null) return;
            var footnotesUrl = new Uri("https://" + client.Host +
                                 "/query/footnotes");
            var footnotes = new CBWebView(footnotesUrl);
            footnotes.Show();
            // Adds a workbook and a sheet only when none is open, after the web view is shown.
            if (App.ActiveWorkbook == null)
            {
                App.Workbooks.Add();
                App.Sheets.Add();
            }
        }

        /// <summary>
        /// Enables the command only for selections of 2 to 10000 cells in which at least two
        /// formulas contain the fact-function name, matched without regard to case. InStr returns 0
        /// when the name is absent. The cap limits how many cells this callback reads.
        /// </summary>
        public bool canDoGetNextPRPeriod(object ctl)
        {
            if (((Range) App.Selection).Cells.Count <= 1)
            {
                return false;
            }
            if (((Range) App.Selection).Cells.Count > 10000)
            {
                return false;
            }
            int matching_cells = 0;
            foreach (Range cell in ((Range) App.Selection).Cells)
            {
                if (Strings.InStr(Conversions.ToString(cell.Formula), "miveviaNonXBRL", CompareMethod.Text) > 0)
                {
                    ++matching_cells;
                }
            }
            if (matching_cells <= 1)
            {
                return false;
            }
            return true;
        }

        public static Application App => (Application) ExcelDnaUtil.Application;

        /// <summary>
        /// Builds a QueueItem for each matching cell. The item keeps the cell, and its parsed
        /// function arguments become FactID. If any cell fails to parse, the command stops before a
        /// pane opens.
        /// </summary>
        public void GetNextPRPeriodColumn(object ctl)
        {
            var trace_inputs = new List<QueueItem>();
            foreach (Range cell in ((Range) App.Selection).Cells)
            {
                if (Strings.InStr(Conversions.ToString(cell.Formula), "miveviaNonXBRL", CompareMethod.Text) > 0)
                {
                    string item = null;
                    string cid = null;
                    string year = null;
                    string period = null;
                    var problem = false;
                    string spStandardTag = null;
                    var useFiscalPeriod = false;
                    int? functionArgsFound = null;
                    StatementTypes? requestedStatement = null;
                    var asOriginallyReported = false;
                    var popupsForXbrlIssues = false;
                    if (!Utilities.ParseFormula(
                        ref item, ref cid,
                        ref year, ref period,
                        ref useFiscalPeriod, ref problem, ref spStandardTag,
                        ref functionArgsFound, ref popupsForXbrlIssues, ref asOriginallyReported, ref requestedStatement,
                        cell))
                    {
                        return;
                    }

                    short? oyear = null;
                    // Year becomes a short only when it is non-empty and numeric; otherwise it
                    // stays null. The & operator evaluates both sides.
                    if ((Strings.Len(year) > 0) & Information.IsNumeric(year))
                    {
                        oyear = Conversions.ToShort(year);
                    }
                    var qi = new QueueItem(CBfunctionType.NonXBRLFactID, item, cid, oyear, period, functionArgsFound)
                             {cell = cell};
                    trace_inputs.Add(qi);
                }
            }

            // The pane is built even when no cell matched; the items are handed over only when the
            // list is non-empty.
            TracePane = CustomTaskPaneManager.BuildCustomTaskPane(
                typeof(TraceMetricControl),
                "Trace Metrics",
                736,
                MsoCTPDockPosition.msoCTPDockPositionLeft);
            // Records whether ctp was open, so closing the trace pane can bring it back.
            if (ctp != null && ctp.Visible)
            {
                ctpwasvisible = true;
                ctp.Visible = false;
            }
            else
            {
                ctpwasvisible = false;
            }
            if (trace_inputs.Count > 0)
            {
                ((TraceMetricControl) TracePane.ContentControl).GetNextPeriod(trace_inputs);
            }
        }

        /// <summary>
        /// Parses the same way as GetNextPRPeriodColumn, but keeps no cells and opens no pane when
        /// nothing matched.
        /// </summary>
        public void BulkTraceDatapoint(object ctl)
        {

            var trace_inputs = new List<QueueItem>();
            foreach (Range cell in ((Range) App.Selection).Cells)
            {
                if (Strings.InStr(Conversions.ToString(cell.Formula), "miveviaNonXBRL", CompareMethod.Text) > 0)
                {
                    string item = null;
                    string cid = null;
                    string year = null;
                    string period = null;
                    var problem = false;
                    string spStandardTag = null;
                    var useFiscalPeriod = false;
                    int? functionArgsFound = null;
                    StatementTypes? requestedStatement = null;
                    var asOriginallyReported = false;
                    var popupsForXbrlIssues = false;
                    if (!Utilities.ParseFormula(
                        ref item, ref cid,
                        ref year, ref period,
                        ref useFiscalPeriod, ref problem, ref spStandardTag,
                        ref functionArgsFound, ref popupsForXbrlIssues, ref asOriginallyReported, ref requestedStatement,
                        cell))
                    {
                        return;
                    }

                    short? oyear = null;
                    if ((Strings.Len(year) > 0) & Information.IsNumeric(year))
                    {
                        oyear = Conversions.ToShort(year);
                    }

                    trace_inputs.Add(new QueueItem(CBfunctionType.NonXBRLFactID, item, cid, oyear, period, functionArgsFound));
                }
            }

            if (trace_inputs.Count > 0)
            {
                TracePane = CustomTaskPaneManager.BuildCustomTaskPane(
                    typeof(TraceMetricControl),
                    "Trace Metrics",
                    736,
                    MsoCTPDockPosition.msoCTPDockPositionLeft);
                if (ctp != null && ctp.Visible)
                {
                    ctpwasvisible = true;
                    ctp.Visible = false;
                }
                else
                {
                    ctpwasvisible = false;
                }

                LogDisplay.RecordLine("Opening bulk trace pane with {0} items", trace_inputs.Count);
                ((TraceMetricControl) TracePane.ContentControl).FillBulkTrace(trace_inputs);
            }
        }

        public void TraceDatapoint(object ctl)
        {
            if (MiveviaAPIClient.GetLoggedInClient(false) == null) return;
            string item = null;
            string periodstr = null;
            string year = null;
            string cid = null;
            var useFiscalPeriod = false;
            string spStandardTag = null;
            var problem = false;
            int? functionArgsFound = null;
            StatementTypes? requestedStatement = null;
            var asOriginallyReported = false;
            var popupsForXbrlIssues = false;

            var parsed = Utilities.ParseFormula(ref item, ref cid, ref year, ref periodstr, ref useFiscalPeriod,
                ref problem, ref spStandardTag, ref functionArgsFound, ref popupsForXbrlIssues,
                ref asOriginallyReported, ref requestedStatement, null);

            if (!parsed)
            {
                return;
            }


            string url;
            // A problem with a numeric tag traces that fact ID. A problem with a missing or
            // non-numeric tag traces the metric as a tag. A clean parse uses the full trace
            // address with links shown.
            if (problem)
            {
                if (string.IsNullOrEmpty(spStandardTag) || !Information.IsNumeric(spStandardTag))
                {
                    url = MissingXtagTraceUrl(item, cid, Conversions.ToInteger(year), periodstr, useFiscalPeriod);
                }
                else
                {
                    url = XtagTraceUrl(Conversions.ToInteger(spStandardTag));
                }
            }
            else
            {
                url = TraceUrl(item, cid, Conversions.ToInteger(year), periodstr, useFiscalPeriod,
                    functionArgsFound, asOriginallyReported) + "&showLinks=true";
            }



            TracePane = CustomTaskPaneManager.BuildCustomTaskPane(
                typeof(TraceWindow),
                "Trace Metric",
                1500,
                MsoCTPDockPosition.msoCTPDockPositionLeft);
            if (ctp != null && ctp.Visible)
            {
                ctpwasvisible = true;
                ctp.Visible = false;
            }
            else
            {
                ctpwasvisible = false;
            }

            LogDisplay.RecordLine("Opening trace pane with {0}", url);

            ((TraceWindow) TracePane.ContentControl).FillByURL(url);
        }

        /// <summary>
        /// Metric and period are URL-encoded, while cid goes in as is. A null fact ID formats as
        /// empty and the booleans as True or False, e.g.
        /// "&amp;nonXBRLFactIDs=&amp;asOriginallyReported=False".
        /// </summary>
        internal static string TraceUrl(
            string metric,
            string cid,
            int year,
            string period,
            bool useFiscalPeriod,
            int? nonXBRLFactID,
            bool isPIT = false)
        {
            var host = MiveviaAPIClient.GetLoggedInClient(false).Host;
            return string.Format(
                "https://{0}/benchmark/traceValueExcelV2?metric={1}&cid={2}&year={3}&period={4}&useFiscalPeriod={5}&nonXBRLFactIDs={6}&asOriginallyReported={7}",
                host,
                HttpUtility.UrlEncode(metric),
                cid,
                year,
                HttpUtility.UrlEncode(period),
                useFiscalPeriod, nonXBRLFactID, isPIT);
        }

        /// <summary>
        /// Acts only when the pane is hidden. ctp is shown again only if a trace command hid it,
        /// and the flag is cleared either way, so a later hide does not reopen ctp.
        /// </summary>
        private void taskPaneValue_VisibleChanged(CustomTaskPane c)
        {
            if (!c.Visible)
            {
                if (ctpwasvisible)
                {
                    ctp.Visible = true;
                }

                ctpwasvisible = false;
            }
        }

        public void SECfiling(object ctl)
        {
            var metric = "";
            var cid = "";
            var year = "";
            var period = "";
            var useFiscalPeriod = false;
            var spStandardTag = "";
            var problem = false;
            // Starts as true and is passed by reference; its value after parsing becomes the
            // numeric argument of the fact-ID link.
            var popupsForXbrlIssues = true;
            int? functionArgsFound = null;
            StatementTypes? requestedStatement = null;
            var asOriginallyReported = false;
            var parsed = Utilities.ParseFormula(
                ref metric,
                ref cid,
                ref year,
                ref period,
                ref useFiscalPeriod,
                ref problem,
                ref spStandardTag,
                ref functionArgsFound,
                ref popupsForXbrlIssues,
                ref asOriginallyReported,
                ref requestedStatement,
                null);

            var linkUrl = "";

            // Stops on a failed parse or without a logged-in client, before any request is sent.
            if (!parsed || MiveviaAPIClient.GetLoggedInClient(false) == null)
            {
                return;
            }

            var host = MiveviaAPIClient.GetLoggedInClient(false).Host;

            // A problem with no tag falls through to the metric-based link.
            if (problem & !string.IsNullOrEmpty(spStandardTag))
            {
                linkUrl = string.Format("https://{0}/benchmark/SECLinkExcelFactID?factid={1}&numeric={2}", host,
                    spStandardTag, popupsForXbrlIssues);
            }
            else
            {
                linkUrl = string.Format("https://{0}/benchmark/SECLinkExcel2?metric={1}&cid={2}&year={3}&period={4}&useFiscalPeriod={5}",
                    host,
                    HttpUtility.UrlEncode(metric), cid, year,
                    HttpUtility.UrlEncode(period), useFiscalPeriod);
            }

            // Get link to SEC Filing document 

            var filingLink =
                MiveviaAPIClient.GetLoggedInClient(false).GetResultsFromServer(
                    linkUrl,
                    "");

            Uri link;
            // Opens the server's reply only when it parses as an absolute http or https address;
            // anything else is logged and dropped.
            if (!Uri.TryCreate(filingLink, UriKind.Absolute, out link) ||
                (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
            {
                LogDisplay.RecordLine("Filing link is not a web address: {0}", filingLink);
                return;
            }



            // open the browser:

            Process.Start(link.AbsoluteUri);
        }


        /// <summary>
        /// For each selected cell, rebuilds the cache key from the formula's function type and
        /// parsed arguments and removes that entry. It then writes the same formula back, so Excel
        /// recalculates the cell and finds no cached value. The year goes in as parsed text, e.g.
        /// "2020", so the key matches only when it equals the item's Year.ToString(). An exception
        /// on one cell skips the rest.
        /// </summary>
        public void RefreshCell(object ctl)
        {
            try
            {
                foreach (Range cell in ((Range) App.Selection).Cells)
                {
                    var metric = "";
                    var cid = "";
                    var period = "";
                    var year = "";
                    var useFiscalPeriod = false;
                    int? functionArgsFound = null;

                    string formula = Conversions.ToString(cell.Formula);

                    var formulaType = MiveviaFunctions.getFunctionTypeFromString(formula);

                    StatementTypes? origstatement = null;
                    var problem = false;
                    var spStandardTag = "";
                    var popupsForXbrlIssues = true;
                    var asOriginallyReported = false;

                    var oldparse = Utilities.ParseFormula(ref metric, ref cid, ref year, ref period,
                        ref useFiscalPeriod, ref problem, ref spStandardTag, ref functionArgsFound,
                        ref popupsForXbrlIssues, ref asOriginallyReported,
                        ref origstatement, cell);

                    if (oldparse)
                    {
                        var key = QueueItem.Cachekey(formulaType, metric, cid, year, period,
                            functionArgsFound, origstatement);
                        var c = MemoryCache.Default;
                        if (c.Contains(key))
                        {
                            c.Remove(key);
                        }


                        cell.Formula = formula;
                    }
                }
            }
            catch (Exception e)
            {
                LogDisplay.RecordLine("ERROR RefreshCell: " + e.Message);
            }
        }

        /// <summary>
        /// Each image callback returns a new Bitmap copy of its resource.
        /// </summary>
        public Bitmap browser_icon(object ctl)
        {
            return new Bitmap(SyneDex.My.Resources.Resources.browser_icon);
        }

        public Bitmap getCBimageLarge(object ctl)
        {
            return new Bitmap(SyneDex.My.Resources.Resources.ico32);
        }

        public Bitmap getCBimage(object ctl)
        {
            return new Bitmap(SyneDex.My.Resources.Resources.cblogo);
        }

        /// <summary>
        /// Reads the active cell of the window passed as ribbon context. A numeric ID property, or
        /// a formula that contains the function prefix in any case, enables the control.
        /// </summary>
        public bool isCBFormulaOrFactCell(IRibbonControl ctl)
        {
            var cell = ((Window) ctl.Context).ActiveCell;


            var cid = cell.ID;

            // if its a numeric string, assume it is another cid.
            if (!string.IsNullOrEmpty(cid) && Information.IsNumeric(cid))
            {
                return true;
            }


            if (Strings.InStr(Conversions.ToString(cell.Formula), "mivevia", CompareMethod.Text) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like canDoGetNextPRPeriod but has no 10000-cell cap, so every cell of a large
        /// selection is read.
        /// </summary>
        public bool canDoBulkTrace(object ctl)
        {
            if (((Range) App.Selection).Cells.Count <= 1)
            {
                return false;
            }
            var matching_cells = 0;

            foreach (Range cell in ((Range) App.Selection).Cells)
            {
                if (Strings.InStr(Conversions.ToString(cell.Formula), "miveviaNonXBRL", CompareMethod.Text) > 0)
                {
                    ++matching_cells;
                }
            }
            if (matching_cells <= 1)
            {
                return false;
            }
            return true;
        }

        public void FreezeFormulas(IRibbonControl ctl)
        {
            // The C API commands below need a macro context, so the work is queued as a macro
            // instead of running inside the callback.
            ExcelAsyncUtil.QueueAsMacro(delegate
            {
                using (new ScreenUpdatingOff())
                {
                    var num = 0;
                    var constantsFound = new HashSet<string>();
                    while (true)
                    {
                        object value;

                        // A successful find makes the next match the active cell. A failure or a
                        // false result means no match remains.
                        if (XlCall.TryExcel(XlCall.xlcFormulaFind, out value, "Mivevia", 1, 2, 1) !=
                            XlCall.XlReturn.XlReturnSuccess || !(bool) value)
                        {
                            break;
                        }

                        // a constant holding the word matches too: pass it, and stop once the search comes back to one
                        if (!(bool) App.ActiveCell.HasFormula)
                        {
                            if (!constantsFound.Add(App.ActiveCell.get_Address())) break;
                            continue;
                        }

                        // num counts frozen formulas only and drives the status-bar message.
                        ExcelStatusBar.DisplayMessage(string.Format("Freezing formula {0}", num));

                        // Copies the found cell and pastes it onto itself through paste special.
                        // The loop relies on this removing the match; otherwise the find would
                        // return the same cell again.
                        XlCall.Excel(XlCall.xlcCopy);
                        XlCall.Excel(XlCall.xlcPasteSpecial, 3, 1, false, false);
                        num++;
                    }
                }
            });
        }

        /// <summary>
        /// Trace address built from the fact ID alone.
        /// </summary>
        internal static string XtagTraceUrl(int factid)
        {
            var host = MiveviaAPIClient.GetLoggedInClient(false).Host;
            return string.Format("https://{0}/benchmark/traceValueExcelV2?factid={1}", host, factid);
        }

        /// <summary>
        /// Traces by metric, passed as the XBRLTag parameter, together with company, year and
        /// period.
        /// </summary>
        internal static string MissingXtagTraceUrl(string metric, string cid, int year, string period,
            bool useFiscalPeriod)
        {
            var host = MiveviaAPIClient.GetLoggedInClient(false).Host;
            return string.Format(
                "https://{0}/benchmark/traceValueExcelV2?&XBRLTag={1}&cid={2}&year={3}&period={4}&useFiscalPeriod={5}",
                host,
                HttpUtility.UrlEncode(metric),
                cid,
                year,
                HttpUtility.UrlEncode(period),
                useFiscalPeriod);
        }
    }
}
