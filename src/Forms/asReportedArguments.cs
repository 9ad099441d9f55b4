/*
 * Collects a company, peer group or SIC group choice, plus statement and formatting options, then
 * imports every selected statement for every resulting ticker. submit_Click first closes the form,
 * then builds the ticker list. For each ticker and statement type it passes the period type,
 * history, date order, point-in-time, truncation and formula flags to
 * AsReportedStatements.ImportStatement. Activated reloads the peer-group list each time the form
 * is activated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
namespace SyneDex
{
    public partial class AsReportedArguments
    {
        public IEnumerable<StatementTypes> selectedStatementTypes
        {
            get
            {
                // Each selected display name is looked up in the dictionary, so its keys must
                // match the list box items exactly. Results are produced lazily and reflect the
                // selection at the time of iteration.
                foreach (var item in StatementTypeSelect.SelectedItems)
                    yield return displayNamesToStatementTypes[Conversions.ToString(item)];
            }
        }

        private Dictionary<string, StatementTypes> displayNamesToStatementTypes = new Dictionary<string, StatementTypes>()
        {
            {"Income Statement", StatementTypes.IncomeStatement },
            {"Balance Sheet", StatementTypes.BalanceSheet },
            {"Cash Flows", StatementTypes.CashFlow }
        };

        public AsReportedArguments()
        {
            InitializeComponent();
            // Preselects the first item so that submitting without touching the list still imports
            // one statement.
            StatementTypeSelect.SelectedIndex = 0;
        }

        private void AsReportedArgumentsForm_Activated(object sender, System.EventArgs e)
        {
            // Rebinding DataSource can reset the selection, so it is saved first and restored only
            // if the new list still contains it.
            var selected = myPeerGroups.SelectedItem;
            myPeerGroups.DataSource = PeerGroup.GetMyPeerGroups();
            if (selected != null && myPeerGroups.Items.Contains(selected))
                myPeerGroups.SelectedItem = selected;
        }

        private void submit_Click(object sender, System.EventArgs e)
        {
            Close();
            IEnumerable<string> tickerIterator;

            // Index 0 counts as no peer group. Any later entry overrides both the ticker box and
            // the SIC option.
            if (myPeerGroups.SelectedIndex > 0)
            {
                tickerIterator = PeerGroup.GetMyPeerGroupCompanies(Conversions.ToString(myPeerGroups.SelectedItem)).Select(company => company.Ticker);
            }
            else
            {
                string cikOrTicker = BuildFormulaControl.ProcessTicker(TickerBox.Text);
                if (string.IsNullOrEmpty(cikOrTicker))
                {
                    // An empty processed ticker imports nothing, and the form is already closed by
                    // this point.
                    return;
                }
                if (expandToSICGroup.Checked)
                {
                    tickerIterator = BuildFormulaControl.GetSICGroupCompanies(cikOrTicker).Select(company => company.Ticker);
                }
                else
                {
                    tickerIterator = new[] { cikOrTicker };
                }
            }

            foreach (string ticker in tickerIterator)
            {
                foreach (StatementTypes type in selectedStatementTypes)
                {
                    ExcelStatusBar.DisplayMessage(string.Format("MIVEVIA ADD-IN: Getting {1} for {0}", ticker, type));
                    // For example, Thousands gives 1000, Millions gives 1000000, and None leaves
                    // 1.
                    int truncateValues = 1;
                    if (TruncateThousands.Checked)
                    {
                        truncateValues = 1000;
                    }
                    else if (TruncateMillions.Checked)
                    {
                        truncateValues = 1000000;
                    }
                    AsReportedStatements.ImportStatement(ticker, type, selectedPeriodType, AllPeriods.Checked, descendingDates.Checked, PITOn.Checked, truncateValues, InsertFormulasOn.Checked);
                }
            }
        }

        private void formCancelButton_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void TickerBox_KeyUp(object sender, KeyEventArgs e)
        {
            BuildFormulaControl.HandleKeyUps((TextBox)sender, e, TickerBox, null);
        }
    }
}
