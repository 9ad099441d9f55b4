using ExcelDna.Logging;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SyneDex
{
    /// <summary>
    /// Task pane for the press-release facts of a selection: their bulk trace page, and their next period's columns.
    /// </summary>
    public class TraceMetricControl : TraceWindow
    {
        public void FillBulkTrace(List<QueueItem> items)
        {
            var host = MiveviaAPIClient.GetLoggedInClient(false).Host;
            FillByURL($"https://{host}/benchmark/traceValueExcelV2?nonXBRLFactIDs={string.Join(",", items.Select(i => i.FactID))}&showLinks=true");
        }

        public void GetNextPeriod(List<QueueItem> items)
        {
            var request = new RestRequest("api/nextPeriodPR").AddJsonBody(new { factIds = items.Select(i => i.FactID) });
            var response = MiveviaAPIClient.RestSharpClient.Post<PRMerge>(request);
            if (!response.IsSuccessful)
            {
                LogDisplay.RecordLine("Next period request failed: {0} {1}", response.StatusCode, response.Content);
                return;
            }
            PressReleaseFunctions.InsertNextPeriodColumns(items, response.Data);
        }

        // The element itself or its nearest parent that has that class.
        public static HtmlElement findClass(HtmlElement element, string className)
        {
            for (var e = element; e != null; e = e.Parent)
                if ((e.GetAttribute("className") ?? "").Split(' ').Contains(className, StringComparer.OrdinalIgnoreCase))
                    return e;
            return null;
        }
    }
}
