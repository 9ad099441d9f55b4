/*
 * Serves a worksheet function that returns a cached integer at once, or else hands Excel-DNA an
 * observable backed by a queued request. AddToBatch queues the request and, under a mutex, starts
 * one ConsumeBatch task if none is running. That task takes the queue in rounds. For each request
 * it completes the task, caches the value and queues number formatting of the calling cell onto
 * Excel's thread. It stops when it finds the queue empty.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace SyneDex
{
    public class BatchQueueItem
    {
        public string Ticker;
        public string Metric;
        public int Year;
        public ExcelReference UDFCell;

        public string CacheKey
        {
            get
            {
                // For example ticker ABC, metric Sales and year 2020 give "ABC|Sales|2020".
                return string.Format("{0}|{1}|{2}", Ticker, Metric, Year);
            }
        }

        /// <summary>
        /// The string passed in becomes the task's AsyncState, not its result.
        /// </summary>
        public TaskCompletionSource<int> TaskCompletionSource { get; } = new TaskCompletionSource<int>("#Loading");
    }

    public static class PerformanceExample
    {

        private static readonly BlockingCollection<BatchQueueItem> batchItemsQueue = new BlockingCollection<BatchQueueItem>(10000000);
        private static readonly MemoryCache cache = MemoryCache.Default;
        private static readonly Mutex modifyConsumerRunning = new Mutex();
        private static bool consumerRunning = false;


        [ExcelFunction(Name = "GetDataFromServer", Description = "Get individual data point from Mivevia")]
        public static object GetDataFromServer([ExcelArgument(Name = "ticker")] string ticker, [ExcelArgument(Name = "metric")] string metric, [ExcelArgument(Name = "year")] int year)
        {
            var udfCell = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
            var batchQueueItem = new BatchQueueItem { Ticker = ticker, Metric = metric, Year = year, UDFCell = udfCell };

            object cachedResult = cache[batchQueueItem.CacheKey];
            // Only an int counts as a cache hit; a missing key gives null and falls through to the
            // observable.
            if (cachedResult is int i)
            {
                return i;
            }
            else
            {
                // Excel-DNA keys the observable by the function name and this argument array, so
                // recalculating with the same metric, ticker and year reuses the pending request
                // instead of queuing another.
                object ob = ExcelAsyncUtil.Observe("GetDataFromServer", new object[] { metric, ticker, year }, delegate { return AddToBatch(batchQueueItem).ToExcelObservable(); });
                if (ob is int)
                {
                    return (int)ob;
                }
                else if (ob == null)
                {
                    return ExcelError.ExcelErrorNA;
                }
                else
                {
                    return ob;
                }
            }
        }

        private static Task<int> AddToBatch(BatchQueueItem batchQueueItem)
        {
            batchItemsQueue.Add(batchQueueItem);

            // The mutex is released before the task starts, on both branches.
            if (modifyConsumerRunning.WaitOne() == true)
            {
                if (consumerRunning == false)
                {
                    consumerRunning = true;
                    modifyConsumerRunning.ReleaseMutex();
                    Task.Factory.StartNew(ConsumeBatch);
                }
                else
                    modifyConsumerRunning.ReleaseMutex();
            }
            return batchQueueItem.TaskCompletionSource.Task;
        }

        private static void ConsumeBatch()
        {
            while (true)
            {
                // The stop decision is made under the mutex. If items remain, the flag stays true
                // and the loop takes them. If not, it is cleared, so the next AddToBatch starts a
                // new consumer.
                if (modifyConsumerRunning.WaitOne() == true)
                {
                    consumerRunning = batchItemsQueue.Count > 0;
                    modifyConsumerRunning.ReleaseMutex();
                    if (consumerRunning == false)
                        return;
                }

                var readyToProcess = new List<BatchQueueItem>();
                // n runs from 0 to 500, so one round takes up to 501 items; TryTake without a
                // timeout returns at once, and a null item ends the round.
                for (int n = 0; n <= 500; n++)
                {
                    batchItemsQueue.TryTake(out BatchQueueItem i);
                    if (i == null)
                        break;
                    readyToProcess.Add(i);
                }

                Thread.Sleep(200);
                foreach (BatchQueueItem batchItem in readyToProcess)
                {
                    const int exampleValue = 87;
                    batchItem.TaskCompletionSource.SetResult(exampleValue);
                    cache.Add(batchItem.CacheKey, exampleValue, DateTime.Now.AddYears(1), null);
                    // Formatting the cell needs Excel's main thread, so it is queued as a macro.
                    ExcelAsyncUtil.QueueAsMacro(() =>
                 {
                     ToRange(batchItem.UDFCell).NumberFormat = "[$$-409]#,##0_);[Red]([$$-409]#,##0)";
                 });
                }
            }


        }

        /// <summary>
        /// Parses book and sheet the same way as GetDataFromServer.ToRange: the text between the
        /// leading '[' and the last ']' names the workbook, the rest names the sheet.
        /// </summary>
        private static Excel.Range ToRange(ExcelReference reference)
        {
            var xlapp = ExcelDnaUtil.Application as Excel.Application;
            string sheetName = XlCall.Excel(XlCall.xlSheetNm, reference) as string;
            int p = sheetName.LastIndexOf(']');
            string bookName = sheetName.Substring(1, p - 1);
            sheetName = sheetName.Substring(p + 1);
            Excel.Worksheet activeSheet = xlapp.Workbooks[bookName].Sheets[sheetName] as Excel.Worksheet;
            return xlapp.Range[activeSheet.Cells[reference.RowFirst + 1, reference.ColumnFirst + 1], activeSheet.Cells[reference.RowLast + 1, reference.ColumnLast + 1]] as Excel.Range;
        }

    }
}
