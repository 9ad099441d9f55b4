/*
 * Registers worksheet functions that fetch financial values, text and dates from a remote data
 * service, plus a share price function that calls IEX Cloud through IEXSharp. Each data function
 * only maps its arguments to a CBfunctionType and, for the tag functions, folds the dimension and
 * statement type into the request, then calls GetData. GetData answers from the process-wide
 * MemoryCache when it already holds a result. Otherwise it queues a QueueItem with
 * GetDataFromServer and lets ExcelAsyncUtil.Observe supply a placeholder until the observable
 * produces a value for the cell. Failures come back as text or Excel error values in the cell, not
 * as thrown exceptions.
 */
using ExcelDna.Integration;
using ExcelDna.Logging;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using IEXSharp;
using IEXSharp.Helper;
using IEXSharp.Model.StockPrices.Request;
using IEXSharp.Model.StockPrices.Response;
using static Microsoft.VisualBasic.Strings;

namespace SyneDex
{
    public static class ExcelFunctions
    {
        /// <summary>
        /// Cell value for failures that are written to the log rather than shown: an exception
        /// inside GetData or an error message from IEX.
        /// </summary>
        private const string ErrorString = "#ERROR?!";
        /// <summary>
        /// MemoryCache.Default is shared by the whole process. GetData only reads it, and a hit
        /// needs an APIObject stored under the key built by QueueItem.Cachekey.
        /// </summary>
        private static readonly MemoryCache cache = MemoryCache.Default;

