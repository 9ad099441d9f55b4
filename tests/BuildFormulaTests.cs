/*
 * Each test clicks the ribbon's SearchDataPoints through the fixture and takes the Build Formula
 * pane from the static BuildFormulaControl.ctp. It fills the pane's controls, then clicks Insert
 * or posts a message as the WebView2 page would. Finally it waits for the host to calculate and
 * checks the sheet dump and the active cell. The pane lives in a static, so values from earlier
 * tests stay in it, and Pane resets every field before a test fills its own. The constructor logs
 * in and opens a new sheet for every test, so a dump holds only what that test wrote.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Windows.Forms;
using Xunit;

namespace SyneDex.Tests
{
    // The Build Formula pane as the ribbon's SearchDataPoints opens it, logged in as analyst, against the stand-in server.
    [Collection("host")]
    public class BuildFormulaTests
    {
        private readonly HostFixture fixture;

        public BuildFormulaTests(HostFixture fixture)
        {
            this.fixture = fixture;
            fixture.LogIn();
            fixture.NewSheet();
        }

        // Clicks the ribbon button, sets the pane to GOOG, calendar 2024 Y, no group, selects the cell, lets the test fill
        // the pane and act (Insert when no action is given); gives the sheet once the host has calculated, and the active cell.
        private string Pane(string cell, Action<BuildFormulaControl> fill, Action<BuildFormulaControl> act = null) => fixture.Run(() =>
        {
            // The click gives back a status string; checking it confirms the ribbon handler
            // finished before the pane is used.
            Assert.Equal("SearchDataPoints done", fixture.Ribbon.Click("SearchDataPoints"));
            var pane = (BuildFormulaControl)BuildFormulaControl.ctp.ContentControl;
            pane.metricsearch.Text = pane.XBRLTagBox.Text = pane.XBRLTextTagBox.Text = "";
            // Index 0 is "-None-", as the first test asserts.
            pane.myPeerGroups.SelectedIndex = 0;
            pane.expandToSICGroup.Checked = pane.metricOnly.Checked = pane.AsOriginallyReported.Checked = false;
            pane.calendarPeriodRadio.Checked = true;
            pane.TickerBox.Text = "GOOG";
            pane.yearlist.SelectedItem = 2024;
            pane.periodlist.SelectedItem = "Y";
            // The cell is selected before the pane acts, because Insert writes into the active
            // cell.
            fixture.Host.Select(cell);
            fill(pane);
            (act ?? (p => p.Insert.PerformClick()))(pane);
            fixture.Host.WaitIdle();
            // get_Address(false, false) gives a relative address such as "B3", which lets tests
            // check with EndsWith that the cursor moved down one row.
            return fixture.Host.Show() + "active: " + fixture.Host.Application.ActiveCell.get_Address(false, false);
        });

        /// <summary>
        /// Single throws if the pane holds no WebView2 control or more than one.
        /// </summary>
        private static WebView2 Web(BuildFormulaControl pane) => pane.Controls.OfType<WebView2>().Single();

        [Fact]
        public void ThePaneOpensFilledAndThePremiumGateKeepsWholeUniverseOff()
        {
            fixture.Run(() =>
            {
                fixture.Ribbon.Click("SearchDataPoints");
                var pane = (BuildFormulaControl)BuildFormulaControl.ctp.ContentControl;
                Assert.True(BuildFormulaControl.ctp.Visible);
                Assert.Equal(new[] { "Y", "Q1", "Q2", "Q3", "Q4", "1H", "3QCUM" }, pane.periodlist.Items.Cast<string>());
                Assert.Contains(2024, pane.yearlist.Items.Cast<int>());
                Assert.Equal(new[] { "-None-", "Big Tech", "Software & Internet" }, pane.myPeerGroups.Items.Cast<string>().Take(3));
                Assert.Equal("revenue", pane.availableDataPoints["Revenue"]);
                Assert.Equal("https://localhost:5443/excelAddIn/exploreDataPoints", Web(pane).Source.AbsoluteUri);
                // The analyst login does not unlock the whole-universe choice, so the box stays
                // disabled and its text names the gate.
                Assert.False(pane.WholeUniverse.Enabled);
                Assert.Equal("Whole Universe (Premium Subscribers Only)", pane.WholeUniverse.Text);
            });
        }

        [Theory]
        // 0: standardized metric (display name looked up), 1: XBRL tag, 2: text section (a document type's long name or a text-block tag)
        [InlineData(0, "Revenue", false, false, 2024, "B2: =MiveviaData(\"revenue\", \"GOOG\", 2024, \"Y\") -> 350018000000")]
        [InlineData(0, "Revenue", true, true, 2023, "B2: =MiveviaDataFiscalPeriodAsOriginallyReported(\"revenue\", \"GOOG\", 2023, \"Y\") -> 305630000000")]
        [InlineData(1, "Revenues", true, false, 2024, "B2: =MiveviaXBRLTagFiscalPeriod(\"Revenues\", \"GOOG\", 2024, \"Y\") -> 350018000000")]
        [InlineData(2, "Income Taxes", false, false, 2024, "B2: =MiveviaDisclosureText(\"IncomeTaxes\", \"GOOG\", 2024, \"Y\") -> \"Note 14. Income Taxes.")]
        [InlineData(2, "IncomeTaxDisclosureTextBlock", false, false, 2023, "B2: =MiveviaXBRLTextTag(\"IncomeTaxDisclosureTextBlock\", \"GOOG\", 2023, \"Y\") -> \"Note 14. Income Taxes. Income before provision for income taxes was $85.7")]
        public void InsertWritesTheFormulaOfTheChosenBoxIntoTheActiveCellAndMovesDown(int box, string text, bool fiscal, bool asOriginallyReported, int year, string expected)
        {
            var sheet = Pane("B2", p =>
            {
                p.fiscalPeriodRadio.Checked = fiscal;
                p.yearlist.SelectedItem = year;
                // Only one of the three boxes is set; Pane has already cleared the other two.
                new[] { p.metricsearch, p.XBRLTagBox, p.XBRLTextTagBox }[box].Text = text;
                p.AsOriginallyReported.Checked = asOriginallyReported;
            });
            Assert.Contains(expected, sheet);
            Assert.EndsWith("active: B3", sheet);
        }

        [Fact]
        public void MetricNameOnlyWritesTheMetricCode()
        {
            var sheet = Pane("C4", p => { p.metricsearch.Text = "Total Assets"; p.metricOnly.Checked = true; });
            // Assert.Equal against the whole dump proves the metric code is the only cell written
            // and the cursor moved to C5.
            Assert.Equal("C4: \"totalAssets\"\nactive: C5", sheet);
        }

        [Theory]
        [InlineData("Big Tech", false, "A4: \"GOOG\"|A5: \"MSFT\"|C5: =MiveviaData(C$1, $A5, C$3, C$2) -> 245122000000|A6: \"AAPL\"|C6: =MiveviaData(C$1, $A6, C$3, C$2) -> 391035000000")]
        // MSFT's SIC group: the companies sharing its SIC code, without AAPL
        [InlineData(null, true, "A4: \"GOOG\"|A5: \"MSFT\"|C5: =MiveviaData(C$1, $A5, C$3, C$2) -> 245122000000")]
        public void AGroupWritesTheTableTheHostCalculates(string peerGroup, bool sicGroup, string rows)
        {
            // A group writes a table from A1: the metric code in C1, the period in C2, headings
            // and the year in row 3, then one company per row from row 4. The mixed references
            // such as C$1 and $A5 keep each formula pointing at its heading row and its own
            // ticker.
            var sheet = Pane("A1", p =>
            {
                p.metricsearch.Text = "Revenue";
                if (peerGroup != null) p.myPeerGroups.SelectedItem = peerGroup;
                // The ticker box holds a ticker followed by a name. With a peer group the ticker
                // is not used; the SIC case still finds the group of the ticker that starts the
                // box.
                p.TickerBox.Text = "MSFT - Microsoft Corporation";
                p.expandToSICGroup.Checked = sicGroup;
            });
            // The shared expectations are listed first and the case rows are appended by splitting
            // on '|', so a case row cannot carry " | " attributes.
            foreach (var line in new[] { "C1: \"revenue\" | fill=index27", "C2: \"Y\"", "A3: \"Ticker\" | bold", "B3: \"Company Name\" | bold", "C3: 2024",
                "B4: =MiveviaData(\"entity_name\", $A4, C$3, C$2) -> \"Alphabet Inc.\"", "C4: =MiveviaData(C$1, $A4, C$3, C$2) -> 350018000000" }.Concat(rows.Split('|')))
                Assert.Contains(line, sheet);
            // The peer group lists a third company on row 6; the SIC group has only two, so no A6
            // line appears.
            Assert.Equal(sicGroup ? 0 : 1, sheet.Split('\n').Count(l => l.StartsWith("A6: \"AAPL\"")));
        }

        [Fact]
        public void AnUnknownTickersSICGroupWritesTheHeadingsWithNoCompanies()
        {
            var sheet = Pane("A1", p => { p.metricsearch.Text = "Revenue"; p.TickerBox.Text = "ZZZZ"; p.expandToSICGroup.Checked = true; });
            Assert.Contains("A3: \"Ticker\" | bold", sheet);
            // Any "A4" in the dump would match, including a $A4 formula reference, so this also
            // proves no row 4 formula was written.
            Assert.DoesNotContain("A4", sheet);
        }

        [Fact]
        public void AMetricSelectedMessageFromThePageWritesItsFormula()
        {
            // The posted message stands in for Insert: the metric code it carries goes straight
            // into the formula, with the pane's ticker, year and period.
            var sheet = Pane("D2", p => { }, p => Web(p).CoreWebView2.PostWebMessageFromPage(
                "{\"function\":\"MetricSelected\",\"metric\":{\"name\":\"Net Income\",\"metric\":\"netIncome\"}}"));
            Assert.Contains("D2: =MiveviaData(\"netIncome\", \"GOOG\", 2024, \"Y\") -> 100118000000", sheet);
            Assert.EndsWith("active: D3", sheet);
        }

        [Fact]
        public void APeerGroupSelectedMessageAddsTheCustomListWhoseCompaniesInsertWrites()
        {
            var sheet = Pane("A1", p =>
            {
                p.metricsearch.Text = "Net Income";
                // The entity IDs become a custom list entry, which is selected and disables the
                // ticker box. Insert then writes only the listed companies, not the pane's own
                // ticker.
                Web(p).CoreWebView2.PostWebMessageFromPage("{\"function\":\"PeerGroupSelected\",\"entityIDs\":[102,103]}");
                Assert.Equal("-custom list (2 companies)-", p.myPeerGroups.SelectedItem);
                Assert.Equal(new[] { "-None-", "Big Tech", "Software & Internet", "-custom list (2 companies)-" }, p.myPeerGroups.Items.Cast<string>());
                Assert.False(p.TickerBox.Enabled);
            });
            Assert.Contains("A4: \"MSFT\"", sheet);
            Assert.Contains("C4: =MiveviaData(C$1, $A4, C$3, C$2) -> 88136000000", sheet);
            Assert.Contains("C5: =MiveviaData(C$1, $A5, C$3, C$2) -> 93736000000", sheet);
            Assert.DoesNotContain("GOOG", sheet);
        }

        [Fact]
        public void ChooseCompaniesShowsTheExplorePageAndDoneChoosingCompaniesGoesBack()
        {
            fixture.Run(() =>
            {
                fixture.Ribbon.Click("SearchDataPoints");
                var pane = (BuildFormulaControl)BuildFormulaControl.ctp.ContentControl;
                // OnLinkClicked is protected, so the first link's click is raised by reflection.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(pane.exploreCompanies, new object[] { new LinkLabelLinkClickedEventArgs(pane.exploreCompanies.Links[0]) });
                Assert.Equal("https://localhost:5443/excelAddIn/exploreCompanies", Web(pane).CoreWebView2.Source);
                // The page's done message sends the web view back to the data-points page it
                // opened on.
                Web(pane).CoreWebView2.PostWebMessageFromPage("{\"function\":\"DoneChoosingCompanies\"}");
                Assert.Equal("https://localhost:5443/excelAddIn/exploreDataPoints", Web(pane).CoreWebView2.Source);
            });
        }
    }
}
