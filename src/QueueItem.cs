/*
 * Holds one worksheet data request and its pending answer. The constructor fixes the request
 * fields, and CacheKey turns them into a string key. SetResult completes the TaskCompletionSource
 * that callers await. Only members marked DataMember are serialized.
 */
using ExcelDna.Integration;
using ExcelDna.Logging;
using Microsoft.Office.Interop.Excel;
using RestSharp;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using static SyneDex.MiveviaFunctions;

namespace SyneDex
{
	[DataContract]
	public class QueueItem
	{
		public CBfunctionType FunctionType { get; set; }

		[DataMember(Name = "metric")]
		public string Metric { get; set; }

		[DataMember(Name = "ticker")]
		public string Ticker { get; set; }

		[DataMember(Name = "Year")]
		public short? Year { get; set; }

		[DataMember(Name = "Period")]
		public string Period { get; set; }

		[DataMember(Name = "factID")]
		public int? FactID { get; set; }

		public ExcelReference UDFCell;

		[DataMember(Name = "statementType")]
		public StatementTypes? StatementType { get; set; }

		[DataMember(Name = "datatype")]
		public string Datatype 
		{
			get
			{
				return Enum.GetName(typeof(CBfunctionType), FunctionType);
			} 
		}

		internal Range cell;

		public int BatchSize { get; set; } = GetDataFromServer.MaxBatchSize;

		/// <summary>
		/// "#Loading" is the task's AsyncState, not a result.
		/// </summary>
		public readonly TaskCompletionSource<APIObject> TaskCompletionSource = new TaskCompletionSource<APIObject>("#Loading");

		public QueueItem(CBfunctionType functionType, string metric, string ticker, short? year, string period, int? factID)
		{
			FunctionType = functionType;
			Metric = metric;
			Year = year;
			Period = period;
			Ticker = ticker;
			FactID = factID;
		}

		internal string CacheKey => Cachekey(FunctionType, Metric, Ticker, Year.ToString(), Period, FactID, StatementType);

		/// <summary>
		/// Segments are joined by "|". The fact ID and table segments carry their own separator and
		/// vanish when null, e.g. type 3, Revenue, ABC, 2020, Q1, fact 42 gives
		/// "3|Revenue|ABC|2020|Q1|42". A null Year gives an empty segment.
		/// </summary>
		internal static string Cachekey(CBfunctionType functionType, string metric, string ticker, string Year, string Period, int? factid, StatementTypes? table = null) =>
			string.Format("{0}|{1}|{2}|{3}|{4}{5}{6}",
				(int)functionType,
				metric,
				ticker,
				Year,
				Period,
				factid == null ? "" : "|" + factid.ToString(),
				table == null ? "" : string.Format("|{0}", (int)table));

		/// <summary>
		/// Completes the task at most once, and later calls are skipped. A throw from a faulted or
		/// cancelled task, or from a concurrent completion, is logged instead of raised.
		/// </summary>
		public void SetResult(APIObject result)
		{
			try
			{
				if (TaskCompletionSource != null && 
					TaskCompletionSource.Task.Status != TaskStatus.RanToCompletion)
				{
					TaskCompletionSource.SetResult(result);
				}
			}
			catch (Exception ex)
			{
				LogDisplay.RecordLine($"Exception setting result for {result} - {ex.Message} {ex.StackTrace}");
			}
		}
		public override string ToString()
		{
			return $"{Datatype} {Metric} {Ticker} {Year} {Period}";
		}
	}
}