        /// <summary>
        /// Calendar-period standard metric. Any exception becomes its Message as the cell value, so
        /// the sheet shows the reason instead of an Excel error.
        /// </summary>
        [ExcelFunction(Name = "MiveviaData", Description = "Get Mivevia standardized face statement and footnote data, using 'calendarized data'", Category = "Mivevia")]
        public static object MiveviaData(
            [ExcelArgument(Name = "metric", Description = "Metric to get from Mivevia, eg. \"revenue\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Normalized year, eg. 2011, or an offset starting at 0 and increasing")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4, or \"MRQ\"/\"MRY\" for most recent quarter/year, add \"TTM\" for trailing twelve months")] string calendarPeriod)
        {
            try
            {
                return GetData(CBfunctionType.CalendarMetric, metric, ticker, calendarYear, calendarPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Same as MiveviaData except that the request type is FiscalPeriodMetric, which selects
        /// fiscal rather than calendar periods.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDataFiscalPeriod", Description = "Get Mivevia standardized face statement and footnote data, using fiscal period and year.", Category = "Mivevia")]
        public static object MiveviaDataFiscalPeriod(
            [ExcelArgument(Name = "metric", Description = "Metric to get from Mivevia, eg. \"revenue\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "fiscalYear", Description = "Fiscal year, ie 2011, or an offset starting at 0 and increasing")] short fiscalYear,
            [ExcelArgument(Name = "fiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4, or \"MRQ\"/\"MRY\" for most recent quarter/year, add \"TTM\" for trailing twelve months - Company's fiscal period. Will differ from the calendar period if the company has a nonstandard fiscal year end.")] string fiscalPeriod)
        {
            try
            {
                return GetData(CBfunctionType.FiscalPeriodMetric, metric, ticker, fiscalYear, fiscalPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Hidden from the function wizard but still registered, so formulas that use it still
        /// calculate. It sends the same CalendarMetricPIT request as
        /// MiveviaDataAsOriginallyReported, so both share cache entries.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDataPIT", Description = "[DEPRECATED use MiveviaDataAsOriginallyReported] Data as originally reported, excluding any subsequent revisions or restatements.", Category = "Mivevia", IsHidden = true)]
        public static object MiveviaDataPIT(
            [ExcelArgument(Name = "metric", Description = "Metric to get from Mivevia, eg. \"revenue\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Normalized year, eg 2011, or an offset starting at 0 and increasing")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4, or \"MRQ\"/\"MRY\" for most recent quarter/year, add \"TTM\" for trailing twelve months")] string calendarPeriod)
        {
            try
            {
                return GetData(CBfunctionType.CalendarMetricPIT, metric, ticker, calendarYear, calendarPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Sends CalendarMetricPIT; the arguments go to GetData unchanged.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDataAsOriginallyReported", Description = "Get Mivevia standardized data as originally reported, excluding any subsequent revisions or restatements.", Category = "Mivevia")]
        public static object MiveviaDataAsOriginallyReported(
            [ExcelArgument(Name = "metric", Description = "Metric to get from Mivevia, eg. \"revenue\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Normalized year, eg 2011, or an offset starting at 0 and increasing")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4, or \"MRQ\"/\"MRY\" for most recent quarter/year, add \"TTM\" for trailing twelve months")] string calendarPeriod)
        {
            try
            {
                return GetData(CBfunctionType.CalendarMetricPIT, metric, ticker, calendarYear, calendarPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Hidden counterpart of MiveviaDataFiscalPeriodAsOriginallyReported; both send
        /// FiscalPeriodMetricPIT with identical arguments and so share results.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDataFiscalPeriodPIT", Description = "[DEPRECATED use MiveviaDataFiscalPeriodAsOriginallyReported] Data as originally reported, excluding any subsequent revisions or restatements, using fiscal period And year.", Category = "Mivevia", IsHidden = true)]
        public static object MiveviaDataFiscalPeriodPIT(
            [ExcelArgument(Name = "metric", Description = "Metric to get from Mivevia, eg. \"revenue\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker Or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "fiscalYear", Description = "Fiscal year, ie 2011, Or an offset starting at 0 And increasing")] short fiscalYear,
            [ExcelArgument(Name = "fiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" Or 0, 1, 2, 3, 4, Or \"MRQ\"/\"MRY\" For most recent quarter/year, add \"TTM\" for trailing twelve months - Company's fiscal period. Will differ from the calendar period if the company has a nonstandard fiscal year end.")] string fiscalPeriod)
        {
            try
            {
                return GetData(CBfunctionType.FiscalPeriodMetricPIT, metric, ticker, fiscalYear, fiscalPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Fiscal-period, as-originally-reported form of the standard metric, with the same
        /// error-to-text handling as the other functions.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDataFiscalPeriodAsOriginallyReported", Description = "Get Mivevia standardized data as originally reported, excluding any subsequent revisions or restatements, using fiscal period and year.", Category = "Mivevia")]
        public static object MiveviaDataFiscalPeriodAsOriginallyReported(
            [ExcelArgument(Name = "metric", Description = "Metric to get from Mivevia, eg. \"revenue\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker Or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "fiscalYear", Description = "Fiscal year, ie 2011, Or an offset starting at 0 And increasing")] short fiscalYear,
            [ExcelArgument(Name = "fiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" Or 0, 1, 2, 3, 4, Or \"MRQ\"/\"MRY\" For most recent quarter/year, add \"TTM\" for trailing twelve months - Company's fiscal period. Will differ from the calendar period if the company has a nonstandard fiscal year end.")] string fiscalPeriod)
        {
            try
            {
                return GetData(CBfunctionType.FiscalPeriodMetricPIT, metric, ticker, fiscalYear, fiscalPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Numeric value of a raw XBRL tag for a calendar period, optionally narrowed by dimension
        /// members and sign-corrected by statement type.
        /// </summary>
        [ExcelFunction(Name = "MiveviaXBRLTag", Description = "Get value directly from XBRL tag.", Category = "Mivevia", IsMacroType = true)]
        public static object MiveviaXBRLTag(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, ie \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Normalized year, ie 2011")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string calendarPeriod,
            [ExcelArgument(Name = "DimensionString", Description = "(If applicable) Dimension members separated by comma or colon")]
            string DimensionString = "",
            [ExcelArgument(Name = "StatementType", Description = "Specify which table you want the fact from, (IncomeStatement|BalanceSheet|CashFlow), corrects the sign")]
            string statementType = null)
        {
            try
            {
                // A non-blank dimension string is appended after a colon, e.g. tag "Revenues"
                // becomes "Revenues:" followed by whatever Utilities.dimstr returns. Blank or
                // whitespace-only text leaves the tag alone. The dimension travels inside the tag,
                // so it is part of both the request and its cache key.
                if (Len(Trim(DimensionString)) > 0)
                {
                    tag = tag + ":" + Utilities.dimstr(DimensionString);
                }

                StatementTypes? statement = null;
                if (!string.IsNullOrEmpty(statementType))
                {
                    // Parsing ignores case, so any casing of a member name is accepted, and
                    // Enum.Parse also accepts a numeric string. An unknown name throws, and its
                    // message becomes the cell value. Null or empty input leaves statement null,
                    // which GetData passes on as no statement type.
                    statement = (StatementTypes)Enum.Parse(typeof(StatementTypes), statementType, true);
                }
                return GetData(CBfunctionType.XBRLTag, tag, ticker, calendarYear, calendarPeriod, null, statement);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        [ExcelFunction(Name = "MiveviaXBRLTagAsOriginallyReported", Description = "Get value directly from XBRL tag, as originally reported, excluding any subsequent revisions or restatements.", Category = "Mivevia", IsMacroType = true)]
        public static object MiveviaXBRLTagAsOriginallyReported(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, ie \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Normalized year, ie 2011")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string calendarPeriod,
            [ExcelArgument(Name = "DimensionString", Description = "(If applicable) Dimension members separated by comma or colon")]
            string DimensionString = "",
            [ExcelArgument(Name = "StatementType", Description = "Specify which statement you want the fact from, (IncomeStatement|BalanceSheet|CashFlow), corrects the sign")]
            string statementType = null)
        {
            try
            {
                // Same dimension handling as MiveviaXBRLTag; only the request type, XBRLTagPIT,
                // differs.
                if (Len(Trim(DimensionString)) > 0)
                {
                    tag = tag + ":" + Utilities.dimstr(DimensionString);
                }

                StatementTypes? statement = null;
                if (!string.IsNullOrEmpty(statementType))
                {
                    // Same case-insensitive parse as MiveviaXBRLTag; an unknown name ends in the
                    // catch below.
                    statement = (StatementTypes)Enum.Parse(typeof(StatementTypes), statementType, true);
                }
                return GetData(CBfunctionType.XBRLTagPIT, tag, ticker, calendarYear, calendarPeriod, null, statement);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Fiscal-period form of MiveviaXBRLTag. It is not registered as a macro type, unlike the
        /// two calendar tag functions.
        /// </summary>
        [ExcelFunction(Name = "MiveviaXBRLTagFiscalPeriod", Description = "Get value directly from XBRL tag, using fiscal period and year.", Category = "Mivevia")]
        public static object MiveviaXBRLTagFiscalPeriod(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "FiscalYear", Description = "Fiscal year, ie 2011")] short fiscalYear,
            [ExcelArgument(Name = "FiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string fiscalPeriod,
            [ExcelArgument(Name = "DimensionString", Description = "(If applicable) Dimension members separated by comma or colon")]
            string DimensionString = "",
            [ExcelArgument(Name = "StatementType", Description = "Specify which statement you want the fact from, (IncomeStatement|BalanceSheet|CashFlow), corrects the sign")]
            string statementType = null)
        {
            try
            {
                // Dimension text is folded into the tag exactly as in the calendar form.
                if (Len(Trim(DimensionString)) > 0)
                {
                    tag = tag + ":" + Utilities.dimstr(DimensionString);
                }

                StatementTypes? statement = null;
                if (!string.IsNullOrEmpty(statementType))
                {
                    // Statement type parsing matches the calendar form; null or empty input means
                    // none.
                    statement = (StatementTypes)Enum.Parse(typeof(StatementTypes), statementType, true);
                }
                return GetData(CBfunctionType.XBRLTagFiscalPeriod, tag, ticker, fiscalYear, fiscalPeriod, null, statement);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Fiscal-period, as-originally-reported form; the request type is XBRLTagFiscalPeriodPIT.
        /// </summary>
        [ExcelFunction(Name = "MiveviaXBRLTagFiscalPeriodAsOriginallyReported", Description = "Get value directly from XBRL tag, as originally reported, excluding any subsequent revisions or restatements, using fiscal period and year.", Category = "Mivevia")]
        public static object MiveviaXBRLTagFiscalPeriodAsOriginallyReported(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "FiscalYear", Description = "Fiscal year, ie 2011")] short fiscalYear,
            [ExcelArgument(Name = "FiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string fiscalPeriod,
            [ExcelArgument(Name = "DimensionString", Description = "(If applicable) Dimension members separated by comma or colon")]
            string DimensionString = "",
            [ExcelArgument(Name = "StatementType", Description = "Specify which statement you want the fact from, (IncomeStatement|BalanceSheet|CashFlow), corrects the sign")]
            string statementType = null)
        {
            try
            {
                // Same dimension and statement handling as the other numeric tag functions.
                if (Len(Trim(DimensionString)) > 0)
                {
                    tag = tag + ":" + Utilities.dimstr(DimensionString);
                }

                StatementTypes? statement = null;
                if (!string.IsNullOrEmpty(statementType))
                {
                    statement = (StatementTypes)Enum.Parse(typeof(StatementTypes), statementType, true);
                }
                return GetData(CBfunctionType.XBRLTagFiscalPeriodPIT, tag, ticker, fiscalYear, fiscalPeriod, null, statement);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Text tags take no dimension or statement arguments; the tag goes to GetData as typed.
        /// </summary>
        [ExcelFunction(Name = "MiveviaXBRLTextTag", Description = "Get text value directly from XBRL tag.", Category = "Mivevia")]
        public static object MiveviaXBRLTextTag(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Standardized year, eg. 2011")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string calendarPeriod)
        {
            try
            {
                return GetData(CBfunctionType.XBRLTextTag, tag, ticker, calendarYear, calendarPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Fiscal-period form of MiveviaXBRLTextTag; only the request type differs.
        /// </summary>
        [ExcelFunction(Name = "MiveviaXBRLTextTagFiscalPeriod", Description = "Get text value directly from XBRL tag using fiscal periods.", Category = "Mivevia")]
        public static object MiveviaXBRLTextTagFiscalPeriod(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "FiscalYear", Description = "Fiscal year, eg. 2011")] short fiscalYear,
            [ExcelArgument(Name = "FiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string fiscalPeriod)
        {
            try
            {
                return GetData(CBfunctionType.XBRLTextTagFiscalPeriod, tag, ticker, fiscalYear, fiscalPeriod);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// The fact is named either by factID alone or by extractTag with fiscal year and period;
        /// no ticker is sent. The optional arguments default to null and 0.
        /// </summary>
        [ExcelFunction(Name = "MiveviaNonXBRLFactID", Description = "Get the value for a non-XBRL tagged fact by the Fact ID - OR - by ExtractTag, FiscalYear, & FiscalPeriod.", Category = "Mivevia")]
        public static object MiveviaNonXBRLFactID(
            [ExcelArgument(Name = "FactID", Description = "Mivevia fact id")] int factID,
            [ExcelArgument(Name = "ExtractTag", Description = "Unique tag for this concept as assigned by Mivevia, eg. \"RevenuChang_PCT\"")]
            string extractTag = null,
            [ExcelArgument(Name = "FiscalYear", Description = "Fiscal year, eg. 2011")]
            short fiscalYear = 0,
            [ExcelArgument(Name = "FiscalPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")]
            string fiscalPeriod = null)
        {
            try
            {
                // This is the only call that passes a fact ID to GetData. Any exception is
                // swallowed and the function returns null instead of a message.
                return GetData(CBfunctionType.NonXBRLFactID, extractTag, null, fiscalYear, fiscalPeriod, factID);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The three flags pick one of eight date request types. For example, UseCalendarPeriods
        /// false, GetEndDate true and IsNumericTag false select XBRLTextTagFiscalPeriodEndDate.
        /// </summary>
        [ExcelFunction(Name = "MiveviaXBRLTagDate", Description = "Get date from XBRL tag.", Category = "Mivevia")]
        public static object MiveviaXBRLTagDate(
            [ExcelArgument(Name = "tag", Description = "XBRL tag, eg. \"SalesRevenueNet\"")] string tag,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "Year", Description = "Year, eg. 2011")] short Year,
            [ExcelArgument(Name = "Period", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string Period,
            [ExcelArgument(Name = "UseCalendarPeriods", Description = "Use calendar periods (or fiscal periods)?")] bool UseCalendarPeriods,
            [ExcelArgument(Name = "GetEndDate", Description = "Get end date (or start date)")] bool GetEndDate,
            [ExcelArgument(Name = "IsNumericTag", Description = "This XBRL tag is numeric (or textual)")] bool IsNumericTag)
        {
            try
            {
                CBfunctionType ft;
                // The outer branch picks calendar or fiscal types, the middle one end or start
                // date, the inner one numeric or text tag.
                if (UseCalendarPeriods)
                {
                    if (GetEndDate)
                    {
                        if (IsNumericTag)
                        {
                            ft = CBfunctionType.XBRLTagEndDate;
                        }
                        else
                        {
                            ft = CBfunctionType.XBRLTextTagEndDate;
                        }
                    }
                    else if (IsNumericTag)
                    {
                        ft = CBfunctionType.XBRLTagStartDate;
                    }
                    else
                    {
                        ft = CBfunctionType.XBRLTextTagStartDate;
                    }
                }
                else
                {
                    if (GetEndDate)
                    {
                        if (IsNumericTag)
                        {
                            ft = CBfunctionType.XBRLTagFiscalPeriodEndDate;
                        }
                        else
                        {
                            ft = CBfunctionType.XBRLTextTagFiscalPeriodEndDate;
                        }
                    }
                    else if (IsNumericTag)
                    {
                        ft = CBfunctionType.XBRLTagFiscalPeriodStartDate;
                    }
                    else
                    {
                        ft = CBfunctionType.XBRLTextTagFiscalPeriodStartDate;
                    }
                }
                // Year and Period go through unchanged; only the request type carries the three
                // flags.
                return GetData(ft, tag, ticker, Year, Period);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Has no try block because GetData catches its own exceptions and returns ErrorString.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDisclosureText", Description = "Get the text of disclosure.  www.disclosures.example/disclosure_list", Category = "Mivevia")]
        public static object MiveviaDisclosureText(
            [ExcelArgument(Name = "DisclosureName", Description = "Disclosure Identifier, ex. \"ManagementsDiscussionAndAnalysis\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "calendarYear", Description = "Standardized year, eg. 2011")] short calendarYear,
            [ExcelArgument(Name = "calendarPeriod", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string calendarPeriod)
        {
            // A batch size of 5 replaces the default GetDataFromServer.MaxBatchSize for this
            // request's QueueItem. BatchSize is not part of the cache key.
            return GetData(CBfunctionType.DisclosureText, metric, ticker, calendarYear, calendarPeriod, batchSize: 5);
        }

        /// <summary>
        /// The parameters keep the names calendarYear and calendarPeriod but hold the fiscal year
        /// and period. Only the request type, DisclosureTextFiscalPeriod, separates this function
        /// from MiveviaDisclosureText.
        /// </summary>
        [ExcelFunction(Name = "MiveviaDisclosureTextFiscalPeriod", Description = "Get the text of disclosure.  www.disclosures.example/disclosure_list", Category = "Mivevia")]
        public static object MiveviaDisclosureTextFiscalPeriod(
            [ExcelArgument(Name = "DisclosureName", Description = "Disclosure Identifier, ex. \"ManagementsDiscussionAndAnalysis\"")] string metric,
            [ExcelArgument(Name = "ticker", Description = "Ticker or CIK code, eg. \"msft\"")] string ticker,
            [ExcelArgument(Name = "fiscalyear", Description = "fiscal year, eg. 2011")] short calendarYear,
            [ExcelArgument(Name = "fiscalYear", Description = "\"Y\", \"Q1\", \"Q2\", \"Q3\", \"Q4\" or 0, 1, 2, 3, 4")] string calendarPeriod)
        {
            return GetData(CBfunctionType.DisclosureTextFiscalPeriod, metric, ticker, calendarYear, calendarPeriod, batchSize: 5);
        }

        /// <summary>
        /// Closing price for one ticker on one date from IEX Cloud; the calling cell is also
        /// reformatted as two-decimal USD currency.
        /// </summary>
        [ExcelFunction(Description = "Share prices from IEX", Name = "MiveviaIEXPrice", Category = "Mivevia")]
        public static async Task<object> IEXSharePricesAsync(
           [ExcelArgument(Name = "ticker", Description = "Ticker, ie msft")] string ticker,
           [ExcelArgument(Name = "date", Description = "Date, ie \"1/21/2015\"")] DateTime date)
        {
            // The format and the range are read before the first await, while the call still runs
            // inside Excel's calculation of this cell, because both use xlfCaller.
            var cellCurrentFormat = CellCurrentFormat;
            Range cellRange = CellRange;

            // A new client per call, built from the public key in the settings and disposed in the
            // finally block whatever the outcome.
            IEXCloudClient iexCloudClient = new IEXCloudClient(Properties.Settings.Default.IEXPublicKey, "", false, false, default(APIVersion));
            try
            {
                var chartRange = default(ChartRange);
                // The query asks for one exact date, written as yyyyMMdd, so 1/21/2015 becomes
                // "20150121". chartByDay is set to true.
                QueryStringBuilder qsb = new QueryStringBuilder();
                qsb.Add("chartByDay", true);
                qsb.Add("exactDate", date.ToString("yyyyMMdd"));

                var historicalprices = await iexCloudClient.StockPrices.HistoricalPriceAsync(ticker, chartRange, qsb);
                // A service error is only logged, and the cell shows ErrorString.
                if (historicalprices.ErrorMessage != null)
                {
                    LogDisplay.RecordLine(historicalprices.ErrorMessage);
                    return ErrorString;
                }
                // No rows for the date gives #N/A, and the cell format is left untouched.
                if (historicalprices.Data.Count() == 0)
                {
                    return ExcelError.ExcelErrorNA;
                }
                // Formatting.CellFormat derives the new format from the lowercased current one.
                // The first returned row's close is the cell value.
                cellRange.NumberFormat = Formatting.CellFormat(FormatType.twoDecimalPointsCurrency, cellCurrentFormat, "USD");
                return historicalprices.Data.ToList()[0].close;
            }
            finally
            {
                if (iexCloudClient != null) iexCloudClient.Dispose();
            }
        }

        /// <summary>
        /// Shared path for every data function. It checks the cache, then starts or joins an
        /// observed request and maps the result to a cell value. The default batch size is
        /// GetDataFromServer.MaxBatchSize.
        /// </summary>
        static object GetData(CBfunctionType functionType, string metric = null, string companyIdentifier = null,
            short? year = null, string period = null, int? factID = null, StatementTypes? statementType = null, int batchSize = GetDataFromServer.MaxBatchSize)
        {
            try
            {
                // The item carries every request argument and the calling cell from xlfCaller;
                // StatementType, BatchSize and UDFCell are set after construction.
                var batchItem = new QueueItem(functionType, metric, companyIdentifier, year, period, factID)
                {
                    StatementType = statementType,
                    BatchSize = batchSize,
                    UDFCell = XlCall.Excel(XlCall.xlfCaller) as ExcelReference
                };

                // A missing year becomes an empty string in the key. BatchSize and UDFCell are
                // left out of the key, so the same request from two cells finds the same entry.
                var cacheKey = QueueItem.Cachekey(functionType, metric, companyIdentifier, year.HasValue ? year.ToString() : "", period, factID, statementType);

                // A cached APIObject is returned at once and nothing is queued.
                if (cache[cacheKey] is APIObject value)
                {
                    return value.ValueForCell;
                }
                // Observe identifies the request by the request type's name plus these values;
                // batchSize is not among them.
                List<object> parameters = new List<object>() { metric, companyIdentifier, year, period, factID, statementType };
                // The factory runs only when Observe has no observable for this key, and only then
                // is the item added to the server queue.
                object result = ExcelAsyncUtil.Observe(functionType.ToString(), parameters.ToArray(), () => SyneDex.GetDataFromServer.AddToQueue(batchItem).ToExcelObservable());
                // APIObject gives its ValueForCell, and null becomes #N/A. #N/A and "getting data"
                // both become ExcelErrorGettingData, so a pending request shows the getting-data
                // error. Any other value passes through unchanged.
                if (result is APIObject o)
                {
                    return o.ValueForCell;
                }
                else if (result == null) return ExcelError.ExcelErrorNA;
                else if (result is ExcelError error && (error == ExcelError.ExcelErrorNA || error == ExcelError.ExcelErrorGettingData)) return ExcelError.ExcelErrorGettingData;

                return result;
            }
            catch (Exception e)
            {
                // Any exception, including one from building the item or the key, is logged with
                // its stack trace and shows as ErrorString.
                LogDisplay.RecordLine("ERROR getData: " + e.Message + e.StackTrace);
                return ErrorString;
            }
        }
        /// <summary>
        /// Lowercased text of the calling cell's number format, e.g. "General" becomes "general".
        /// </summary>
        static string CellCurrentFormat { get => CellRange.NumberFormat.ToString().ToLower(); }
        /// <summary>
        /// Interop Range for the cell whose formula is being calculated, found through the sheet
        /// name Excel reports for the caller.
        /// </summary>
        static Range CellRange
        {
            get
            {
                ExcelReference caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                Application xlApp = ExcelDnaUtil.Application as Application;

                // xlSheetNm returns the workbook and sheet together in the form
                // "[Book1.xlsx]Sheet1".
                var sheetName = (string)XlCall.Excel(XlCall.xlSheetNm, caller);
                int idx = sheetName.LastIndexOf(']');
                // For "[Book1.xlsx]Sheet1" the last ']' is at index 11, so Substring(1, 10) gives
                // "Book1.xlsx" and Substring(12) gives "Sheet1".
                Worksheet xlSheet = (Worksheet)xlApp.Workbooks[sheetName.Substring(1, idx - 1)].Sheets[sheetName.Substring(idx + 1)];
                // ExcelReference rows and columns count from 0 and Interop Cells from 1, hence the
                // +1 on both.
                var col = caller.ColumnLast + 1;
                var row = caller.RowLast + 1;

                return xlSheet?.Cells[row, col];
            }
        }
    }


}
