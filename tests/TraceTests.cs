/*
 * Covers the controls that trace a cell to its source, open its filing link, add next-period
 * columns, and insert formulas or table extracts. Filled sets up a cell and selects it, and Click
 * runs a ribbon control on the UI thread. Results are read from the add-in's log, the server's log
 * file or the sheet dump. The later next-period tests hand-build PRMerge answers with Row and pass
 * them straight to InsertNextPeriodColumns, so the column layout is checked without a server
 * reply.
 */
using ExcelDna.Logging;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Form = System.Windows.Forms.Form;

namespace SyneDex.Tests
{
    [Collection("host")]
    public class TraceTests
    {
        private readonly HostFixture fixture;

        public TraceTests(HostFixture fixture)
        {
            this.fixture = fixture;
            fixture.LogIn();
            fixture.NewSheet();
        }

        private const string Revenue2024 = "=MiveviaData(\"revenue\", \"GOOG\", 2024, \"Y\")";

        // A cell the add-in filled: a formula, or a value with its fact's ID (as the As Reported statement writes them); then selected.
        private void Filled(string address, string input, string id = null)
        {
            fixture.Enter(address, input);
            fixture.Run(() =>
            {
                // A value cell without a formula carries its fact ID on the range; trace and
                // filing links then use it, as in factid=1243 in the rows below.
                if (id != null) ((Worksheet)fixture.Host.Application.ActiveSheet).Range[address].ID = id;
                fixture.Host.Select(address);
            });
        }

        private string Click(string id) => fixture.Run(() => fixture.Ribbon.Click(id));

        private string Select(string address) => fixture.Run(() => { fixture.Host.Select(address); return address; });

