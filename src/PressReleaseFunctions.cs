/*
 * Extends a block of fact formulas on the active sheet by new periods. InsertNextPeriodColumns
 * binds each merge row to a sheet cell and inserts blank rows for rows marked as new. It then
 * inserts whole columns on one side and fills them with fact formulas, column widths, row labels
 * and header labels. ColLabelFor and ShortColLabelFor pick header text from the first matching
 * fact of the same table, and textvalonly decides whether the row above is a header. The fastIndex
 * helpers split an integer into year and period digits, and the converter renders the period
 * digit.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using System.Media;
using ExcelDna.Logging;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace SyneDex
{
    public class PressReleaseFunctions
    {

        /// <summary>
        /// originaldatum must hold at least one item, because originaldatum[0].cell is read before
        /// the try and anchors every row and column insertion. Rows are handled in list order
        /// throughout. Any failure after that point is logged, and the rows and columns already
        /// inserted stay on the sheet.
        /// </summary>
        public static void InsertNextPeriodColumns(List<QueueItem> originaldatum, PRMerge mergeObj)
        {
            var rows = mergeObj.rows;
            // Returning here also keeps rows.Max below from running on an empty sequence.
            if (rows.Count == 0)
                return;

            foreach (var row in rows)
            {
                // Binds the row to the cell of the first queue item whose fact ID is in the row's
                // PPFactIds. An unmatched row keeps its previous cell, which may be null.
                var matchingrow = originaldatum.Find(cc => cc.FactID.HasValue && row.PPFactIds().Contains(cc.FactID.Value));
                if (matchingrow != null)
                    row.cell = matchingrow.cell;
            }
            using (var _ = new ScreenUpdatingOff())
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                var sheet = (Excel.Worksheet)app.ActiveSheet;

                Excel.Range lastcell = originaldatum[0].cell;
                try
                {

                    {
                        // Holds the last placed row, either an existing row or a freshly inserted
                        // one. While it is null, inserted rows go above lastcell.
                        Excel.Range lastmajorinsertedcell = null;
                        foreach (var row in rows)
                        {
                            if (row.inserted_row)
                            {
                                if (lastmajorinsertedcell == null) // hit bottom - do top now
                                {
                                    ((Excel.Range)sheet.Rows[lastcell.Row]).Insert();
                                    // Excel moves Range references with their cells, so the insert
                                    // pushes lastcell down and Offset[-1] is the new blank row.
                                    // Leading inserted rows A then B keep their order: A lands at
                                    // row r, and B is inserted at r+1, above the moved lastcell.
                                    row.cell = lastcell.Offset[-1];
                                }
                                else
                                {
                                    ((Excel.Range)sheet.Rows[lastmajorinsertedcell.Row + 1]).Insert();
                                    // The new row becomes the anchor, so a run of inserted rows
                                    // stacks downward below the last existing row, in list order.
                                    row.cell = lastmajorinsertedcell.Offset[1];
                                    lastmajorinsertedcell = row.cell;
                                } 
                            }
                            else if (row.cell != null)
                            {
                                // An existing row resets the anchor. Rows with no cell leave it
                                // unchanged.
                                lastmajorinsertedcell = row.cell;
                            }
                        }
                    }

                    // now there is space to work - INSERT INTO all rows based on which direction requested
                    var maxFacts = rows.Max(cc=>cc.newFilingFacts.Length);
                    // Every row gets maxFacts whole-sheet columns, positioned only by lastcell's
                    // column. With insert_left they appear directly left of that column, otherwise
                    // directly right of it.
                    if (mergeObj.options.insert_left)
                    {
                        for (int i = 1; i <= maxFacts; i++)
                        {
                            ((Excel.Range)sheet.Columns[lastcell.Column]).Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
                        }
                    }
                    else
                    {
                        for (int i = 1; i <= maxFacts; i++)
                        {
                            ((Excel.Range)sheet.Columns[lastcell.Column + 1]).Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
                        }
                    }

                    // now set the formulas
                    foreach (var row in rows)
                    {
                        // set all the formulas
                        if (mergeObj.options.insert_left)
                        {
                            var startingfact = 0;
                            // Offsets run from -maxFacts toward -1 while startingfact counts up
                            // from 0, so facts read left to right in array order. With maxFacts 3
                            // and a row of two facts, fact 0 goes to -3, fact 1 to -2, and -1
                            // stays empty.
                            for (int i = maxFacts; i >= 1; i--)
                            {
                                if (row.newFilingFacts.Length > startingfact)
                                {
                                    var fact = row.newFilingFacts[startingfact];
                                    // A null fact slot gets no formula, but its column width is
                                    // still copied from the row's cell.
                                    if (fact != null)
                                    {
                                        if (row.cell != null)
                                            row.cell.Offset[0, -i].Formula = "=MiveviaNonXBRLFactID(" + fact.fact_id + ", \"" + fact.extract_tag + "\")";
                                    }
                                    if (row.cell != null)
                                        row.cell.Offset[0, -i].ColumnWidth = row.cell.ColumnWidth;
                                }
                                startingfact++;
                            }

                            // update label only if blank
                            if (row.inserted_row)
                            {
                                // The label goes just left of the new block, at -(maxFacts+1).
                                // With maxFacts 3, a cell in column 5 labels column 1, and a cell
                                // in column 4 gets no label. Strings.Len of an empty cell's null
                                // value is 0.
                                if (row.cell.Column > maxFacts + 1 && Strings.Len(row.cell.Offset[0, -(maxFacts + 1)].Value) == 0)
                                {
                                    row.cell.Offset[0, -(maxFacts + 1)].Value = row.Label();
                                }
                            }
                        }
                        else
                        {
                            // Here fact i-1 lands at offset +i. With maxFacts 3, the new columns
                            // hold facts 0, 1 and 2 from left to right.
                            for (int i = 1; i <= maxFacts; i++)
                            {
                                if (row.newFilingFacts.Length >= i)
                                {
                                    var fact = row.newFilingFacts[i - 1];
                                    if (fact != null)
                                    {
                                        if (row.cell != null)
                                            row.cell.Offset[0, i].Formula = "=MiveviaNonXBRLFactID(" + fact.fact_id + ", \"" + fact.extract_tag + "\")";
                                    }
                                    if (row.cell != null)
                                        row.cell.Offset[0, i].ColumnWidth = row.cell.ColumnWidth;
                                }
                            }
                            // update label only if blank left
                            if (row.inserted_row)
                            {
                                // With right-side columns, the label slot is the cell directly
                                // left of the row's own cell, which exists only from column 2 on.
                                if (row.cell.Column>1 && Strings.Len(row.cell.Offset[0, -1].Value) == 0)
                                {
                                    row.cell.Offset[0, -1].Value = row.Label();
                                }
                            }
                        }
                    }

                    // apply any labels in the row above
                    foreach (var row in rows)
                    {
                        // Header cells are filled only when the cell above is a text constant.
                        // Cells that already hold a value are skipped, so when rows share a header
                        // row, the first row in list order writes it.
                        if (row.cell != null && row.cell.Row > 1 )
                        {
                            var above_cell = row.cell.Offset[-1];
                            if (textvalonly(above_cell))
                            {
                                if (mergeObj.options.insert_left)
                                { 
                                    var startingfact = 0;
                                    for (int i = maxFacts; i >= 1; i--)
                                    {
                                        var thiscell = above_cell.Offset[0, -i];
                                        if (Strings.Len(thiscell.Value) == 0) // nothing in the cell
                                        {
                                            // Writes the long label, e.g. fiscal_period Q2 with
                                            // fiscal_year 2020 gives "Q2 2020", even when that
                                            // label is empty. If the cell two rows up is blank and
                                            // a short label exists, the long label moves up there
                                            // and the short label takes its place.
                                            thiscell.Value = ColLabelFor(startingfact, row.table_id, rows);
                                            if (thiscell.Row > 1) // get from above
                                            {
                                                var cellabove2 = thiscell.Offset[-1];
                                                if (Strings.Len(cellabove2.Value) == 0)
                                                {
                                                    var labeltocopy = ShortColLabelFor(startingfact, row.table_id, rows);
                                                    if (Strings.Len(labeltocopy) > 0) // move value up, short label below
                                                    {
                                                        cellabove2.Value = thiscell.Value;
                                                        thiscell.Value = labeltocopy;
                                                    }
                                                }
                                            }
                                        }
                                        startingfact++;
                                    }
                                }
                                else
                                {
                                    // Same header logic for the right-side columns, where column i
                                    // shows fact index i-1.
                                    for (int i = 1; i <= maxFacts; i++)
                                    {
                                        var thiscell = above_cell.Offset[0, i];
                                        if (Strings.Len(thiscell.Value) == 0) // nothing in the cell
                                        {
                                            thiscell.Value = ColLabelFor(i - 1, row.table_id, rows);
                                            if (thiscell.Row > 1) // get from above
                                            {
                                                var cellabove2 = thiscell.Offset[-1];
                                                if (Strings.Len(cellabove2.Value) == 0)
                                                {
                                                    var labeltocopy = ShortColLabelFor(i - 1, row.table_id, rows);
                                                    if (Strings.Len(labeltocopy) > 0) // move value up, short label below
                                                    {
                                                        cellabove2.Value = thiscell.Value;
                                                        thiscell.Value = labeltocopy;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ee)
                {
                    // Any error ends the remaining steps and is only recorded in the log display;
                    // nothing is undone.
                    LogDisplay.RecordLine(ee.Message+" "+ee.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns true only for a non-empty string constant. Numbers, blanks and any formula, even
        /// one showing text, do not count.
        /// </summary>
        static bool textvalonly(Excel.Range abovecell)
        {
            var v = abovecell.Value as string;
            if (!string.IsNullOrEmpty(v) && !abovecell.HasFormula)
                return true;
            return false;
        }

        /// <summary>
        /// Scans all rows, not only the caller's. Returns the first fact at factindex that belongs
        /// to the same table and has a fiscal year, or an empty string when none qualifies.
        /// </summary>
        static string ColLabelFor(int factindex, int table_id, List<PRMergeRow> rows)
        {
            foreach (var row in rows)
            {
                if (row.newFilingFacts.Length > factindex)
                {
                    var fact = row.newFilingFacts[factindex];
                    if (fact != null)
                    {
                        if (row.table_id == table_id)
                        {
                            if (fact.fiscal_year.HasValue)
                            {
                                return fact.fiscal_period + " " + fact.fiscal_year;
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Chooses the fact by the same rules as ColLabelFor but returns its short label, which may
        /// be null; Strings.Len treats null as 0.
        /// </summary>
        static string ShortColLabelFor(int factindex, int table_id, List<PRMergeRow> rows)
        {
            foreach (var row in rows)
            {
                if (row.newFilingFacts.Length > factindex)
                {
                    var fact = row.newFilingFacts[factindex];
                    if (fact != null)
                    {
                        if (row.table_id == table_id)
                        {
                            if (fact.fiscal_year.HasValue)
                            {
                                return fact.column_label_short;
                            }
                        }
                    }
                }
            }
            return "";
        }

        // e.g. 20196
        public static double fastIndexGetYear(int index)
        {
            if (index == 0)
                return 0;
            // Drops the last digit, keeps the last two remaining digits and adds 2000. For 20196:
            // 2019, century part 2000, yr 19, result 2019. Any century is discarded, so 21196 also
            // yields 2019.
            var incomingyear = Conversion.Fix(index / 10d);
            var centurypart = Conversion.Fix(incomingyear / 100) * 100;
            var yr = incomingyear - centurypart;
            return 2000 + yr;
        }

        public static double fastIndexGetPeriod(int index)
        {
            if (index == 0)
                return 0;
            // Keeps only the last digit: 20196 minus 20190 gives 6.
            var incomingyear = Conversion.Fix(index / 10d) * 10;
            return index - incomingyear;
        }

        /// <summary>
        /// 0 gives Y and 1 to 6 give the codes listed; 9 and every other value give ?.
        /// </summary>
        public static string ConvertFromINTEGERtoHumanFiscalPeriod(int period)
        {
            switch (period)
            {
                case 1:
                    return "Q1";
                case 2:
                    return "Q2";
                case 3:
                    return "Q3";
                case 4:
                    return "Q4";
                case 5:
                    return "1H";
                case 6:
                    return "3QCUM";
                case 0:
                    return "Y";
                case 9:
                    return "?"; // saved for newer return values starting at 9
                default:
                    return "?";
            }
        }
    }
}
