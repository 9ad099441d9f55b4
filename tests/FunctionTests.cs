/*
 * Drives the add-in's worksheet functions through the shared host and checks what each cell shows,
 * which batches get logged, and what the ribbon's refresh and freeze controls do. Every test
 * starts logged in on a fresh sheet with an emptied cache, so its results come from the server and
 * not from an earlier test. Results are read from the host's text dump of the sheet. That dump has
 * one line per cell: the address, the formula, an arrow and the value, then optional format,
 * italic and id parts. Tests that change the stored password log in again afterwards, because all
 * classes share one fixture.
 */
using ExcelDna.Logging;
using System.Linq;
using Xunit;

namespace SyneDex.Tests
{
    /// <summary>
    /// Joining the host collection gives this class the single shared HostFixture, and xUnit does
    /// not run it in parallel with the other classes in that collection.
    /// </summary>
    [Collection("host")]
    public class FunctionTests
    {
        private readonly HostFixture fixture;

        public FunctionTests(HostFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for every test, so this runs before each one: the
            // default user logs in and the test gets a new sheet with an empty MemoryCache.
            fixture.LogIn();
            fixture.NewSheet();
        }

        /// <summary>
        /// Each row pairs a formula with the tail of its dump line. A value the data does not hold,
        /// such as a price for a date it lacks or a year past its range, shows #N/A.
        /// </summary>
        [Theory]
        // standardized, calendar and fiscal: MSFT's fiscal year ends in June, so calendar Q1 2024 is its fiscal Q3
        [InlineData("=MiveviaData(\"revenue\",\"MSFT\",2024,\"Q1\")", "-> 61858000000 | format=[$$-409]#,##0_);[Red]([$$-409]#,##0) | id=3142")]
        [InlineData("=MiveviaDataFiscalPeriod(\"revenue\",\"MSFT\",2024,\"Q1\")", "-> 56517000000")]
        // restated against as originally reported
        [InlineData("=MiveviaDataFiscalPeriod(\"revenue\",\"GOOG\",2023,\"Y\")", "-> 307394000000")]
        [InlineData("=MiveviaDataFiscalPeriodAsOriginallyReported(\"revenue\",\"GOOG\",2023,\"Y\")", "-> 305630000000")]
        // XBRL tag with a dimension member, and with the sign of the cash-flow statement
        [InlineData("=MiveviaXBRLTagFiscalPeriod(\"Revenues\",\"GOOG\",2024,\"4Q\",\"GoogleCloudMember\")", "-> 11955000000")]
        [InlineData("=MiveviaXBRLTag(\"PaymentsToAcquirePropertyPlantAndEquipment\",\"GOOG\",2024,\"Y\",\"\",\"CashFlow\")", "-> -52535000000")]
        [InlineData("=MiveviaXBRLTextTagFiscalPeriod(\"IncomeTaxDisclosureTextBlock\",\"GOOG\",2024,\"Y\")", "-> \"Note 14. Income Taxes.")]
        [InlineData("=MiveviaXBRLTagDate(\"Revenues\",\"GOOG\",2024,\"Q2\",FALSE,TRUE,TRUE)", "-> 45473 | format=yyyy-mm-dd")]
        [InlineData("=MiveviaNonXBRLFactID(0,\"Revenu_USD\",2024,\"Q3\")", "-> 88268000000 | format=[$$-409]#,##0_);[Red]([$$-409]#,##0) | id=5011")]
        [InlineData("=MiveviaDisclosureText(\"IncomeTaxes\",\"GOOG\",2024,\"Y\")", "-> \"Note 14. Income Taxes.")]
        [InlineData("=MiveviaIEXPrice(\"GOOG\",\"2024-01-02\")", "-> 139.56 | format=[$$-409]#,##0.00_);[Red]([$$-409]#,##0.00)")]
        [InlineData("=MiveviaIEXPrice(\"GOOG\",\"2024-01-06\")", "-> #N/A")]
        // a preliminary value is italic; what the data does not hold is #N/A
        [InlineData("=MiveviaData(\"netIncome\",\"AAPL\",2024,\"Y\")", "-> 93736000000 | format=[$$-409]#,##0_);[Red]([$$-409]#,##0) | italic | id=5544")]
        [InlineData("=MiveviaData(\"revenue\",\"GOOG\",2030,\"Y\")", "-> #N/A")]
        public void EachFunctionShowsTheValueOfTheData(string formula, string expected)
        {
            // Matching "A1: formula " followed by the expected text lets that text end early. The
            // text-block rows rely on this: they match only the opening of a longer quoted string
            // that has no closing quote in the expectation.
            Assert.Contains("A1: " + formula + " " + expected, fixture.Enter("A1", formula));
        }