        // What the stand-in server logged (scripts/server writes server.log at the repository root).
        private static string ServerLog()
        {
            // Walks up from the output directory to the first folder holding server.log and
            // returns an empty string if none has one. FileShare.ReadWrite lets it read while the
            // server still has the file open for writing.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "server.log")))
                    using (var reader = new StreamReader(new FileStream(Path.Combine(dir.FullName, "server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return reader.ReadToEnd();
            return "";
        }

        [Theory]
        [InlineData(Revenue2024, null, "metric=revenue&cid=GOOG&year=2024&period=Y&useFiscalPeriod=False&nonXBRLFactIDs=&asOriginallyReported=False&showLinks=true")]
        [InlineData("11955000000", "1243", "factid=1243")]
        public void TraceLogsTheCellsTraceAddressAndOpensThePane(string input, string id, string query)
        {
            Filled("B2", input, id);
            Assert.Equal("TraceDatapoint done", Click("TraceDatapoint"));
            // A formula cell gives a query built from its parsed arguments, while a value cell
            // with an ID gives only factid.
            Assert.Equal("Opening trace pane with https://localhost:5443/benchmark/traceValueExcelV2?" + query, LogDisplay.Lines.Last());
            Assert.True(fixture.Run(() => System.Windows.Forms.Application.OpenForms.Cast<Form>()
                .Any(f => f.Visible && f.Text == "Trace Metric" && f.Controls[0] is TraceWindow)));
        }

        [Theory]
        [InlineData(Revenue2024, null, "SECLinkExcel2?metric=revenue&cid=GOOG&year=2024&period=Y&useFiscalPeriod=False")]
        [InlineData("11955000000", "1243", "SECLinkExcelFactID?factid=1243&numeric=True")]
        public void SecFilingAsksTheServerForTheCellsFilingLink(string input, string id, string request)
        {
            Filled("B2", input, id);
            // Only log text written after this point counts.
            var before = ServerLog().Length;
            // Process.Start(link) hands it to the machine's browser; Mono finds none here and throws.
            fixture.Run(() => { try { fixture.Ribbon.Click("SECfiling"); } catch (Win32Exception) { } });
            // The server's log line may appear after the click returns, so the test polls up to 30
            // times at 100 ms, about three seconds.
            for (int i = 0; i < 30 && !ServerLog().Substring(before).Contains("GET /benchmark/" + request + " user=analyst -> 200"); i++)
                Thread.Sleep(100);
            Assert.Contains("GET /benchmark/" + request + " user=analyst -> 200", ServerLog().Substring(before));
        }

        [Fact]
        public void AFilingAnswerThatIsNotAWebAddressIsLogged()
        {
            Filled("B2", "=MiveviaData(\"revenue\", \"GOOG\", 2030, \"Y\")");
            Assert.Equal("SECfiling done", Click("SECfiling"));
            // No filing exists for 2030, so the server answers with text rather than a URL; that
            // text is logged and nothing is opened.
            Assert.Equal("Filing link is not a web address: Filing not found for revenue GOOG 2030 Y", LogDisplay.Lines.Last());
        }

        [Fact]
        public void ContextMenuControlsShowOnlyWhereTheirCallbacksSay()
        {
            Filled("B2", "text");
            // A plain text cell hides the trace control. A range mixing text and a formula cell
            // disables the bulk trace and next-period controls.
            Assert.Equal("TraceDatapoint is hidden", Click("TraceDatapoint"));
            Filled("B3", "=MiveviaNonXBRLFactID(5011, \"Revenu_USD\")");
            Select("B2:B3");
            Assert.Equal("BulkTraceDatapoint is disabled", Click("BulkTraceDatapoint"));
            Assert.Equal("GetNextPRPeriodColumn is disabled", Click("GetNextPRPeriodColumn"));
        }

        [Fact]
        public void NextPeriodInsertsTheNextColumnsToTheRightWithLabelsAndHeadings()
        {
            Filled("C4", "=MiveviaNonXBRLFactID(5011, \"Revenu_USD\")");
            Click("TraceDatapoint");    // the single trace pane opened before must not stand in the way
            // Labels go in column B and the column heading in C3, with formulas in C4:C6 beside
            // them.
            fixture.Enter("B4", "Revenues", "B5", "Change", "B6", "Operating margin", "C3", "3 mo.",
                "C5", "=MiveviaNonXBRLFactID(5021, \"RevenuChang_PCT\")", "C6", "=MiveviaNonXBRLFactID(5041, \"OperatMargi_PCT\")");
            Select("C4:C6");
            Assert.Equal("GetNextPRPeriodColumn done", Click("GetNextPRPeriodColumn"));
            var sheet = fixture.Enter();
            // Two new columns, D for Q4 and E for FY, get period headings in row 2 and column
            // labels in row 3. A row the answer adds is inserted at row 6, which pushes the margin
            // row from 6 down to 7.
            foreach (var cell in new[] { "D2: \"Q4 2024\"", "E2: \"FY 2024\"", "D3: \"3 mo.\"", "E3: \"12 mo.\"",
                "D4: =MiveviaNonXBRLFactID(5013, \"Revenu_USD\") -> 96469000000", "E5: =MiveviaNonXBRLFactID(5024, \"RevenuChang_PCT\") -> 0.14",
                "B6: \"Google Cloud revenues\"", "E6: =MiveviaNonXBRLFactID(5034, \"GooglClouRevenu_USD\") -> 43229000000",
                "C7: =MiveviaNonXBRLFactID(5041", "D7: =MiveviaNonXBRLFactID(5043, \"OperatMargi_PCT\") -> 0.32" })
                Assert.Contains(cell, sheet);
        }

        /// <summary>
        /// Builds one merge row of table 7001; with no previous fact IDs it is marked as an
        /// inserted row. Its new facts are q4 for Q4 "3 mo." and q4 + 1 for FY "12 mo."; for
        /// example, 5013 gives 5013 and 5014.
        /// </summary>
        private static PRMergeRow Row(string label, int[] previous, string tag, int q4) => new PRMergeRow
        {
            table_id = 7001, row_label = label, inserted_row = previous.Length == 0, pp_fact_ids = previous, newFilingFacts = new[]
            {
                new PRMergeFact { fact_id = q4, extract_tag = tag, fiscal_period = "Q4", fiscal_year = 2024, column_label_short = "3 mo." },
                new PRMergeFact { fact_id = q4 + 1, extract_tag = tag, fiscal_period = "FY", fiscal_year = 2024, column_label_short = "12 mo." },
            }
        };

        /// <summary>
        /// Makes one NonXBRLFactID QueueItem per ID, on cells B4, B5 and so on in order: the first
        /// ID goes to B4, the second to B5.
        /// </summary>
        private static void InsertNextPeriodColumns(Worksheet ws, PRMerge merge, params int[] factIDs) =>
            PressReleaseFunctions.InsertNextPeriodColumns(factIDs.Select((id, i) =>
                new QueueItem(CBfunctionType.NonXBRLFactID, null, null, 0, null, id) { cell = ws.Range["B" + (4 + i)] }).ToList(), merge);

        [Fact]
        public void NextPeriodColumnsGoToTheLeftWhenTheAnswerSaysSo()
        {
            fixture.Enter("A4", "Revenues", "A5", "Net income", "B2", "Q3 2024", "B3", "3 mo.",
                "B4", "=MiveviaNonXBRLFactID(5011, \"Revenu_USD\")", "B5", "=MiveviaNonXBRLFactID(5051, \"NetIncom_USD\")");
            // With insert_left, Q4 and FY go into new columns B and C, and the old Q3 column moves
            // from B to D. The row with no previous facts is inserted at row 5, which pushes net
            // income to row 6.
            var merge = new PRMerge
            {
                options = new PRMergeOptions { insert_left = true },
                rows = new List<PRMergeRow> { Row("Revenues", new[] { 5011 }, "Revenu_USD", 5013), Row("Google Cloud revenues", new int[0], "GooglClouRevenu_USD", 5033), Row("Net income", new[] { 5051 }, "NetIncom_USD", 5053) },
            };
            fixture.Run(() => InsertNextPeriodColumns((Worksheet)fixture.Host.Application.ActiveSheet, merge, 5011, 5051));
            var sheet = fixture.Enter();
            foreach (var cell in new[] { "B2: \"Q4 2024\"", "C2: \"FY 2024\"", "D2: \"Q3 2024\"", "B3: \"3 mo.\"", "C3: \"12 mo.\"",
                "B4: =MiveviaNonXBRLFactID(5013, \"Revenu_USD\") -> 96469000000", "C4: =MiveviaNonXBRLFactID(5014", "D4: =MiveviaNonXBRLFactID(5011",
                "A5: \"Google Cloud revenues\"", "B5: =MiveviaNonXBRLFactID(5033", "A6: \"Net income\"", "C6: =MiveviaNonXBRLFactID(5054, \"NetIncom_USD\") -> 100118000000" })
                Assert.Contains(cell, sheet);
        }

        [Theory]
        [InlineData(true, "B")]
        [InlineData(false, "C")]
        public void NextPeriodPassesARowThatNoSelectedCellHolds(bool insertLeft, string column)
        {
            fixture.Enter("A4", "Revenues", "B4", "=MiveviaNonXBRLFactID(5011, \"Revenu_USD\")");
            // The selection holds only 5011, so the net income row is passed over; only the row
            // without previous facts is inserted, at row 5. The new Q4 column lands in B when
            // inserting left and in C otherwise.
            var merge = new PRMerge
            {
                options = new PRMergeOptions { insert_left = insertLeft },
                rows = new List<PRMergeRow> { Row("Revenues", new[] { 5011 }, "Revenu_USD", 5013), Row("Net income", new[] { 5051 }, "NetIncom_USD", 5053), Row("Google Cloud revenues", new int[0], "GooglClouRevenu_USD", 5033) },
            };
            fixture.Run(() => InsertNextPeriodColumns((Worksheet)fixture.Host.Application.ActiveSheet, merge, 5011));
            var sheet = fixture.Enter();
            foreach (var cell in new[] { column + "4: =MiveviaNonXBRLFactID(5013", "A5: \"Google Cloud revenues\"", column + "5: =MiveviaNonXBRLFactID(5033" })
                Assert.Contains(cell, sheet);
        }

        [Theory]
        [InlineData(1243, false, false, "C3: =MiveviaXBRLTagFiscalPeriod(\"Revenues\", \"GOOG\", 2024, \"4Q\", \"GoogleCloudMember\") -> 11955000000")]
        [InlineData(5011, true, false, "C3: =MiveviaNonXBRLFactID(5011, \"Revenu_USD\") -> 88268000000")]
        [InlineData(5011, true, true, "C2: \"Q3 2024\" | bold | align=center\nB3: \"Revenues\"\nB4: \"Change in revenues year over year (%)\" | indent=1\nC7: =MiveviaNonXBRLFactID(5061, \"DilutEPS_USD\") -> 2.12")]
        public void InsertFormulaForFactWritesTheFactsFormulaAtTheActiveCell(int factID, bool nonXBRL, bool fullColumn, string expected)
        {
            fixture.Run(() =>
            {
                fixture.Host.Select("C3");
                // The delegate answers the overwrite prompt, here always yes. A non-XBRL fact gets
                // a fact-ID formula, any other fact an XBRL tag formula, and fullColumn also
                // writes the heading, the labels and the rest of the column down to C7.
                new FormulaInserter(() => true).InsertFormulaForFact(factID, nonXBRL, fullColumn);
            });
            var sheet = fixture.Enter();
            foreach (var cell in expected.Split('\n'))
                Assert.Contains(cell, sheet);
        }

        [Fact]
        public void ANonEmptyCellIsOverwrittenOnlyWhenThePromptSaysYes()
        {
            fixture.Enter("C3", "keep");
            // Answering no to the prompt leaves "keep" in place, and the text-block formula is not
            // written.
            var inserter = new FormulaInserter(() => false);
            fixture.Run(() => { fixture.Host.Select("C3"); inserter.InsertFormulaForTextBlock("IncomeTaxDisclosureTextBlock", "GOOG", 2024, "Y"); });
            Assert.Contains("C3: \"keep\"", fixture.Enter());
            inserter = new FormulaInserter(() => true);
            // With a scale of 1,000,000 the formula is divided by it: 350018000000 / 1000000 shows
            // 350018.
            inserter.SetNumberScale(1000000);
            fixture.Run(() => { fixture.Host.Select("C3"); inserter.InsertStandardizedMetricFormula("revenue", "GOOG", false, "Y", 2024); });
            Assert.Contains("C3: " + Revenue2024 + "/1000000 -> 350018", fixture.Enter());
        }

        [Fact]
        public void WriteNumberOrStringKeepsEveryDigitOfAScaledNumber()
        {
            var inserter = new FormulaInserter(() => true);
            // 350018123456 divided by a scale of 1000 gives 350018123.456, with no digit lost.
            inserter.SetNumberScale(1000);
            fixture.Run(() => { fixture.Host.Select("C3"); inserter.WriteNumberOrString("350018123456"); });
            Assert.Contains("C3: 350018123.456", fixture.Enter());
        }

        [Theory]
        [InlineData(true, false, "B2: \"Item\" | bold\nC3: 1234 | format=#,##0")]
        [InlineData(false, false, "B2: \"Consolidated Statements of Income (GOOG)\" | bold\nC2: \"FY 2023\" | bold | align=center\nB5: \"Google Cloud revenues\" | indent=2\nD5: 43229000000")]
        [InlineData(false, true, "L2: \"FY 2024\" | bold | align=center\nB5: \"Google Cloud revenues\" | indent=2\nL5: 43229000000")]
        public void GetTableExtractWritesTheXlsxAnswerAtTheActiveCell(bool simple, bool allHistory, string expected)
        {
            fixture.Run(() =>
            {
                fixture.Host.Select("B2");
                // With simple set, the HTML table is written as given: the header cell in bold,
                // and "1,234" as the number 1234 formatted #,##0. Otherwise the extract for the
                // two IDs is written, and with allHistory its columns reach out to L.
                new FormulaInserter(() => true).GetTableExtract("<table><tr><th>Item</th></tr><tr><td>Revenue</td><td>1,234</td></tr></table>", simple, 9108, 2101, allHistory);
            });
            var sheet = "";
            // Polls up to fifty times, about five seconds, for the last expected line, then checks
            // every line.
            for (int i = 0; i < 50 && !(sheet = fixture.Enter()).Contains(expected.Split('\n').Last()); i++)
                Thread.Sleep(100);   // all history is asked for asynchronously
            foreach (var cell in expected.Split('\n'))
                Assert.Contains(cell, sheet);
        }
    }
}
