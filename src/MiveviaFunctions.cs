/*
 * Maps a formula's text to the batch function type of the call it contains. Also loads the table
 * of available data points from the server once, keyed by name.
 */
using ExcelDna.Integration;
using ExcelDna.Logging;
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Application = System.Windows.Forms.Application;

namespace SyneDex
{
	public static class MiveviaFunctions
	{
		/// <summary>
		/// Each name is matched with its opening parenthesis, ignoring case, so "MiveviaXBRLTag("
		/// does not match inside "MiveviaXBRLTagFiscalPeriod(". When a formula holds several names,
		/// the first check in this list that matches decides. The enum's zero value comes back when
		/// none does.
		/// </summary>
		public static CBfunctionType getFunctionTypeFromString(string str)
		{
			if (Strings.InStr(str, "MiveviaDataPIT(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NormalizedDataPIT;
			}
			else if (Strings.InStr(str, "MiveviaDataFiscalPeriodPIT(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NormalizedDataFiscalPeriodPIT;
			}
			else if (Strings.InStr(str, "MiveviaDataAsOriginallyReported(", Constants.vbTextCompare) != 0)
			{
				// The as-originally-reported names share the point-in-time types.
				return CBfunctionType.NormalizedDataPIT;
			}
			else if (Strings.InStr(str, "MiveviaDataFiscalPeriodAsOriginallyReported(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NormalizedDataFiscalPeriodPIT;
			}
			else if (Strings.InStr(str, "MiveviaDataNonXBRLFactID(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NonXBRLFactID;
			}
			else if (Strings.InStr(str, "MiveviaDataFiscalPeriod(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NormalizedDataFiscalPeriod;
			}
			else if (Strings.InStr(str, "MiveviaData(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NormalizedData;
			}
			else if (Strings.InStr(str, "MiveviaXBRLTagFiscalPeriod(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.XBRLTagFiscalPeriod;
			}
			else if (Strings.InStr(str, "MiveviaXBRLTextTagFiscalPeriod(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.XBRLTextTagFiscalPeriod;
			}
			else if (Strings.InStr(str, "MiveviaXBRLTagAsOriginallyReported(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.XBRLTagPIT;
			}
			else if (Strings.InStr(str, "MiveviaXBRLTextTag(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.XBRLTextTag;
			}
			else if (Strings.InStr(str, "MiveviaXBRLTagFiscalPeriodAsOriginallyReported(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.XBRLTagFiscalPeriodPIT;
			}
			else if (Strings.InStr(str, "MiveviaXBRLTag(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.XBRLTag;
			}
			else if (Strings.InStr(str, "MiveviaNonXBRLFactID(", Constants.vbTextCompare) != 0)
			{
				return CBfunctionType.NonXBRLFactID;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Filled on first access and then kept for the life of the process; nothing here refreshes
		/// it.
		/// </summary>
		private static Dictionary<string, string> _availableDataPoints;
		internal static Dictionary<string, string> GetAvailableDataPoints
		{
			get
			{
				if (_availableDataPoints == null)
				{
					// Asks for the client without prompting for credentials.
					var client = MiveviaAPIClient.GetLoggedInClient(false);
					string url = $"https://{client.Host}/api/availablemetrics";

					var pointsResponse = client.CBOpenRead(url);
					string pointsContent;
					using (var reader = new System.IO.StreamReader(pointsResponse))
						pointsContent = reader.ReadToEnd();
					MetricGroups groups = JsonConvert.DeserializeObject<MetricGroups>(pointsContent);
					// Names that occur more than once keep the metric of their first entry: two
					// points named Sales with metrics A then B give Sales → A.
					Dictionary<string, string> availableDataPoints = groups.AllPoints.GroupBy(p => p.Name).ToDictionary(p => p.Key, p => p.First().Metric);
					_availableDataPoints = availableDataPoints;
				}
				return _availableDataPoints;
			}
		}
	}
}
