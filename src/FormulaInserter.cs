/*
 * Writes lookup formulas, plain values and whole exported tables into the active Excel sheet,
 * starting at the selected cell. Every write first calls OkToWrite, which asks the injected
 * overwrite delegate only when the active cell already holds a value or formula. After a write the
 * selection moves one row down, so repeated calls fill a column. The shared numberScale field,
 * when positive, adds a "/scale" divisor to formulas and divides numeric values. Fact and table
 * data come from the logged-in API client; tables arrive as spreadsheet packages and are copied
 * cell by cell with their styles, offset from the active cell.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;
using ExcelDna.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Microsoft.VisualBasic;
using System.Windows.Forms;

namespace SyneDex
{
    public class FormulaInserter
    {
        /// <summary>
        /// Called only when the destination cell is not empty; a false result cancels the write.
        /// MessageBoxOverwritePrompt has a matching shape.
        /// </summary>
        PromptForOverwrite promptsForOverwrite { get; set; }
        /// <summary>
        /// Divisor applied to inserted numbers; zero or a negative value means no scaling. It is
        /// public and can also be set through SetNumberScale.
        /// </summary>
        public int numberScale = 0;

        public FormulaInserter(PromptForOverwrite promptForOverwrite)
        {
            promptsForOverwrite = promptForOverwrite;
        }

        /// <summary>
        /// Produces the text appended to a formula: with numberScale 1000 it gives "/1000", and
        /// with 0 or less it gives an empty string, so the formula is left unchanged.
        /// </summary>
        private string ScaleDenominator
        {
            get
            {
                if( numberScale <= 0 )
                {
                    return "";
                }
                return string.Format("/{0}", numberScale);
            }
        }

        public void SetNumberScale(int scale)
        {
            numberScale = scale;
        }

        /// <summary>
        /// The arguments are placed inside the formula text without escaping. A null period becomes
        /// an empty quoted string through the ?. operator. Example: metric "Revenue", ticker "ABC",
        /// period "Y" and scale 1000 give =MiveviaData("Revenue", "ABC", &lt;year&gt;, "Y")/1000.
        /// </summary>
        public void InsertStandardizedMetricFormula(string metric, string ticker, bool use_fiscal_period, Object period, int year)
        {
            string formula;
            if (use_fiscal_period == true)
            {
                formula = "=MiveviaDataFiscalPeriod(\"" + metric + "\", \"" + ticker + "\", " + year.ToString() + ", \"" + period?.ToString() + "\")";
            }
            else
            {
                formula = "=MiveviaData(\"" + metric + "\", \"" + ticker + "\", " + year.ToString() + ", \"" + period?.ToString() + "\")";
            }
            if (numberScale > 0)
            {
                formula = formula + "/" + numberScale.ToString();
            }
            WriteFormula(formula);
        }

        public void InsertXBRLTagFormula(string tagName, string ticker, int year, Object period, string dimensions, bool useFiscalPeriod)
        {
            // string.Format writes a null period or dimensions as empty text, so the function
            // still receives five arguments, one of them "".
            string formula = string.Format(useFiscalPeriod ?
                "=MiveviaXBRLTagFiscalPeriod(\"{0}\", \"{1}\", {2}, \"{3}\", \"{4}\")" :
                "=MiveviaXBRLTag(\"{0}\", \"{1}\", {2}, \"{3}\", \"{4}\")",
                tagName, ticker, year, period, dimensions);
            if (numberScale > 0) 
            {
                formula = string.Format("{0}/{1}", formula, numberScale);
            }
            WriteFormula(formula);
        }

        public void InsertFormulaForTextBlock(string textBlockTag, string companyIdentifier, int year, string period)
        {
            // Unlike the other insert methods, the year here is quoted as text and no scale
            // divisor is added, because text-block results are not numbers.
            string formula = string.Format("=MiveviaXBRLTextTagFiscalPeriod(\"{0}\", \"{1}\", \"{2}\", \"{3}\")", textBlockTag, companyIdentifier, year, period);
            WriteFormula(formula);
        }

        /// <summary>
        /// Writes the formula to the active cell and can also fill in context around it. An
        /// optional label goes into the cell to the left, and an optional "period year" header goes
        /// into the cell above. Each is written only if that neighbour exists and is empty, so
        /// existing content is never overwritten. It returns false, without writing or moving, when
        /// the user declines to overwrite. Callers use that result to keep later rows aligned.
        /// </summary>
        private bool WriteFormula(string formula, string numberFormat = null, string label = null, string fiscalPeriod = null, string fiscalYear = null, int indentLevel = 0)
        {
            if (!OkToWrite())
            {
                return false;
            }
            Excel.Application app = ExcelDnaUtil.Application;
            app.ActiveCell.Formula = formula;
            if (numberFormat != null)
            {
                app.ActiveCell.NumberFormat = numberFormat;
            }
            if (label != null)
            {
                if (app.ActiveCell.Column > 1)
                {
                    dynamic sheet = app.ActiveSheet;

                    var labelCell = sheet.Cells[app.ActiveCell.Row, app.ActiveCell.Column - 1];
                    if (labelCell.Value == null)
                    {
                        labelCell.Value = label;
                        // Only indents from 1 to 15 are applied; zero or an out-of-range value
                        // leaves the label cell's indent as it is.
                        if (indentLevel > 0 && indentLevel < 16)
                        {
                            labelCell.IndentLevel = indentLevel;
                        }
                    }
                }
            }
            if (fiscalPeriod != null && fiscalYear != null)
            {
                if (app.ActiveCell.Row > 1)
                {
                    dynamic sheet = app.ActiveSheet;

                    var columnHeader = sheet.Cells[app.ActiveCell.Row - 1, app.ActiveCell.Column];
                    if (columnHeader.Value == null)
                    {
                        // Example: period "1Q" with year text "2" writes the header "1Q 2", bold
                        // and centred, above the formula.
                        columnHeader.Value = fiscalPeriod + " " + fiscalYear;
                        columnHeader.Font.Bold = true;
                        columnHeader.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                    }
                }
            }

            // Moving down one row means the next insert lands directly below this one.
            app.ActiveCell.Offset[1, 0].Activate();
            return true;
        }

        /// <summary>
        /// Writes a literal value instead of a formula. A numeric string is divided by a positive
        /// scale: "2500000" with scale 1000 is stored as the double 2500. Text, or any value when
        /// there is no scale, is stored as given. The number format always comes from the text
        /// format type and the unit of measure.
        /// </summary>
        public void WriteNumberOrString(string value, string uom="")
        {
            if( ! OkToWrite() )
            {
                return;
            }
            Excel.Application app = ExcelDnaUtil.Application;
            string numberFormat = Formatting.FormatValueExcel(FormatType.text, uom);
            if (Information.IsNumeric(value) && numberScale > 0)
            {
                app.ActiveCell.Value = double.Parse(value) / numberScale;
            } else
            {
                app.ActiveCell.Value = value;
            }
            app.ActiveCell.NumberFormat = numberFormat;
            app.ActiveCell.Offset[1, 0].Activate();
        }

        /// <summary>
        /// Calls GetLoggedInClient on every access; nothing is cached.
        /// </summary>
        private MiveviaAPIClient CBClient { get { return MiveviaAPIClient.GetLoggedInClient(); } }

        /// <summary>
        /// Chooses one of three routes. Non-XBRL with fullColumn fetches a list of tag infos and
        /// writes them one per row. Non-XBRL without it fetches a single tag info, falling back to
        /// a generic fact-ID formula if the request fails. The XBRL route fetches a JSON
        /// description of the fact and builds the formula from it in FinishWritingFormula. Any
        /// exception is logged and not rethrown, so the caller sees only that nothing was written.
        /// </summary>
        public void InsertFormulaForFact(int factID, bool nonXBRLfact = false, bool fullColumn = false)
        {
            try
            {
                if (nonXBRLfact)
                {
                    if (fullColumn)
                    {
                        IRestResponse<System.Collections.Generic.IEnumerable<NonXBRLTagInfo>> getColumnInfo;
                        var colRequest = new RestRequest("api/columnInfoNonXBRL").AddQueryParameter("factID", factID.ToString());
                        getColumnInfo = MiveviaAPIClient.RestSharpClient.Get<System.Collections.Generic.IEnumerable<NonXBRLTagInfo>>(colRequest);
                        // If the column request fails, nothing is written and the selection does
                        // not move.
                        if( getColumnInfo.IsSuccessful )
                        {
                            foreach( NonXBRLTagInfo tagInfo in getColumnInfo.Data )
                            {
                                // Each entry brings its own formula, label, period, year and
                                // indent; WriteFormula places the label to the left and the header
                                // above.
                                string nextFormula = tagInfo.ExcelFormula + ScaleDenominator;
                                string nextLabel = tagInfo.Label;
                                string nextPeriod = tagInfo.FiscalPeriod;
                                int nextYear = tagInfo.FiscalYear;
                                if (!WriteFormula(nextFormula, null, nextLabel, nextPeriod, nextYear.ToString(), tagInfo.IndentLevel))
                                    ((Excel.Application)ExcelDnaUtil.Application).ActiveCell.Offset[1, 0].Activate();   // declined: keep the rows in step
                            }
                        }
                        // Returning here keeps non-XBRL requests out of the XBRL lookup below.
                        return;
                    } else
                    {
                        IRestResponse<NonXBRLTagInfo> getTagInfo;
                        var request = new RestRequest("api/tagInfoNonXBRL").AddQueryParameter("factID", factID.ToString());
                        getTagInfo = MiveviaAPIClient.RestSharpClient.Get<NonXBRLTagInfo>(request);
                        if (!getTagInfo.IsSuccessful)
                        {
                            string formula = string.Format("=MiveviaNonXBRLFactID({0}){1}", factID, ScaleDenominator);
                            WriteFormula(formula);
                            return;
                        }
                        // The scale suffix is appended to the formula text supplied by the server.
                        NonXBRLTagInfo tag = getTagInfo.Data;
                        WriteFormula(tag.ExcelFormula + ScaleDenominator);
                        return;
                    }
                }
                // Non-XBRL requests have already returned above, so from here on the endpoint
                // chosen below is always the XBRL one.
                MiveviaAPIClient client = MiveviaAPIClient.GetLoggedInClient();
                // The placeholders are out of order on purpose: {0} is the host, {2} the endpoint
                // name and {1} the fact ID in the query string.
                string url = string.Format("https://{0}/query/{2}?fact_id={1}",
                    client.Host,
                    factID,
                    nonXBRLfact ?
                    "getTagFor_ByFactID_nonXBRL_obj" :
                    "getTagFor_ByFactID_obj"
                    );
                string raw;
                using (var reader = new System.IO.StreamReader(client.OpenRead(url)))
                    raw = reader.ReadToEnd();
                if (raw == null) { return; }
                // The "as" cast gives null when the response is a JSON array or a scalar, and in
                // that case nothing is written.
                JObject factOBJ = JsonConvert.DeserializeObject(raw) as JObject;
                if (factOBJ == null) { return; }
                // The ID is added to the object so the fallback branch in FinishWritingFormula can
                // build =MiveviaNonXBRLFactID from it.
                factOBJ["factID"] = factID;
                FinishWritingFormula_xbrl(factOBJ);
            }
            catch (Exception e)
            {
                LogDisplay.RecordLine(e.Message + " " + e.StackTrace);
            }
        }
        

        private void FinishWritingFormula_xbrl(JObject factOBJ)
        {
            FinishWritingFormula(factOBJ, false);
        }

        /// <summary>
        /// A tag formula is built only when the fact is XBRL, its fiscal_period is one of the
        /// listed codes and fiscal_year is numeric. Otherwise the generic fact-ID formula is used,
        /// with a number format taken from format_type. A missing property or an unknown
        /// format_type name throws, and the exception is logged by InsertFormulaForFact. Example:
        /// period "2Q" with empty members gives a four-argument tag formula; adding members "X"
        /// gives a five-argument one.
        /// </summary>
        private void FinishWritingFormula(JObject factOBJ, bool nonXBRLfact)
        {
            string formula;
            string factFormat = null;
            string fiscalPeriod = factOBJ.Property("fiscal_period").Value.ToString();
            string fiscal_year = factOBJ.Property("fiscal_year").Value.ToString();
            if (!nonXBRLfact && new []{"Y", "1Q", "2Q", "3Q", "4Q", "1H", "3QCUM", "D"}.Contains(fiscalPeriod) & Information.IsNumeric(fiscal_year) )
            {
                // The members are trimmed so that a value made only of whitespace counts as empty
                // and selects the four-argument form.
                string member = Strings.Trim(factOBJ.Property("members").Value.ToString());
                string tag = factOBJ.Property("local_name").Value.ToString();
                string ticker = factOBJ.Property("ticker").Value.ToString();

                if (Strings.Len(member) > 0)
                {
                    formula = "=MiveviaXBRLTagFiscalPeriod(\"" + tag + "\", \"" + ticker + "\", " + fiscal_year + ", \"" + fiscalPeriod + "\", \"" + member + "\")";
                    if (numberScale > 0)
                    {
                        formula = formula + "/" + numberScale.ToString();
                    }

                }
                else
                {
                    formula = "=MiveviaXBRLTagFiscalPeriod(\"" + tag + "\", \"" + ticker + "\", " + fiscal_year + ", \"" + fiscalPeriod + "\")";
                    if (numberScale > 0)
                    {
                        formula = formula + "/" + numberScale.ToString();
                    }
                }
            }
            else
            {
                // No scale divisor is added on this branch; only the cell's number format is set.
                formula = string.Format("=MiveviaNonXBRLFactID({0})", factOBJ.Property("factID").Value.ToString());
                factFormat = Formatting.FormatValueExcel((FormatType)Enum.Parse(typeof(FormatType), factOBJ.Property("format_type").Value.ToString()), "");
            }
            WriteFormula(formula, factFormat);
        }

        /// <summary>
        /// Exports a filing table into the sheet starting at the active cell. The simple route and
        /// the single-table route post the HTML table and copy the returned package at once. If the
        /// table text is empty, they return without sending a request. The all-history route needs
        /// only the IDs and runs asynchronously. Errors are logged and not rethrown.
        /// </summary>
        public void GetTableExtract(string HTMLtable, bool nonXBRLOrSimple, int accid, int networkid, bool allHistory)
        {
            if (!OkToWrite())
            {
                return;
            }
            using (new ScreenUpdatingOff())
            {
                try
                {
                    LogDisplay.RecordLine(string.Format("Exporting table : accession_id {0}, network_id {1}", accid, networkid));
                    MiveviaAPIClient client = MiveviaAPIClient.GetLoggedInClient();
                    string host = client.Host;

                    byte[] ret;

                    if (nonXBRLOrSimple)
                    {
                        if (Strings.Len(HTMLtable) == 0)
                        {
                            return;
                        }

                        var URL = string.Format("https://{0}/query/getTableFor_toExcel_simple", host);

                        System.Collections.Specialized.NameValueCollection parameters = System.Web.HttpUtility.ParseQueryString(string.Empty);
                        parameters.Add("table", HTMLtable);

                        ret = client.UploadValues(URL, "POST", parameters);
                    }
                    else
                    {
                        if (allHistory)
                        {
                            var URL = string.Format("https://{0}/cid/ExportStatementFromNetworkId", host);
                            System.Collections.Specialized.NameValueCollection parameters = System.Web.HttpUtility.ParseQueryString(string.Empty);
                            parameters.Add("network_id", networkid.ToString());
                            parameters.Add("accession_id", accid.ToString());
                            Action<OfficeOpenXml.ExcelPackage> writeresultstosheet = EPPlusSheetToExcel;
                            // The async method returns at its first await, so this call returns
                            // and screen updating comes back before the data arrives. The package
                            // is later written at whatever cell is active at that moment.
                            asyncDBcallForTableExtract(client, URL, parameters, writeresultstosheet);
                            return;
                        }
                        else
                        {
                            if (Strings.Len(HTMLtable) == 0)
                            {
                                return;
                            }

                            var URL = string.Format("https://{0}/query/ExportTableFor", host);

                            System.Collections.Specialized.NameValueCollection parameters = System.Web.HttpUtility.ParseQueryString(string.Empty);
                            parameters.Add("accid", accid.ToString());
                            parameters.Add("table", HTMLtable);
                            parameters.Add("network_id", networkid.ToString());

                            ret = client.UploadValues(URL, "POST", parameters);
                        }
                    }

                    OfficeOpenXml.ExcelPackage pck = null;
                    using (var stream = new System.IO.MemoryStream(ret))
                    {
                        pck = new OfficeOpenXml.ExcelPackage(stream);
                    }
                    // The package is disposed once its contents have been copied to the sheet.
                    using (pck)
                        EPPlusSheetToExcel(pck);
                }
                catch (Exception e)
                {
                    LogDisplay.RecordLine(e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// A cell counts as occupied when Value2 is not null or Formula is non-empty text. For an
        /// empty cell Excel reports null and "", so no prompt is shown and the method returns true.
        /// A cell holding the constant 5 triggers the prompt.
        /// </summary>
        private bool OkToWrite()
        {
            Excel.Application app = ExcelDnaUtil.Application;
            dynamic currentFormula = app.ActiveCell.Formula;
            dynamic currentValue = app.ActiveCell.Value2;
            if (currentValue != null || currentFormula != "")
            {
                if (!promptsForOverwrite())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or catch its errors, so every
        /// exception, including one from the upload or from parsing the package, is logged here.
        /// </summary>
        private async void asyncDBcallForTableExtract(MiveviaAPIClient client, string URL, System.Collections.Specialized.NameValueCollection parameters, Action<OfficeOpenXml.ExcelPackage> writeresultstosheet)
        {
            try
            {
                byte[] ret = await client.UploadValuesTaskAsync(URL, "POST", parameters);
                OfficeOpenXml.ExcelPackage pck = null;
                using (var stream = new System.IO.MemoryStream(ret))
                {
                    pck = new OfficeOpenXml.ExcelPackage(stream);
                }
                using (pck)
                    writeresultstosheet(pck);
            }
            catch (Exception e)
            {
                LogDisplay.RecordLine(e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Copies the worksheet at index 1 of the package into the active sheet, with the source's
        /// first cell placed at the active cell. Example: with C5 active, the offsets are 2 columns
        /// and 4 rows, so source A1 lands at C5 and source B3 at D7. Only COM errors are logged
        /// here; any other exception goes to the caller.
        /// </summary>
        public static void EPPlusSheetToExcel(OfficeOpenXml.ExcelPackage pck)
        {
            try
            {
                var iWorksheet = pck.Workbook.Worksheets[1];
                int Column = iWorksheet.Dimension.End.Column;
                int Row = iWorksheet.Dimension.End.Row;

                Excel.Application app = ExcelDnaUtil.Application;
                Excel.Range defCell = app.ActiveCell;
                dynamic oWS = app.ActiveSheet;

                int offsetColumn = defCell.Column - 1;
                int offsetRow = defCell.Row - 1;

                using (new ScreenUpdatingOff())
                {
                    // Merged ranges are shifted by the same offsets and merged first, before the
                    // values are written.
                    foreach (string mergedCell in iWorksheet.MergedCells)
                    {
                        var ea = new OfficeOpenXml.ExcelAddress(mergedCell);
                        var startRow = ea.Start.Row + offsetRow;
                        var endRow = ea.End.Row + offsetRow;
                        var startCol = ea.Start.Column + offsetColumn;
                        var endCol = ea.End.Column + offsetColumn;
                        oWS.Range(oWS.Cells[startRow, startCol], oWS.Cells[endRow, endCol]).Merge();
                    }

                    for (int i = 1; i <= Column; i++)
                    {
                        for (int j = 1; j <= Row; j++)
                        {
                            // The copy runs column by column, taking the value, number format,
                            // indent, bold setting and horizontal alignment of each cell.
                            Excel.Range targetCell = oWS.Cells[j + offsetRow, i + offsetColumn];
                            OfficeOpenXml.ExcelRange rawCell = iWorksheet.Cells[j, i];
                            targetCell.Value = rawCell.Value;
                            targetCell.NumberFormat = rawCell.Style.Numberformat.Format;
                            targetCell.IndentLevel = rawCell.Style.Indent;
                            targetCell.Font.Bold = rawCell.Style.Font.Bold;
                            OfficeOpenXml.Style.ExcelHorizontalAlignment align = rawCell.Style.HorizontalAlignment;
                            // General is set first so that alignments not handled by the switch,
                            // such as Fill, end up General rather than keeping the target's
                            // earlier alignment.
                            targetCell.HorizontalAlignment = (int)Excel.XlHAlign.xlHAlignGeneral;
                            switch (align)
                            {
                                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Center:
                                    targetCell.HorizontalAlignment = (int)Excel.XlHAlign.xlHAlignCenter;
                                    break;
                                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Left:
                                    targetCell.HorizontalAlignment = (int)Excel.XlHAlign.xlHAlignLeft;
                                    break;
                                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Right:
                                    targetCell.HorizontalAlignment = (int)Excel.XlHAlign.xlHAlignRight;
                                    break;
                                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Justify:
                                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Distributed:
                                    targetCell.HorizontalAlignment = (int)Excel.XlHAlign.xlHAlignJustify;
                                    break;
                            }
                        }
                    }
                    // Example: a 10-row table copied to start at row 5 fills rows 5 to 14, and the
                    // selection moves to row 16 in the starting column, leaving one blank row
                    // before the next insert.
                    oWS.Cells[Row + offsetRow + 2, offsetColumn + 1].Activate();
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                LogDisplay.RecordLine(e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Yes gives true, which allows the overwrite; No gives false, which makes the write
        /// methods stop without changing the cell.
        /// </summary>
        public static bool MessageBoxOverwritePrompt()
        {
            return MessageBox.Show("Destination cell is not empty, overwrite?", "Overwrite cell", MessageBoxButtons.YesNo) == DialogResult.Yes;
        }
    }
}
