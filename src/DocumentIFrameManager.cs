/*
 * Turns clicks inside an embedded HTML frame into Excel actions: opening site links, inserting
 * formulas for fact cells and extracting tables. The constructor attaches HandleFrameClick to the
 * frame document's Click event. HandleFrameClick finds the clicked element and tests it against
 * marker class names in a fixed order. It hands the work to a FormulaInserter, and table data
 * comes from a script run in the outer browser control.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using ExcelDna.Logging;
using Newtonsoft.Json;

namespace SyneDex
{
    public class DocumentIFrameManager
    {
        public HtmlElement CurrentElement { get; set; }

        /// <summary>
        /// Chains to the parameterless constructor, so formulaInserter exists before the click
        /// handler can fire.
        /// </summary>
        public DocumentIFrameManager(HtmlWindow iFrame, WebBrowser webBrowserBox, bool handleFrameClicks) : this()
        {
            this.webBrowserBox = webBrowserBox;
            this.iFrame = iFrame;
            // Handle element clicks in child document.
            if (handleFrameClicks)
                this.iFrame.Document.Click += (sender, e) => this.HandleFrameClick(sender, e);
        }

        public DocumentIFrameManager()
        {
            this.formulaInserter = new FormulaInserter(new PromptForOverwrite(FormulaInserter.MessageBoxOverwritePrompt));
        }

        /// <summary>
        /// With e null the click is replayed on CurrentElement instead of the mouse position.
        /// Returns true only for "oktoclickinexcel" elements, where the browser keeps its normal
        /// handling; every other path, errors included, returns false.
        /// </summary>
        public bool HandleFrameClick(object sender, HtmlElementEventArgs e)
        {

            try
            {
                HtmlElement cel = null;
                if (e != null)
                {
                    cel = ((HtmlDocument)sender).GetElementFromPoint(e.ClientMousePosition);  // sender is the document, not the element as for a HtmlElementEventHandler
                }
                else
                    cel = CurrentElement;

                if (cel == null)
                    return false;

                string name = cel.Name;  // cel.Name is the URL of an <A> tag
                Uri siteUri;
                // A matching link is opened but processing goes on, so the same element is still
                // checked against the class names below.
                if (TryGetSiteLink(name, out siteUri))
                    Process.Start(new ProcessStartInfo(siteUri.AbsoluteUri));

                // This check comes before the fact and table checks, so a marked element never
                // triggers an insert.
                var okToClick = TraceMetricControl.findClass(cel, "oktoclickinexcel");
                if (okToClick != null)
                {
                    if (e != null)
                        e.ReturnValue = true;  // Regular click processing takes over.
                    return true;
                }

                HtmlElement celfound = TraceMetricControl.findClass(cel, "cbfactcell");
                if (celfound != null)
                {
                    string factID = celfound.GetAttribute("data-cbfactid");
                    string extFactID = celfound.GetAttribute("data-cbextfactid");
                    // The fact ID wins when both attributes have text; the second argument true
                    // marks the external ID. When both are empty nothing is inserted. Text that
                    // does not convert to an integer throws and is logged by the catch.
                    if (factID.Length > 0)
                    {
                        this.formulaInserter.InsertFormulaForFact(Conversions.ToInteger(factID), false, false);
                    }
                    else if (extFactID.Length > 0)
                    {
                        this.formulaInserter.InsertFormulaForFact(Conversions.ToInteger(extFactID), true, false);
                    }
                }
                else
                {
                    var tableExtractElement = TraceMetricControl.findClass(cel, "tableextractdiv");
                    if (tableExtractElement != null)
                    {
                            // The script runs in the outer browser document, not the frame, and
                            // its string result is parsed as JSON into TableDataForExcelTrace.
                            var tableData = JsonConvert.DeserializeObject<TableDataForExcelTrace>(Conversions.ToString(this.webBrowserBox.Document.InvokeScript("TableDataForExcelTrace")));
                            // Both IDs must be present; if either is missing only a status bar
                            // message is shown.
                            if (!(tableData.accessionID.HasValue & tableData.networkID.HasValue))
                                ExcelStatusBar.DisplayMessage("Did not find accession or network ID for table");
                            else
                                this.formulaInserter.GetTableExtract(tableData.tableHTML, tableData.isNonXBRL, Conversions.ToInteger(tableData.accessionID), Conversions.ToInteger(tableData.networkID), false);
                    }
                }

                // Setting ReturnValue to false cancels the browser's default action for the click.
                if (!Information.IsNothing(e))
                    e.ReturnValue = false;
                return false;
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a bad click leaves the sheet unchanged.
                LogDisplay.RecordLine(ex.Message + " " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// True only for an absolute http or https URI whose host equals the fixed host, ignoring
        /// case; relative names, other schemes and other hosts give false.
        /// </summary>
        private static bool TryGetSiteLink(string name, out Uri uri)
        {
            return Uri.TryCreate(name, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Host, "www.mivevia.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filled from the table script's JSON. The nullable IDs stay null when a field is absent,
        /// and HandleFrameClick tests for that.
        /// </summary>
        public class TableDataForExcelTrace
        {
            public string tableHTML { get; set; }
            public bool isNonXBRL { get; set; }

            public int? accessionID { get; set; }

            public int? networkID { get; set; }
        }

        private HtmlWindow iFrame;
        private readonly FormulaInserter formulaInserter;
        private readonly WebBrowser webBrowserBox;
    }
}
