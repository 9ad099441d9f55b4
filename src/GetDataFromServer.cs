/*
 * Collects cell requests into batches for the server and gives each cell its result. AddToQueue
 * puts a request on a shared blocking queue. Under a mutex it starts one ConsumeQueue task when
 * none is running, then returns the request's task. ConsumeQueue groups requests by function type
 * and sends a group once it reaches its batch size. After 250 ms with no new request it sends what
 * is left and decides whether another consumer must start. ProcessQueueGroup posts one group as a
 * JSON batch, matches answers to requests by position, caches them and queues cell formatting onto
 * Excel's thread.
 */
using ExcelDna.Integration;
using System;
using System.Threading;
using System.Threading.Tasks;
using IEXSharp;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Collections.Concurrent;
using ExcelDna.Logging;
using RestSharp;
using Newtonsoft.Json;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace SyneDex
{
    static class GetDataFromServer
    {
        /// <summary>
        /// Upper limit on one batch; a request's own BatchSize can lower it but never raise it.
        /// </summary>
        internal const int MaxBatchSize = 500;
        /// <summary>
        /// Milliseconds ConsumeQueue waits for the next request; a gap this long ends its draining
        /// loop and flushes the partial groups.
        /// </summary>
        const int QueueWaitTime = 250;
        static readonly BlockingCollection<QueueItem> queue = new BlockingCollection<QueueItem>(10000000);
        /// <summary>
        /// Guards consumerRunning so that testing and setting it happen together; each method takes
        /// and releases it on the same thread within one call, as a Mutex requires.
        /// </summary>
        private static readonly Mutex modifyConsumerRunning = new Mutex();
        private static bool consumerRunning = false;
        private static readonly MemoryCache Cache = MemoryCache.Default;

        public static Task<APIObject> AddToQueue(QueueItem queueItem)
        {
            // The item is enqueued before the flag is checked, so a consumer that is about to stop
            // sees it in queue.Count and starts a successor.
            queue.Add(queueItem);
            if (queue.Count % 100 == 0)
            {
                ExcelStatusBar.DisplayMessage(string.Format("MIVEVIA ADD-IN: Wrote request to queue, queue length {0}", queue.Count));
            }
            modifyConsumerRunning.WaitOne();
            if (!consumerRunning)
            {
                LogDisplay.RecordLine("Starting ConsumeBatch");
                consumerRunning = true;
                Task.Factory.StartNew(ConsumeQueue);
            }
            modifyConsumerRunning.ReleaseMutex();
            // The caller waits on this task until ProcessQueueGroup sets the item's result,
            // whether data or an error value.
            return queueItem.TaskCompletionSource.Task;
        }

        public static void ConsumeQueue()
        {
            var itemsByFunctionType = new Dictionary<CBfunctionType, IList<QueueItem>>();
            if (APICredentials.DebugMode)
            {
                LogDisplay.RecordLine(string.Format("In consumer thread queue length = {0}", queue.Count));
            }

            // Blocks up to QueueWaitTime for each item; it returns false, ending the loop, only
            // after 250 ms without a new request.
            while (queue.TryTake(out var item, QueueWaitTime))
            {
                var functionType = item.FunctionType;
                if (!itemsByFunctionType.TryGetValue(functionType, out var itemsOfSameType))
                {
                    itemsOfSameType = new List<QueueItem> { item };
                    itemsByFunctionType[functionType] = itemsOfSameType;
                }
                else
                {
                    itemsOfSameType.Add(item);
                }


                // The threshold comes from the item just taken, capped at MaxBatchSize: with
                // BatchSize 100 the group is sent at its 100th item, with BatchSize 1000 at its
                // 500th.
                if (itemsOfSameType.Count >= Math.Min(MaxBatchSize, item.BatchSize))
                {
                    ProcessQueueGroup(functionType, itemsOfSameType);
                    itemsByFunctionType.Remove(functionType);
                }
            }

            // when item queue is empty empty out any remaining groups less than batched size

            System.Diagnostics.Stopwatch sw = null;
            if (APICredentials.DebugMode)
            {
                sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                LogDisplay.RecordLine("Queue is empty");
            }
            modifyConsumerRunning.WaitOne();
            // a request queued after the take timed out found consumerRunning still true: start its consumer here
            consumerRunning = queue.Count > 0;
            if (consumerRunning)
                Task.Factory.StartNew(ConsumeQueue);
            modifyConsumerRunning.ReleaseMutex();

            // Do this outside of the lock. Since consumerRunning false compel new consumer
            // to start
            foreach (var batch in itemsByFunctionType)
            {
                // Each leftover group is below its threshold; a consumer started above may be
                // sending its own batches at the same time as these.
                ProcessQueueGroup(batch.Key, batch.Value);
            }
            if (APICredentials.DebugMode)
            {
                LogDisplay.RecordLine(string.Format("Finished cleaning up itemsByFunctionType in {0}", sw.Elapsed));
            }

        }

        /// <summary>
        /// Sends one group in a single POST and settles every item in it. Items get data only when
        /// the server returns exactly one answer per request; otherwise they get an error value.
        /// The outer catch gives each item "!Error" on any other exception, so no cell's task is
        /// left pending.
        /// </summary>
        static private void ProcessQueueGroup(CBfunctionType functionType, IEnumerable<QueueItem> functionGroup)
        {
            try
            {
                IEnumerable<APIObject> results = null;
                LogDisplay.RecordLine(string.Format("Sending Batch type: {0}. Count: {1}",
                    System.Enum.GetName(typeof(CBfunctionType), functionType),
                    functionGroup.Count()));

                HttpStatusCode statusCode;

                var time = Microsoft.VisualBasic.DateAndTime.Now;
                try
                {
                    // The list is serialized by the client's Newtonsoft serializer, so enum fields
                    // go out as their names.
                    var request = new RestRequest("api/NormalizedAPIBatch").AddJsonBody(functionGroup);
                    var response = MiveviaAPIClient.RestSharpClient.Post<IEnumerable<APIObject>>(request);
     
                    statusCode = response.StatusCode;
                    if (!response.IsSuccessful)
                    {
                        LogDisplay.RecordLine(string.Format("Unsuccesful request: {0} {1}", response.ErrorMessage, new string(response.Content.Take(1000).ToArray())));
                    }
                    else
                    {
                        results = response.Data;
                    }
                }
                catch (WebException ex)
                {
                    WriteErrorMessageToLog(ex, functionGroup);
                    return;
                }
                LogDisplay.RecordLine(string.Format("Done getting result set, received {0},  queue length {1}, elapsed time {2}",
                    results?.Count(), queue.Count, DateAndTime.Now - time)
                );
                // Answers are matched to requests by position, so a count mismatch rejects the
                // whole batch: three requests with two answers give all three cells an error.
                if (results != null && results.Count() == functionGroup.Count())
                {
                    for (int i = 0; i < functionGroup.Count(); i++)
                    {
                        var batchObject = functionGroup.ElementAtOrDefault(i);
                        APIObject APIData = results.ElementAtOrDefault(i);
                        // A null answer is neither cached nor formatted, but SetResult below still
                        // runs so the cell's task completes.
                        if (APIData != null)
                        {
                            // Kept for a year; MemoryCache.Add leaves an existing entry under the
                            // same key unchanged.
                            Cache.Add(batchObject.CacheKey, APIData, DateTime.Now.AddYears(1));
                            // Formatting uses the Excel object model, so it is queued as a macro
                            // on Excel's main thread rather than run on this worker thread.
                            ExcelAsyncUtil.QueueAsMacro(() => SetCellFormatting(APIData, batchObject.UDFCell));
                        }

                        batchObject.SetResult(APIData);
                    }
                }
                else
                {
                    foreach (QueueItem nq in functionGroup)
                    {
                        string addendum;
                        if (statusCode == HttpStatusCode.Unauthorized)
                        {
                            addendum = " Unauthorized - Check Mivevia Subscription";
                        }
                        else
                        {
                            addendum = string.Empty;
                        }

                        nq.SetResult(new APIObject() { Value = "!Error" + addendum });
                    }

                    string errorMessage;
                    if (results == null)
                    {
                        errorMessage = string.Format("No results for {0}, examples below", functionType);
                    }
                    else
                    {
                        errorMessage = string.Format("ERROR - Only received {0} results out of {1} requested, examples below", results.Count(), functionGroup.Count());
                    }
                    LogDisplay.RecordLine(errorMessage);
                    foreach (var invalidCall in functionGroup.Take(5))
                    {
                        LogDisplay.RecordLine(string.Format("Missing value: {0}", invalidCall));
                    }
                }

                ExcelStatusBar.DisplayMessage(string.Format("MIVEVIA ADD-IN: Done getting result set, queue length {0}", queue.Count));
            }
            catch (Exception ex)
            {
                LogDisplay.RecordLine("ERROR : " + ex.Message + " " + ex.StackTrace);
                foreach (var item in functionGroup)
                {
                    item.SetResult(new APIObject() { Value = "!Error" });
                }
            }

        }

        /// <summary>
        /// Gives every item of the failed group the server's error body as its value. When no
        /// response came back it uses the exception message instead, then logs a copy.
        /// </summary>
        private static void WriteErrorMessageToLog(WebException ex, System.Collections.Generic.IEnumerable<QueueItem> functionGroup)
        {
            string errorResponse = null;
            if (!Information.IsNothing(ex.Response))
            {
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                    errorResponse = reader.ReadToEnd();
            }
            else
            {
                errorResponse = ex.Message;
            }

            foreach (QueueItem item in functionGroup)
                item.SetResult(new APIObject() { Value = errorResponse });
            // Start 1 and count -1 replace every occurrence; only the logged copy loses its braces
            // and double quotes, because the items were already set above.
            errorResponse = Strings.Replace(errorResponse, "{", "", 1, -1, CompareMethod.Binary);
            errorResponse = Strings.Replace(errorResponse, "}", "", 1, -1, CompareMethod.Binary);
            errorResponse = Strings.Replace(errorResponse, Conversions.ToString('"'), "", 1, -1, CompareMethod.Binary);
            LogDisplay.RecordLine(errorResponse);
        }

        /// <summary>
        /// Runs as a queued macro for one cell. The number format is written only when
        /// Formatting.CellFormat returns a different string, ignoring case. Italics are cleared
        /// only if already set, so an unchanged cell gets no writes. Any exception is logged and
        /// swallowed, so one failed cell does not stop the other queued formatting.
        /// </summary>
        private static void SetCellFormatting(APIObject APIobject, ExcelReference UDFCell)
        {
            var valueType = APIobject.FormatType;
            var targetCell = ToRange(UDFCell);
            try
            {
                string formatString = Strings.LCase(targetCell.NumberFormat.ToString());
                var outSt = Formatting.CellFormat(valueType, formatString, APIobject.UnitOfMeasure);
                if (!formatString.Equals(outSt, StringComparison.OrdinalIgnoreCase))
                    targetCell.NumberFormat = outSt;

                if (APIobject.IsPreliminary)
                    targetCell.Font.Italic = true;
                else if (targetCell.Font.Italic)
                    targetCell.Font.Italic = false;
                var trace = APIobject.TraceID;
                if (trace != null)
                    targetCell.ID = trace;
            }
            catch (Exception ex)
            {
                LogDisplay.WriteLine(string.Format("error formatting {0}, {1}", APIobject, ex));
            }
        }

        /// <summary>
        /// Turns a C API reference into an interop Range. xlSheetNm gives text like
        /// "[Book1.xlsx]Sheet1"; the last ']' is at index 11, so the book name is the 10 characters
        /// from index 1, "Book1.xlsx", and the sheet is "Sheet1".
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range ToRange(ExcelReference reference)
        {
            var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            var sheetName = XlCall.Excel(XlCall.xlSheetNm, reference) as string;
            int idx = sheetName.LastIndexOf(']');
            var bookName = sheetName.Substring(1, idx - 1);
            sheetName = sheetName.Substring(idx + 1);
            var workSheet = app.Workbooks[bookName].Sheets[sheetName] as Microsoft.Office.Interop.Excel.Worksheet;
            // ExcelReference rows and columns count from 0 and Cells from 1, hence the +1; the
            // range spans the reference's first to last cell.
            return app.Range[workSheet.Cells[reference.RowFirst + 1, reference.ColumnFirst + 1], workSheet.Cells[reference.RowLast + 1, reference.ColumnLast + 1]] as Microsoft.Office.Interop.Excel.Range;
        }
    }
}
