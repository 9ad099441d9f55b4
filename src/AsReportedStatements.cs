/*
 * Fetches a company's as-reported financial statement from the web API and lays it out on a
 * worksheet of its own. ImportStatement builds the query and makes a blocking GET. On success it
 * hands the deserialized statement to WriteStatement through Excel-DNA's macro queue, so every
 * worksheet write happens on Excel's main thread. WriteStatement writes a title block, then one
 * header column per reporting period with its dates and source-document link, then one row per
 * line item, either as live worksheet formulas that fetch each fact by XBRL tag or as fixed
 * values. The row and column positions set in the header pass are reused by the line-item pass and
 * must stay in step.
 */
using ExcelDna.Integration;
using ExcelDna.Logging;
using Microsoft.Office.Interop.Excel;
using RestSharp;
using System;
using System.Drawing;
using System.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace SyneDex
{
    /// <summary>
    /// Holds no state; each call carries all of its options as arguments, and the only thing calls
    /// share is the static REST client.
    /// </summary>
    static class AsReportedStatements
    {
        /// <summary>
        /// Requests one statement and, if the call succeeds, schedules it to be written; it returns
        /// without waiting for the write. A failed request shows a message box with the error and
        /// writes nothing. truncateValues is a divisor for numeric facts (1000 shows thousands),
        /// and writeFormulas chooses live formulas over fixed values.
        /// </summary>
        internal static void ImportStatement(string ticker, StatementTypes statementType, string periodType, bool allPeriods,
            bool descendingDates, bool asOriginallyReported, int truncateValues, bool writeFormulas)
        {
            // Boolean options are sent as bool.ToString(), that is "True" or "False", and
            // asOriginallyReported goes out under the pointInTime parameter name.
            var statementRequest = new RestRequest("api/faceStatement")
                .AddQueryParameter("companyIdentifier", ticker)
                .AddQueryParameter("statementType", statementType.ToString())
                .AddQueryParameter("periodType", periodType)
                .AddQueryParameter("allPeriods", allPeriods.ToString())
                .AddQueryParameter("descendingDates", descendingDates.ToString())
                .AddQueryParameter("pointInTime", asOriginallyReported.ToString());

            // Records the full request URL, query string included, in the Excel-DNA log window
            // before the call is made.
            LogDisplay.RecordLine($"Getting {MiveviaAPIClient.RestSharpClient.BuildUri(statementRequest)}");
            // Blocking call; RestSharp deserializes the response body into an AsReportedStatement.
            var response = MiveviaAPIClient.RestSharpClient.Get<AsReportedStatement>(statementRequest);

            if (!response.IsSuccessful)
            {
                Microsoft.VisualBasic.Interaction.MsgBox($"Error getting {statementType} for {ticker}::{response.ErrorMessage}");
                return;
            }

            var statement = response.Data;
            // QueueAsMacro runs the lambda later on Excel's main thread, in a context where the
            // COM object model may be changed; the statement and all options travel in the
            // closure.
            ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() => WriteStatement(statement, allPeriods, asOriginallyReported,
                periodType, statementType, ticker, writeFormulas, truncateValues));
        }

        /// <summary>
        /// Formula mode puts fiscal year in row 4, fiscal period in row 5, period start, period end
        /// and source link in rows 6 to 8, line items from row 9, and periods from column 2. Value
        /// mode uses column 2 for local names, so periods start in column 3; its header rows are 4
        /// to 7 and line items start at row 8.
        /// </summary>
        static void WriteStatement(AsReportedStatement statement, bool allPeriods, bool asOriginallyReported,
            string periodType, StatementTypes statementType, string ticker, bool writeFormulas, int truncateValues)
        {
            // Writes the statement to its own worksheet
            Application excelApplication = (Application)ExcelDnaUtil.Application;

            // For ticker ABC with all periods and point-in-time on, the name is ABC-<statement
            // type>-<period type>-all-PIT; a default request uses "default" and drops the -PIT
            // suffix.
            var sheetName = ticker + "-" + statementType + "-" + periodType + "-" +
                            (allPeriods ? "all" : "default") + (asOriginallyReported ? "-PIT" : "");


            var sheet = Utilities.GetSheet(excelApplication, sheetName);
            
            int row, contextIDCol;
            // Both modes start the header at row 4; contextIDCol is the first period column and
            // row the first header row.
            if (writeFormulas)
            {
                contextIDCol = 2;
                row = contextIDCol + 2;  // 4
            }
            else
            {
                contextIDCol = 3;
                row = contextIDCol + 1;
            }

            // The suffix appears only for divisors above 1; truncateValues 1000 adds " - Numbers
            // in 1000's".
            sheet.Cells[1, 1] = $"Exported from Mivevia: {DateTime.Now}{(truncateValues > 1 ? $" - Numbers in {truncateValues}'s" : "")}";
            sheet.Cells[1, 2] = $"Right click numbers and select Trace This Metric to see source document";
            sheet.Cells[2, 1] = $"{statement.EntityName} ({ticker})";
            sheet.Cells[3, 1] = statement.Name;
            // Row 3, column 2 serves as the legend and gets the same fill colour that revised fact
            // cells get further down.
            Range legendCell = sheet.Cells[3, 2];
            legendCell.Interior.Color = Color.Goldenrod;
            sheet.Cells[3, 2] = "Highlighted Items Are Revisions";

            // Column 1 of the header rows holds small, right-aligned italic captions for the
            // per-period values written in the column loop.
            Range headerCell = sheet.Cells[row, 1];
            if (writeFormulas)
            {
                // Write Period Identifiers
                headerCell.Value2 = "Fiscal Year";
                headerCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
                headerCell.Font.Size = 8;
                headerCell.Font.Italic = true;
                // row now points at the fiscal-period row (5), which the later row+1 to row+3
                // offsets and the column loop depend on.
                row++;

                headerCell = sheet.Cells[row, 1];
                headerCell.Value2 = "Fiscal Period";
                headerCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
                headerCell.Font.Size = 8;
                headerCell.Font.Italic = true;
            }
            else
            {
                // Only fiscal period needed for non-formual mode
                headerCell.Value2 = "Fiscal Period";
                headerCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
                headerCell.Font.Size = 8;
                headerCell.Font.Italic = true;
            }


            // Period Start and Period End sit in the two rows below the fiscal-period row in both
            // modes.
            headerCell = sheet.Cells[row + 1, 1];
            headerCell.Value2 = "Period Start";
            headerCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
            headerCell.Font.Size = 8;
            headerCell.Font.Italic = true;
            headerCell = sheet.Cells[row + 2, 1];
            headerCell.Value2 = "Period End";
            headerCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
            headerCell.Font.Size = 8;
            headerCell.Font.Italic = true;

            // These stay 0 in value mode; only formula mode reads them, to build the cell
            // references inside each fact formula.
            var fiscalPeriodRow = 0;
            var fiscalYearRow = 0;

            // Each statement column becomes one worksheet column, and contextIDCol moves right
            // each time; line-item facts are later matched to these columns in the same order.
            foreach (var column in statement.Columns)
            {
                if (writeFormulas)
                {
                    // In formula mode these rows are always 4 and 5. The fiscal year and period
                    // values written here are the inputs that every fact formula in this column
                    // refers to.
                    fiscalYearRow = row - 1;
                    fiscalPeriodRow = row;

                    var cell = sheet.Cells[fiscalYearRow, contextIDCol];
                    cell.Value2 = column.FiscalYear;
                    cell.Font.Bold = true;
                    cell.HorizontalAlignment = XlHAlign.xlHAlignCenter;

                    cell = sheet.Cells[fiscalPeriodRow, contextIDCol];
                    cell.Value2 = column.FiscalPeriodPeriod;
                    cell.Font.Bold = true;
                    cell.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                }
                else
                {
                    // Value mode shows one combined fiscal-period label instead of separate year
                    // and period cells.
                    var cell = sheet.Cells[row, contextIDCol];
                    cell.Value2 = column.FiscalPeriod;
                    cell.Font.Bold = true;
                    cell.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                }


                headerCell = sheet.Cells[row + 1, contextIDCol];
                headerCell.Value2 = column.PeriodStart;
                headerCell.Font.Bold = true;
                headerCell.HorizontalAlignment = XlHAlign.xlHAlignRight;

                headerCell = sheet.Cells[row + 2, contextIDCol];
                headerCell.Value2 = column.PeriodEnd;
                headerCell.Font.Bold = true;
                headerCell.HorizontalAlignment = XlHAlign.xlHAlignRight;

                // Write preliminary marker and source document link
                Range linkCell = sheet.Cells[row + 3, contextIDCol];
                // Only the first SEC link is used. Preliminary columns put "Preliminary" before
                // its document type, and a preliminary column without links still gets the plain
                // marker.
                if (column.preliminary)
                {
                    var preliminaryText = "Preliminary";
                    // The null check plus Count() > 0 keeps ElementAt(0) from running on a missing
                    // or empty sequence.
                    if (column.secLinks != null && column.secLinks.Count() > 0)
                    {
                        sheet.Hyperlinks.Add(linkCell, column.secLinks.ElementAtOrDefault(0).link);
                        linkCell.Value2 = $"{preliminaryText} {column.secLinks.ElementAt(0).documentType}";
                    } else
                    {
                        linkCell.Value2 = preliminaryText;
                    }
                    linkCell.Font.Italic = true;
                    linkCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                }
                else
                {
                    // A non-preliminary column with no links leaves its link row empty.
                    if (column.secLinks != null && column.secLinks.Count() > 0)
                    {
                        sheet.Hyperlinks.Add(linkCell, column.secLinks.ElementAtOrDefault(0).link);
                        linkCell.Value2 = column.secLinks.ElementAt(0).documentType;
                        linkCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                    }
                }
                contextIDCol += 1;
            }

            // Fact level output
            row += 4;

            // row is now the first line-item row, the fiscal-period row plus four (8 in value
            // mode, 9 in formula mode). Setting ColumnWidth through one cell widens the whole
            // label column.
            sheet.Cells[row, 1].ColumnWidth = 100;

            if (!writeFormulas)
            {
                // Expand second column wide enough for the labels
                sheet.Cells[row, 2].ColumnWidth = 10; 
                // SplitColumn 2 keeps both the label and local-name columns in view while
                // scrolling; formula mode has only the label column to keep.
                excelApplication.ActiveWindow.SplitColumn = 2;       
            } 
            else
            {
                excelApplication.ActiveWindow.SplitColumn = 1;
            }


            // Let the top header and first columns stay in place
            excelApplication.ActiveWindow.SplitRow = row - 1;
            // SplitRow of row-1 freezes everything above the first line item (7 rows in value
            // mode, 8 in formula mode). These settings act on the active window.
            excelApplication.ActiveWindow.FreezePanes = true;

            // Each line item is one row; contextIDCol is reset so the fact cells line up under the
            // period columns written above.
            foreach (var lineItem in statement.LineItems)
            {
                contextIDCol = 1;
                sheet.Cells[row, contextIDCol] = lineItem.Label;
                contextIDCol++;

                if (!writeFormulas)
                {
                    // Only output local name for non-tagging versions
                    var cell = sheet.Cells[row, contextIDCol];
                    cell.Value2 = lineItem.LocalName;
                    cell.Font.Size = 8;
                    contextIDCol++;
                }

                // Abstract items act as headings; only their label is bolded.
                if (lineItem.Abstract)
                {
                    sheet.Cells[row, 1].Font.Bold = true;
                }

                // Excel accepts indent levels 0 to 15, so deeper tree positions are clamped; a
                // depth of 18 becomes 15.
                sheet.Cells[row, 1].IndentLevel = Math.Min(lineItem.TreeDepth, 15);

                // A subtotal underlines the label of the row above it, and each of its own fact
                // cells later gets a thin top border.
                if (lineItem.Subtotal) sheet.Cells[row - 1, 1].Font.Underline = XlUnderlineStyle.xlUnderlineStyleSingle;

                // Zip pairs facts with columns by position and stops at the shorter sequence, so
                // surplus facts or columns are skipped; the column is needed for its preliminary
                // flag.
                foreach (var (fact, column) in lineItem.Facts.Zip(statement.Columns, (fact, column) => Tuple.Create(fact, column)))
                {
                    // The number format comes from the fact's format type and unit and is applied
                    // in both modes.
                    var numberFormat = Formatting.FormatValueExcel(fact.FormatType, fact.UnitOfMeasure);

                    Range cell = sheet.Cells[row, contextIDCol];
                    var localName = fact.LocalName;
                    // A fact without a local name falls back to value output, even in formula
                    // mode.
                    if (writeFormulas && !String.IsNullOrEmpty(localName))
                    {
                        // get_Address returns an absolute address such as $C$9; splitting on '$'
                        // gives an empty string, C and 9, so index 1 is the column letter.
                        var columnLetter = cell.get_Address().Split('$')[1];
                        var dimensionMembers = fact.DimensionMembers;
                        // Dimension members are joined with commas into one quoted argument; when
                        // there are none the argument is an empty string.
                        var dimensionArgument = Microsoft.VisualBasic.Information.IsNothing(dimensionMembers) ? ", \"\"" : $", \"{string.Join(",", dimensionMembers)}\"";
                        string truncateText = (fact.FormatType == FormatType.Number) && truncateValues > 1 ? $"/ {truncateValues}" : "";
                        // Local name L, ticker ABC, column C and truncateValues 1000 give
                        // =<function>("L", "ABC", C4, C5, "", "<type>")/ 1000. The
                        // as-originally-reported flag switches to the AsOriginallyReported variant
                        // of the function.
                        var formula =
                            $"=miveviaXBRLTagFiscalPeriod{(asOriginallyReported ? "AsOriginallyReported" : "")}(\"{localName}\", \"{ticker}\", {columnLetter}{fiscalYearRow}, " +
                            $"{columnLetter}{fiscalPeriodRow}{dimensionArgument}, \"{statementType}\"){truncateText}";
                        // A negated label rebuilds the same formula with a leading minus sign.
                        if (fact.NegatedLabel)
                            formula =
                                $"=-miveviaXBRLTagFiscalPeriod{(asOriginallyReported ? "AsOriginallyReported" : "")}(\"{localName}\", \"{ticker}\", {columnLetter}{fiscalYearRow}, " +
                                $"{columnLetter}{fiscalPeriodRow}{dimensionArgument}, \"{statementType}\"){truncateText}";

                        cell.Formula = formula;
                    }
                    else
                    {
                        // Numbers are divided by truncateValues (2500000 with 1000 gives 2500),
                        // other effective values are written as they are, then the raw fact value
                        // is tried, and a single space is written when neither exists.
                        var formattedValue = "";
                        if (fact.EffectiveValue.HasValue)
                        {
                            if (fact.FormatType == FormatType.Number)
                            {
                                formattedValue = (fact.EffectiveValue / truncateValues).ToString();
                            }
                            else
                            {
                                formattedValue = fact.EffectiveValue.ToString();
                            }
                        }
                        else if (fact.FactValue != null)
                        {
                            formattedValue = fact.FactValue.ToString();
                        }
                        else formattedValue = " ";

                        sheet.Cells[row, contextIDCol] = formattedValue;
                    }

                    cell.NumberFormat = numberFormat;
                    // Stores the fact identifier in the cell's ID property, where it stays
                    // attached to that cell.
                    cell.ID = fact.FactID.ToString();
                    // Subtotal fact cells get a thin continuous top border.
                    if (lineItem.Subtotal)
                    {
                        var topBorder = cell.Borders[XlBordersIndex.xlEdgeTop];
                        topBorder.LineStyle = XlLineStyle.xlContinuous;
                        topBorder.ColorIndex = 48;
                        topBorder.TintAndShade = 0;
                        topBorder.Weight = XlBorderWeight.xlThin;
                    }
                    
                    // Revisions share the legend colour set in row 3.
                    if (fact.IsRevision)
                    {
                        cell.Interior.Color = Color.Goldenrod;
                    }

                    // Facts in preliminary columns are italicised, matching the italic marker in
                    // the link row.
                    if (column.preliminary) cell.Font.Italic = true;

                    contextIDCol += 1;
                }

                if (lineItem.Abstract)
                {
                    sheet.Cells[row, 3].Value2 = " ";
                }

                row += 1;
            }

        }
    }
}