        [Fact]
        public void APriceRecalculatedWhileAnotherSheetIsActiveFormatsOnlyItsOwnCell()
        {
            fixture.Enter("B2", "=MiveviaIEXPrice(\"GOOG\",\"2024-01-02\")");
            // Adding a worksheet makes the new sheet active, so refreshAll recalculates B2 while a
            // different sheet is in front.
            var other = fixture.Run(() =>
            {
                var sheet = (Microsoft.Office.Interop.Excel.Worksheet)fixture.Host.Application.ActiveSheet;
                fixture.Host.Application.ActiveWorkbook.Worksheets.Add();
                fixture.Ribbon.Click("refreshAll");
                fixture.Host.WaitIdle();
                var shown = fixture.Host.Show();
                // Reactivating the first sheet makes the later Enter() dump show B2's sheet again.
                sheet.Activate();
                return shown;
            });
            // An empty dump of the new sheet shows the recalculation wrote nothing into the active
            // sheet.
            Assert.Equal("", other);
            // the recalculation wrote its own cell's format again (in the lower case it read it in)
            Assert.Contains("B2: =MiveviaIEXPrice(\"GOOG\",\"2024-01-02\") -> 139.56 | format=[$$-409]#,##0.00_);[red]([$$-409]#,##0.00)", fixture.Enter());
        }

        [Fact]
        public void CellsEnteredTogetherGoInOneBatch()
        {
            // LogDisplay.Lines keeps growing across all tests, so only lines added after this
            // count are searched.
            var before = LogDisplay.Lines.Count;
            // Both pairs are entered in one Run before WaitIdle, so the two requests queue
            // together and go out as a single batch of count 2.
            fixture.Enter("A1", "=MiveviaData(\"revenue\",\"AAPL\",2023,\"Q2\")", "A2", "=MiveviaData(\"netIncome\",\"AAPL\",2023,\"Q2\")");
            Assert.Contains("Sending Batch type: CalendarMetric. Count: 2", LogDisplay.Lines.Skip(before));
        }

        [Theory]
        [InlineData("RefreshCell")]
        [InlineData("refreshAll")]
        public void RefreshFetchesTheCellAgain(string control)
        {
            fixture.Enter("B2", "=MiveviaData(\"revenue\",\"AAPL\",2024,\"Q1\")");
            var before = LogDisplay.Lines.Count;
            var sheet = fixture.Run(() =>
            {
                // RefreshCell works on the selection, so B2 is selected before the click;
                // refreshAll ignores it.
                fixture.Host.Select("B2");
                fixture.Ribbon.Click(control);
                fixture.Host.WaitIdle();
                return fixture.Host.Show();
            });
            // A new batch in the log shows the value was fetched again rather than served from the
            // cache.
            Assert.Contains(LogDisplay.Lines.Skip(before), line => line.StartsWith("Sending Batch type: CalendarMetric"));
            Assert.Contains("B2: =MiveviaData(\"revenue\",\"AAPL\",2024,\"Q1\") -> 90753000000", sheet);
        }

        [Fact]
        public void FreezeFormulasLeavesTheValues()
        {
            fixture.Enter("C1", "Exported from Mivevia", "C2", "=MiveviaData(\"revenue\",\"GOOG\",2024,\"Y\")");
            var sheet = fixture.Run(() =>
            {
                fixture.Ribbon.Click("FreezeFormulas");
                fixture.Host.WaitIdle();
                return fixture.Host.Show();
            });
            Assert.Contains("C1: \"Exported from Mivevia\"", sheet);
            // The text in C1 stays as it was, while C2 loses its formula but keeps the value and a
            // number format.
            Assert.Contains("C2: 350018000000 | format=", sheet);
        }

        [Fact]
        public void AWrongPasswordGivesTheUnauthorizedErrorInEachCellOfTheBatch()
        {
            // Setting the password directly, without LogIn, makes every request in the batch fail;
            // the finally block logs in again so later tests work.
            APICredentials.storedPassword = "wrong";
            try
            {
                var sheet = fixture.Enter("D1", "=MiveviaData(\"revenue\",\"AAPL\",2023,\"Q3\")", "D2", "=MiveviaData(\"revenue\",\"AAPL\",2023,\"Q4\")");
                Assert.Contains("D1: =MiveviaData(\"revenue\",\"AAPL\",2023,\"Q3\") -> \"!Error Unauthorized - Check Mivevia Subscription\"", sheet);
                Assert.Contains("D2: =MiveviaData(\"revenue\",\"AAPL\",2023,\"Q4\") -> \"!Error Unauthorized - Check Mivevia Subscription\"", sheet);
            }
            finally
            {
                fixture.LogIn();
            }
        }
    }
}
