/*
 * Data shapes exchanged with the add-in's web service and its web page, read and written through
 * Json.NET. The DataContract and DataMember attributes let only marked members take part and give
 * each its JSON key, so C# names may differ from the wire names. CBfunctionType also names the
 * kinds of worksheet function, and Utilities tests ranges of it, so its member order matters.
 * FormatType drives the cell formats in Formatting, APIObject turns a returned value into
 * something a cell can hold, and WebMessage carries what the page posts.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace SyneDex
{
    /// <summary>
    /// Members are numbered by position from 0, and ParseFormula checks the range XBRLTag (4) to
    /// XBRLTextTagFiscalPeriod (9), so adding or moving a member changes which kinds it treats as
    /// XBRL tags.
    /// </summary>
    public enum CBfunctionType
    {
        CalendarMetric,
        FiscalPeriodMetric,
        CalendarMetricPIT,
        FiscalPeriodMetricPIT,
        XBRLTag,
        XBRLTagFiscalPeriod,
        XBRLTagPIT,
        XBRLTagFiscalPeriodPIT,
        XBRLTextTag,
        XBRLTextTagFiscalPeriod,
        XBRLTagStartDate,
        XBRLTagEndDate,
        XBRLTextTagStartDate,
        XBRLTextTagEndDate,
        XBRLTagFiscalPeriodStartDate,
        XBRLTagFiscalPeriodEndDate,
        XBRLTextTagFiscalPeriodStartDate,
        XBRLTextTagFiscalPeriodEndDate,
        DisclosureText,
        DisclosureTextFiscalPeriod,
        NonXBRLFactID,
        /// <summary>
        /// These four are aliases with the values 0 to 3, so NormalizedData equals CalendarMetric
        /// and so on; turning one of these values into text may give either name.
        /// </summary>
        NormalizedData = CalendarMetric,
        NormalizedDataFiscalPeriod = FiscalPeriodMetric,
        NormalizedDataPIT = CalendarMetricPIT,
        NormalizedDataFiscalPeriodPIT = FiscalPeriodMetricPIT
    }

    /// <summary>
    /// ParseFormula reads these from formula text by name, ignoring case.
    /// </summary>
    public enum StatementTypes
    {
        IncomeStatement,
        BalanceSheet,
        CashFlow
    }

    /// <summary>
    /// Json.NET reads these from a number by position or from the name; Formatting gives text the
    /// General format.
    /// </summary>
    public enum FormatType
    {
        Number,
        twoDecimalPointsCurrency,
        percent,
        perShare,
        text,
        date
    }

    [DataContract]
    public class APIObject
    {
        [DataMember(Name = "value")]
        public object Value { get; set; }

        [DataMember(Name = "formatType")]
        public FormatType FormatType { get; set; }

        [DataMember(Name = "unitOfMeasure")]
        public string UnitOfMeasure { get; set; }

        [DataMember(Name = "isPreliminary")]
        public bool IsPreliminary { get; set; }

        [DataMember(Name = "traceID")]
        public string TraceID { get; set; }

        public object ValueForCell
        {
            get
            {
                if (Value == null)
                    return ExcelError.ExcelErrorNA;
                if (FormatType == FormatType.date && DateTime.TryParse(Value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return date.ToOADate();
                if (Value is string text)
                    return text;
                return Convert.ToDouble(Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Value, type and unit for logs and the debugger, such as 12.5 (perShare USD).
        /// </summary>
        public override string ToString() => $"{Value} ({FormatType} {UnitOfMeasure})";
    }

    [DataContract]
    public class MetricDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "metric")]
        public string Metric { get; set; }
    }

    [DataContract]
    public class AsReportedStatement
    {
        [DataMember(Name = "entityName")]
        public string EntityName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "columns")]
        public IEnumerable<StatementColumn> Columns { get; set; }

        [DataMember(Name = "lineItems")]
        public IEnumerable<StatementLineItem> LineItems { get; set; }
    }

    [DataContract]
    public class StatementColumn
    {
        [DataMember(Name = "fiscalYear")]
        public int FiscalYear { get; set; }

        [DataMember(Name = "fiscalPeriod")]
        public string FiscalPeriod { get; set; }

        [DataMember(Name = "fiscalPeriodPeriod")]
        public string FiscalPeriodPeriod { get; set; }

        [DataMember(Name = "periodStart")]
        public string PeriodStart { get; set; }

        [DataMember(Name = "periodEnd")]
        public string PeriodEnd { get; set; }

        [DataMember(Name = "preliminary")]
        public bool preliminary { get; set; }

        [DataMember(Name = "secLinks")]
        public IEnumerable<SECLink> secLinks { get; set; }
    }

    [DataContract]
    public class SECLink
    {
        [DataMember(Name = "link")]
        public string link { get; set; }

        [DataMember(Name = "documentType")]
        public string documentType { get; set; }
    }

    [DataContract]
    public class StatementLineItem
    {
        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "localName")]
        public string LocalName { get; set; }

        [DataMember(Name = "abstract")]
        public bool Abstract { get; set; }

        [DataMember(Name = "treeDepth")]
        public int TreeDepth { get; set; }

        [DataMember(Name = "subtotal")]
        public bool Subtotal { get; set; }

        [DataMember(Name = "facts")]
        public IEnumerable<StatementFact> Facts { get; set; }
    }

    [DataContract]
    public class StatementFact
    {
        [DataMember(Name = "factID")]
        public int FactID { get; set; }

        /// <summary>
        /// The JSON key value fills EffectiveValue and the key text fills FactValue; a missing
        /// value stays null rather than 0.
        /// </summary>
        [DataMember(Name = "value")]
        public decimal? EffectiveValue { get; set; }

        [DataMember(Name = "text")]
        public object FactValue { get; set; }

        [DataMember(Name = "formatType")]
        public FormatType FormatType { get; set; }

        [DataMember(Name = "unitOfMeasure")]
        public string UnitOfMeasure { get; set; }

        [DataMember(Name = "localName")]
        public string LocalName { get; set; }

        [DataMember(Name = "dimensionMembers")]
        public IEnumerable<string> DimensionMembers { get; set; }

        [DataMember(Name = "negatedLabel")]
        public bool NegatedLabel { get; set; }

        [DataMember(Name = "isRevision")]
        public bool IsRevision { get; set; }
    }

    [DataContract]
    public class NonXBRLTagInfo
    {
        [DataMember(Name = "excelFormula")]
        public string ExcelFormula { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "fiscalPeriod")]
        public string FiscalPeriod { get; set; }

        [DataMember(Name = "fiscalYear")]
        public int FiscalYear { get; set; }

        [DataMember(Name = "indentLevel")]
        public int IndentLevel { get; set; }
    }

    [DataContract]
    public class PRMerge
    {
        /// <summary>
        /// No Name is given here, so the JSON keys are the member names as written: rows, options,
        /// insert_left and the PRMergeRow and PRMergeFact fields.
        /// </summary>
        [DataMember]
        public List<PRMergeRow> rows { get; set; }

        [DataMember]
        public PRMergeOptions options { get; set; }
    }

    [DataContract]
    public class PRMergeOptions
    {
        [DataMember]
        public bool insert_left { get; set; }
    }

    [DataContract]
    public class PRMergeRow
    {
        [DataMember]
        public int table_id { get; set; }

        [DataMember]
        public bool inserted_row { get; set; }

        [DataMember]
        public string row_label { get; set; }

        [DataMember]
        public int[] pp_fact_ids { get; set; }

        [DataMember]
        public PRMergeFact[] newFilingFacts { get; set; }

        /// <summary>
        /// Not a DataMember, so Json.NET neither writes it nor fills it; it stays null until code
        /// sets it.
        /// </summary>
        internal Microsoft.Office.Interop.Excel.Range cell;

        public string Label() => row_label;

        /// <summary>
        /// A missing pp_fact_ids gives an empty sequence, so callers need no null check.
        /// </summary>
        public IEnumerable<int> PPFactIds() => pp_fact_ids ?? Enumerable.Empty<int>();
    }

    [DataContract]
    public class PRMergeFact
    {
        [DataMember]
        public int fact_id { get; set; }

        [DataMember]
        public string extract_tag { get; set; }

        [DataMember]
        public string fiscal_period { get; set; }

        /// <summary>
        /// Nullable so a fact without a year keeps null instead of 0.
        /// </summary>
        [DataMember]
        public int? fiscal_year { get; set; }

        [DataMember]
        public string column_label_short { get; set; }
    }

    /// <summary>
    /// The kind of message the page posts, read by name or by number.
    /// </summary>
    public enum Function
    {
        MetricSelected,
        PeerGroupSelected,
        DoneChoosingCompanies,
        ShowMetricReportersCounts
    }

    /// <summary>
    /// Filled in WebView.InitializeAsync from the JSON the page posts; members the message lacks
    /// keep their defaults, so Metric and EntityIDs may be null.
    /// </summary>
    [DataContract]
    public class WebMessage
    {
        [DataMember(Name = "function")]
        public Function Function { get; set; }

        [DataMember(Name = "metric")]
        public MetricDefinition Metric { get; set; }

        [DataMember(Name = "entityIDs")]
        public IEnumerable<int> EntityIDs { get; set; }
    }
}
