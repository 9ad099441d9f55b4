/*
 * Each test builds an AsReportedArguments dialog on the host's thread through fixture.Run, sets
 * its controls, and invokes its private submit_Click handler by reflection. It then waits for the
 * host to go idle and checks the text dump of a named sheet. The HostFixture is shared through the
 * "host" collection, so the active workbook keeps every sheet earlier tests wrote. That is why a
 * test that must write nothing compares sheet names before and after. Sheet names are ticker,
 * statement type, period kind and range, cut to Excel's 31 characters.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using System.Reflection;
using Xunit;
using Form = System.Windows.Forms.Form;

namespace SyneDex.Tests
{
    // The As Reported Statement dialog driven as the user drives it: its controls set, then its Submit handler,
    // which writes each statement through ExcelAsyncUtil.QueueAsMacro (so the UI thread waits with Host.WaitIdle).
    [Collection("host")]
    public class AsReportedTests
    {
        /// <summary>
        /// Number-format part of a cell's dump line for whole-number currency cells, concatenated
        /// into several expectations; the two-decimal variant for per-share rows is written out
        /// inline.
        /// </summary>
        private const string Usd = "format=[$$-409]#,##0_);[Red]([$$-409]#,##0)";
        private readonly HostFixture fixture;

        /// <summary>
        /// xUnit creates a new instance for every test, so LogIn runs before each one.
        /// </summary>
        public AsReportedTests(HostFixture fixture)
        {
            this.fixture = fixture;
            fixture.LogIn();
        }

        // A new dialog (defaults: annual, default periods, descending, formulas off, no truncation) with this ticker and these statements.
        private AsReportedArguments Dialog(string ticker, params string[] statements) => fixture.Run(() =>
        {
            var form = new AsReportedArguments();
            form.TickerBox.Text = ticker;
            // Clearing the dialog's default selection first means only the statements passed in
            // are written.
            form.StatementTypeSelect.ClearSelected();
            foreach (var s in statements)
                form.StatementTypeSelect.SetSelected(form.StatementTypeSelect.Items.IndexOf(s), true);
            return form;
        });

        /// <summary>
        /// Passes the form as sender with EventArgs.Empty, as a click would. If the handler is
        /// renamed, GetMethod gives null and the call fails with a NullReferenceException.
        /// </summary>
        private static void Call(Form form, Type type, string handler) =>
            type.GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });

        // Clicks Submit and waits until the statements are written and their formulas calculated.
        private void Submit(AsReportedArguments form) => fixture.Run(() =>
        {
            Call(form, typeof(AsReportedArguments), "submit_Click");
            // The handler only queues its writes as macros, so without this wait the dump could be
            // read before any cell is written; asserting the result makes a wait that gives false
            // fail the test.
            Assert.True(fixture.Host.WaitIdle());
        });

        /// <summary>
        /// Worksheets is a non-generic COM collection, hence the Cast before Select.
        /// </summary>
        private string[] SheetNames() =>
            fixture.Run(() => fixture.Host.Application.ActiveWorkbook.Worksheets.Cast<Worksheet>().Select(s => s.Name).ToArray());

        /// <summary>
        /// Assert.Contains on strings matches substrings, so each expectation may be part of a dump
        /// line. A trailing " | " pins a value exactly, so "C9: 18315000000 | " cannot match a
        /// longer number.
        /// </summary>
        private void AssertSheet(string name, params string[] lines)
        {
            var sheet = fixture.Run(() => fixture.Host.Show(name));
            foreach (var line in lines)
                Assert.Contains(line, sheet);
        }

        [Fact]
        public void SubmitWritesTheStatementWithLabelsValuesAndFormatsOnItsOwnSheet()
        {
            Submit(Dialog("GOOG", "Income Statement"));
            // GOOG-IncomeStatement-annual-default, cut to Excel's 31 characters
            AssertSheet("GOOG-IncomeStatement-annual-def",
                "A2: \"Alphabet Inc. (GOOG)\"", "A3: \"Consolidated Statements of Income\"", "B3: \"Highlighted Items Are Revisions\" | fill=#DAA520",
                "C4: \"FY 2024\" | bold", "D4: \"FY 2023\" | bold", "C6: \"2024-12-31\" | bold",
                "C7: \"10-K\" | align=center | link=https://www.sec.gov/Archives/edgar/data/1652044/000165204425000014/goog-20241231.htm",
                "A8: \"Income Statement [Abstract]\" | bold", "B9: \"Revenues\" | size=8",
                "C9: 350018000000 | " + Usd + " | id=1144", "D9: 307394000000 | " + Usd + " | fill=#DAA520 | id=1134",
                "A10: \"Google Cloud revenues\" | indent=2", "A11: \"Cost of revenues\" | underline | indent=1",
                "C12: 203712000000 | " + Usd + " | border-top=continuous,thin,colorindex48 | id=1444",
                "D15: 5.8 | format=[$$-409]#,##0.00_);[Red]([$$-409]#,##0.00) | id=1734");
            var window = fixture.Run(() => fixture.Host.Application.ActiveWindow);
            // A split at row 7 and column 2 with frozen panes keeps the seven header rows and the
            // label columns A–B in view while scrolling.
            Assert.Equal((7, 2, true), fixture.Run(() => (window.SplitRow, window.SplitColumn, window.FreezePanes)));
        }

        [Fact]
        public void WithFormulasOnTheCellsHoldFormulasThatCalculateToTheStatementsValues()
        {
            var form = Dialog("GOOG", "Cash Flows");
            // The checkbox is set on the host thread, like every control change in these tests.
            fixture.Run(() => form.InsertFormulasOn.Checked = true);
            Submit(form);
            // Each formula takes its year and period from rows 4 and 5 of its own column, e.g. B10
            // reads B4 (2024) and B5. The "-> value" part is what the host calculated.
            AssertSheet("GOOG-CashFlow-annual-default", "A4: \"Fiscal Year\"", "B4: 2024 | bold", "C5: \"Y\" | bold", "B8: \"10-K\"",
                "B10: =MiveviaXBRLTagFiscalPeriod(\"NetIncomeLoss\", \"GOOG\", B4, B5, \"\", \"CashFlow\") -> 100118000000 | " + Usd + " | id=1644",
                // a negated line: its formula negates the value the statement corrects the sign of
                "C14: =-MiveviaXBRLTagFiscalPeriod(\"PaymentsToAcquirePropertyPlantAndEquipment\", \"GOOG\", C4, C5, \"\", \"CashFlow\") -> 32251000000 | ");
        }

        [Fact]
        public void TruncationToThousandsDividesNumbersOnly()
        {
            var form = Dialog("AAPL", "Income Statement");
            // Truncation divides currency amounts by 1000, so revenue of 391035000000 becomes the
            // 391035000 in C9. The per-share value in C14 stays 6.08.
            fixture.Run(() => form.TruncateThousands.Checked = true);
            Submit(form);
            AssertSheet("AAPL-IncomeStatement-annual-def", "- Numbers in 1000's\"",
                "C7: \"Preliminary 8-K\" | italic | align=center",
                "C9: 391035000 | " + Usd + " | italic | id=5144", "D9: 383285000 | " + Usd + " | id=5134",
                "C14: 6.08 | format=[$$-409]#,##0.00_);[Red]([$$-409]#,##0.00) | italic | id=5644");
        }

        [Fact]
        public void AsOriginallyReportedShowsTheOriginalOfARevisedFact()
        {
            var form = Dialog("GOOG", "Income Statement");
            // With all periods on, the sheet name ends in "all" instead of "default".
            fixture.Run(() => form.PITOn.Checked = form.AllPeriods.Checked = form.InsertFormulasOn.Checked = true);
            Submit(form);
            // Here column C is the earlier year. It shows 305630000000 as originally reported,
            // where the default sheet's revised D9 shows 307394000000. The revision fill matches
            // the legend in B3.
            AssertSheet("GOOG-IncomeStatement-annual-all",
                "C10: =MiveviaXBRLTagFiscalPeriodAsOriginallyReported(\"Revenues\", \"GOOG\", C4, C5, \"\", \"IncomeStatement\") -> 305630000000 | " + Usd + " | fill=#DAA520",
                "B11: =MiveviaXBRLTagFiscalPeriodAsOriginallyReported(\"Revenues\", \"GOOG\", B4, B5, \"GoogleCloudMember\", \"IncomeStatement\") -> 43229000000 | ");
        }

        [Fact]
        public void APeerGroupWritesEachOfItsCompanies()
        {
            var form = Dialog("AAPL", "Balance Sheet");
            fixture.Run(() =>
            {
                // Form.OnActivated is protected, so it is raised by reflection, as activating the
                // dialog would, before a peer group is chosen.
                typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
                form.myPeerGroups.SelectedIndex = form.myPeerGroups.Items.IndexOf("Software & Internet");
            });
            Submit(form);
            AssertSheet("GOOG-BalanceSheet-annual-defaul", "A2: \"Alphabet Inc. (GOOG)\"", "A3: \"Consolidated Balance Sheets\"");
            AssertSheet("MSFT-BalanceSheet-annual-defaul", "A2: \"Microsoft Corporation (MSFT)\"", "C9: 18315000000 | ");
            // Choosing a peer group replaces the dialog's own ticker, so no sheet is written for
            // it.
            Assert.DoesNotContain("AAPL-BalanceSheet-annual-defaul", SheetNames());
        }

        [Fact]
        public void ExpandToSicGroupWritesTheCompaniesOfTheTickersSicCode()
        {
            var form = Dialog("MSFT", "Cash Flows");
            // Quarterly columns are headed like "Q4 2024", and the sheet name says "quarterly".
            fixture.Run(() => form.expandToSICGroup.Checked = form.quarterly.Checked = true);
            Submit(form);
            AssertSheet("GOOG-CashFlow-quarterly-default", "A2: \"Alphabet Inc. (GOOG)\"", "C4: \"Q4 2024\"", "C9: 26536000000 | ");
            AssertSheet("MSFT-CashFlow-quarterly-default", "A2: \"Microsoft Corporation (MSFT)\"");
        }

        [Fact]
        public void AnEmptyTickerWithNoPeerGroupDoesNothing()
        {
            var before = SheetNames();
            // A ticker of only a space, with no peer group, must leave the workbook's sheet list
            // unchanged.
            Submit(Dialog(" ", "Income Statement"));
            Assert.Equal(before, SheetNames());
        }

        [Fact]
        public void AFailedRequestShowsTheMessageBoxAndWritesNoSheet()
        {
            string message = null;
            var form = Dialog("ZZZZ", "Income Statement");
            fixture.Run(() =>
            {
                // Reads and closes the message box the submit shows (Mono's MessageBox form keeps its text in a field).
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // ToList takes a copy first, because closing a box changes OpenForms while it
                    // is being enumerated.
                    foreach (var box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // The text is taken from the first private string field that starts with
                        // "Error"; message stays null if no box appears.
                        message = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                            .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).FirstOrDefault(t => t?.StartsWith("Error") == true);
                        box.Close();
                    }
                };
                timer.Start();
                Call(form, typeof(AsReportedArguments), "submit_Click");
                // No WaitIdle here: after a failed request there is nothing queued to wait for,
                // and the assertion below checks that no sheet for the ticker exists.
                timer.Dispose();
            });
            Assert.StartsWith("Error getting IncomeStatement for ZZZZ::", message);
            Assert.DoesNotContain(SheetNames(), n => n.StartsWith("ZZZZ"));
        }
    }
}
