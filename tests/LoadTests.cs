/*
 * Checks how the add-in loads and how its formulas map to cached data. The tests cover the
 * functions AutoOpen registers, a GetDataFromServer cell's value and format, and whether
 * ParseFormula reads back from a cell the same cache key the fetch stored. The constructor neither
 * logs in nor clears the sheet, so each test does the setup it needs.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System.Linq;
using System.Runtime.Caching;
using Xunit;

namespace SyneDex.Tests
{
    [Collection("host")]
    public class LoadTests
    {
        private readonly HostFixture fixture;

        public LoadTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AutoOpenRegistersEveryExcelFunctionUnderItsName()
        {
            // Takes the name of every public method carrying ExcelFunctionAttribute; methods
            // without the attribute, or with no Name, give null and are dropped.
            var declared = typeof(AddIn).Assembly.GetTypes().SelectMany(t => t.GetMethods())
                .Select(m => m.GetCustomAttributes(typeof(ExcelFunctionAttribute), false).Cast<ExcelFunctionAttribute>().FirstOrDefault()?.Name)
                .Where(n => n != null);
            // Both lists are sorted, so the order of registration does not matter.
            Assert.Equal(declared.OrderBy(n => n), fixture.Host.RegisteredFunctions.OrderBy(n => n));
            Assert.Contains("MiveviaIEXPrice", fixture.Host.RegisteredFunctions);
        }

        [Fact]
        public void GetDataFromServerShows87WithItsFormatOnceTheBatchAnswers()
        {
            fixture.NewSheet();
            var sheet = fixture.Enter("B2", "=GetDataFromServer(\"GOOG\",\"revenue\",2024)");
            Assert.Contains("B2: =GetDataFromServer(\"GOOG\",\"revenue\",2024) -> 87 | format=[$$-409]#,##0_);[Red]([$$-409]#,##0)", sheet);
        }

        [Theory]
        [InlineData("=MiveviaData(\"revenue\", \"GOOG\", 2024, \"Y\")")]
        [InlineData("=MiveviaXBRLTagFiscalPeriod(\"Revenues\", \"GOOG\", 2024, \"4Q\", \"GoogleCloudMember\", \"IncomeStatement\")")]
        [InlineData("=MiveviaNonXBRLFactID(5011, \"Revenu_USD\")")]
        public void ParseFormulaGivesTheCacheKeyThatGetDataStored(string formula)
        {
            fixture.LogIn();
            fixture.NewSheet();
            fixture.Enter("C3", formula);
            var key = fixture.Run(() =>
            {
                // Every ref variable starts empty; ParseFormula fills the ones the cell's formula
                // supplies.
                string metric = null, cid = null, year = null, period = null, tag = null;
                bool fiscal = false, problem = false, popups = false, pit = false;
                int? factID = null;
                StatementTypes? statement = null;
                Range cell = fixture.Host.Application.ActiveSheet.Range["C3"];
                Assert.True(Utilities.ParseFormula(ref metric, ref cid, ref year, ref period, ref fiscal, ref problem, ref tag,
                    ref factID, ref popups, ref pit, ref statement, cell));
                // The function type comes from the formula text, and the other parts of the key
                // come from what ParseFormula filled. The key is also the assertion message, so a
                // miss shows what was looked up.
                return QueueItem.Cachekey(MiveviaFunctions.getFunctionTypeFromString(formula), metric, cid, year, period, factID, statement);
            });
            Assert.True(MemoryCache.Default.Contains(key), key);
        }
    }
}
