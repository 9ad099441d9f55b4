// Stand-in for the Mivevia web API and IEX price API (they cannot be had here): computes each answer from the
// request and data.json (through Store). What the data does not hold comes back with no value.
using System.Text.Json;

namespace MiveviaServer;

/// <summary>One answer of api/NormalizedAPIBatch (the add-in's APIObject).</summary>
public sealed record ApiValue(object value, string formatType, string unitOfMeasure, bool isPreliminary, string traceID)
{
    public static readonly ApiValue None = new(null, "Number", null, false, null);
}

/// <summary>One request of api/NormalizedAPIBatch (the add-in's QueueItem).</summary>
public sealed record BatchItem(string Metric, string Ticker, int? Year, string Period, int? FactId, string StatementType, string Datatype)
{
    static readonly string[] StatementTypes = { "IncomeStatement", "BalanceSheet", "CashFlow" };

    public static BatchItem From(JsonElement e)
    {
        JsonElement? Get(string name) => e.ValueKind == JsonValueKind.Object
            ? e.EnumerateObject().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;
        string Str(string name) => Get(name) is { } v && v.ValueKind != JsonValueKind.Null ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
        int? Int(string name) => int.TryParse(Str(name), out var n) ? n : null;
        var statement = Str("statementType");
        if (int.TryParse(statement, out var index)) statement = index >= 0 && index < StatementTypes.Length ? StatementTypes[index] : null;
        return new BatchItem(Str("metric"), Str("ticker"), Int("Year"), Str("Period"), Int("factID"), statement, Str("datatype"));
    }
}

public sealed class Compute
{
    readonly Store store;
    public Compute(Store store) => this.store = store;
    static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    // ---------------- worksheet functions ----------------

    public ApiValue Resolve(BatchItem q)
    {
        var type = q.Datatype switch
        {
            "NormalizedData" => "CalendarMetric", "NormalizedDataFiscalPeriod" => "FiscalPeriodMetric",
            "NormalizedDataPIT" => "CalendarMetricPIT", "NormalizedDataFiscalPeriodPIT" => "FiscalPeriodMetricPIT", var t => t ?? "",
        };
        if (type == "NonXBRLFactID") return NonXbrl(q);
        var c = store.Company(q.Ticker);
        if (c == null) return ApiValue.None;
        if (Same(q.Metric, "entity_name")) return new ApiValue(c.Name, "text", null, false, null);
        bool pit = type.EndsWith("PIT");
        Func<int, string, ApiValue> at = type switch
        {
            "CalendarMetric" or "FiscalPeriodMetric" or "CalendarMetricPIT" or "FiscalPeriodMetricPIT" => (fy, fp) => MetricValue(c, q.Metric, fy, fp, pit, 0),
            "XBRLTag" or "XBRLTagFiscalPeriod" or "XBRLTagPIT" or "XBRLTagFiscalPeriodPIT" => (fy, fp) => TagValue(c, q.Metric, fy, fp, pit, q.StatementType),
            "XBRLTextTag" or "XBRLTextTagFiscalPeriod" => (fy, fp) => TagValue(c, q.Metric, fy, fp, false, null),
            "DisclosureText" or "DisclosureTextFiscalPeriod" => (fy, fp) => Disclosure(c, q.Metric, fy, fp),
            _ when type.EndsWith("StartDate") || type.EndsWith("EndDate") => (fy, fp) => DateValue(c, q.Metric, fy, fp, type.EndsWith("EndDate")),
            _ => null,
        };
        return at == null ? ApiValue.None : AtPeriod(c, q.Year, q.Period, type.Contains("FiscalPeriod"), at);
    }

    /// <summary>Evaluates at the fiscal period the arguments name (a calendar period maps to the fiscal period ending in it).</summary>
    ApiValue AtPeriod(Company c, int? year, string period, bool fiscal, Func<int, string, ApiValue> at)
    {
        var fp = Periods.Normalize(period);
        if (fp is "MRY" or "MRQ")
        {
            var recent = store.Facts.Where(f => f.Company == c && (fp == "MRY" ? f.FiscalPeriod == "Y" : f.FiscalPeriod.StartsWith('Q')))
                .Select(f => (f.FiscalYear, f.FiscalPeriod)).Distinct().OrderByDescending(p => Periods.End(c, p.FiscalYear, p.FiscalPeriod));
            return recent.Select(p => at(p.FiscalYear, p.FiscalPeriod)).FirstOrDefault(v => v.value != null) ?? ApiValue.None;
        }
        if (fp == null || year is not int y || y == 0) return ApiValue.None;
        if (!fiscal)
        {
            if (Periods.FromCalendar(c, y, fp) is not { } mapped) return ApiValue.None;
            (y, fp) = mapped;
        }
        return at(y, fp);
    }

    static ApiValue FromFact(Fact f, bool originallyReported, bool negate = false)
    {
        object value = f.IsText ? f.Text : f.ValueAsOf(originallyReported) is decimal v ? (negate ? -v : v) : null;
        return new ApiValue(value, f.Def?.FormatType ?? (f.IsText ? "text" : "Number"), f.Def?.Unit, f.Preliminary, f.Id.ToString());
    }

    ApiValue MetricValue(Company c, string metric, int fy, string fp, bool pit, int depth)
    {
        var m = store.Metric(metric);
        if (m == null || depth > 4) return ApiValue.None;
        if (m.Ratio is { Count: 2 })
        {
            var (num, den) = (MetricValue(c, m.Ratio[0], fy, fp, pit, depth + 1), MetricValue(c, m.Ratio[1], fy, fp, pit, depth + 1));
            return num.value is decimal a && den.value is decimal b && b != 0
                ? new ApiValue(Math.Round(a / b, 6), "percent", "pure", num.isPreliminary || den.isPreliminary, null)
                : ApiValue.None;
        }
        var fact = m.Tags.Select(t => store.FindFact(c, t, Array.Empty<string>(), fy, fp)).FirstOrDefault(f => f != null);
        return fact == null ? ApiValue.None : FromFact(fact, pit);
    }

    /// <summary>"Tag:Member1:Member2" (or with commas) into the tag and its sorted members.</summary>
    public static (string Tag, string[] Members) ParseTag(string spec)
    {
        var parts = (spec ?? "").Split(':', ',');
        return (parts[0].Trim(), Store.Sorted(parts.Skip(1)));
    }

    ApiValue TagValue(Company c, string spec, int fy, string fp, bool pit, string statementType)
    {
        var (tag, members) = ParseTag(spec);
        var fact = store.FindFact(c, tag, members, fy, fp);
        if (fact == null) return ApiValue.None;
        bool negate = false;
        if (!string.IsNullOrWhiteSpace(statementType))
        {
            // the fact as presented in that statement, its sign corrected where the statement negates the line
            var line = store.Statement(c, statementType)?.Lines.FirstOrDefault(l => !l.Abstract && Same(l.LocalName, tag)
                && l.Members.SequenceEqual(members, StringComparer.OrdinalIgnoreCase));
            if (line == null) return ApiValue.None;
            negate = line.Negated;
        }
        return FromFact(fact, pit, negate);
    }

    ApiValue DateValue(Company c, string spec, int fy, string fp, bool end)
    {
        var (tag, members) = ParseTag(spec);
        var fact = store.FindFact(c, tag, members, fy, fp);
        return fact == null ? ApiValue.None
            : new ApiValue((end ? fact.End : fact.Start).ToString("yyyy-MM-dd"), "date", null, fact.Preliminary, fact.Id.ToString());
    }

    /// <summary>A disclosure by document type name (or long name), or by its text-block tag.</summary>
    ApiValue Disclosure(Company c, string name, int fy, string fp)
    {
        var docType = store.Data.DocumentTypes.Values.SelectMany(g => g).FirstOrDefault(d => Same(d.Name, name) || Same(d.LongName, name));
        var tags = docType?.Tags ?? new List<string> { name };
        var fact = tags.Select(t => store.FindFact(c, t, Array.Empty<string>(), fy, fp)).FirstOrDefault(f => f != null && f.IsText);
        return fact == null ? ApiValue.None : FromFact(fact, false);
    }

    /// <summary>A press-release fact by id, or (no id) by extract tag, fiscal year and period.</summary>
    ApiValue NonXbrl(BatchItem q)
    {
        PrFact f = null;
        if (q.FactId is int id && id != 0) store.PrFactsById.TryGetValue(id, out f);
        else if (q.Year is int y && y != 0 && Periods.Normalize(q.Period) is { } fp)
        {
            var c = store.Company(q.Ticker);
            f = store.PrFacts.FirstOrDefault(p => Same(p.Row.Tag, q.Metric) && p.Column.FiscalYear == y
                && Periods.Normalize(p.Column.FiscalPeriod) == fp && (c == null || Same(p.Table.Company, c.Ticker)));
        }
        return f == null ? ApiValue.None : new ApiValue(f.Value, f.Row.FormatType, f.Row.Unit, false, f.Id.ToString());
    }

    // ---------------- statements ----------------

    static readonly Dictionary<string, string[]> PeriodTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["annual"] = new[] { "Y" },
        ["quarterly"] = new[] { "Q1", "Q2", "Q3", "Q4" },
        ["cumulative"] = new[] { "Q1", "1H", "3QCUM", "Y" },
        ["combined"] = new[] { "Q1", "Q2", "Q3", "Q4", "Y" },
    };

    public static string[] PeriodsOf(string periodType) => PeriodTypes.TryGetValue(periodType ?? "annual", out var p) ? p : null;

    /// <summary>The (fiscal year, period) columns for which the data holds a fact of the statement, oldest first.</summary>
    public List<(int Year, string Period)> Columns(Statement s, IEnumerable<string> periods)
    {
        var lines = s.Lines.Where(l => !l.Abstract).ToList();
        var years = lines.SelectMany(l => store.FactsOf(s.Company, l.LocalName, l.Members)).Select(f => f.FiscalYear).Distinct();
        return years.SelectMany(y => periods.Select(p => (Year: y, Period: p)))
            .Where(col => lines.Any(l => store.FindFact(s.Company, l.LocalName, l.Members, col.Year, col.Period) != null))
            .OrderBy(col => Periods.End(s.Company, col.Year, col.Period)).ThenBy(col => Periods.Months(col.Period))
            .ToList();
    }

    /// <summary>The default span: the two most recent annual and the four most recent other columns.</summary>
    public static List<(int Year, string Period)> DefaultSpan(List<(int Year, string Period)> columns)
    {
        var annual = columns.Where(c => c.Period == "Y").TakeLast(2);
        var other = columns.Where(c => c.Period != "Y").TakeLast(4);
        return columns.Where(c => annual.Contains(c) || other.Contains(c)).ToList();
    }

    public IResult FaceStatement(string companyIdentifier, string statementType, string periodType, bool allPeriods, bool descending, bool pointInTime)
    {
        var c = store.Company(companyIdentifier);
        if (c == null) return Results.Json(new { message = $"Company not found: {companyIdentifier}" }, statusCode: 404);
        var s = store.Statement(c, statementType);
        if (s == null) return Results.Json(new { message = $"No statement {statementType} for {c.Ticker}" }, statusCode: 404);
        var periods = PeriodsOf(periodType);
        if (periods == null) return Results.Json(new { message = $"Unknown periodType {periodType}: annual, quarterly, cumulative or combined" }, statusCode: 400);
        var columns = Columns(s, periods);
        if (!allPeriods) columns = DefaultSpan(columns);
        if (descending) columns.Reverse();
        return Results.Json(new
        {
            entityName = c.Name,
            name = s.Name,
            columns = columns.Select(col =>
            {
                var filing = store.FilingFor(c, col.Year, col.Period);
                return new
                {
                    fiscalYear = col.Year,
                    fiscalPeriod = Periods.Display(col.Period, col.Year),
                    fiscalPeriodPeriod = Periods.Argument(col.Period),
                    periodStart = Periods.Start(c, col.Year, col.Period).ToString("yyyy-MM-dd"),
                    periodEnd = Periods.End(c, col.Year, col.Period).ToString("yyyy-MM-dd"),
                    preliminary = filing?.Preliminary == true,
                    secLinks = filing == null ? new object[0] : new object[] { new { link = filing.Url, documentType = filing.Form } },
                };
            }),
            lineItems = s.Lines.Select(line => new
            {
                label = line.Label,
                localName = line.LocalName,
                @abstract = line.Abstract,
                treeDepth = line.Depth,
                subtotal = line.Subtotal,
                facts = columns.Select(col =>
                {
                    var f = line.Abstract ? null : store.FindFact(c, line.LocalName, line.Members, col.Year, col.Period);
                    var def = f?.Def ?? store.Tag(line.LocalName);
                    return new
                    {
                        factID = f?.Id ?? 0,
                        value = f == null || f.IsText ? null : f.ValueAsOf(pointInTime),
                        text = f?.Text,
                        formatType = def?.FormatType ?? "Number",
                        unitOfMeasure = def?.Unit,
                        localName = line.Abstract ? null : line.LocalName,
                        dimensionMembers = line.Members.Length > 0 ? line.Members : null,
                        negatedLabel = line.Negated,
                        isRevision = f?.IsRevised == true,
                    };
                }),
            }),
        });
    }

    // ---------------- filing links and fact information ----------------

    public string FilingLinkForFormula(string metric, string cid, string year, string period, bool useFiscalPeriod)
    {
        int? y = int.TryParse(year, out var n) ? n : null;
        var c = store.Company(cid);
        if (c == null)
        {
            // a press-release fact's extract tag (MiveviaNonXBRLFactID cells carry no company)
            var fp = Periods.Normalize(period);
            var pr = store.PrFacts.Where(p => Same(p.Row.Tag, metric) && (y is null or 0 || p.Column.FiscalYear == y)
                    && (fp == null || Periods.Normalize(p.Column.FiscalPeriod) == fp))
                .OrderByDescending(p => p.Release).FirstOrDefault();
            return pr != null ? store.PressReleaseUrl(pr) : $"Filing not found for {metric}";
        }
        var datatype = store.Metric(metric) != null ? "CalendarMetric" : "XBRLTag";
        if (useFiscalPeriod) datatype = datatype == "XBRLTag" ? "XBRLTagFiscalPeriod" : "FiscalPeriodMetric";
        var value = Resolve(new BatchItem(metric, cid, y, period, null, null, datatype));
        return FilingLinkForFact(value.traceID, $"{metric} {cid} {year} {period}");
    }

    public string FilingLinkForFact(string factId, string what = null)
    {
        if (int.TryParse(factId, out var id))
        {
            if (store.FactsById.TryGetValue(id, out var f) && f.Filing != null) return f.Filing.Url;
            if (store.PrFactsById.TryGetValue(id, out var pr)) return store.PressReleaseUrl(pr);
        }
        return $"Filing not found for {what ?? "fact " + factId}";
    }

    public object TagForFactId(int factId) => store.FactsById.TryGetValue(factId, out var f)
        ? new
        {
            fiscal_period = Periods.Argument(f.FiscalPeriod),
            fiscal_year = f.FiscalYear,
            members = string.Join(",", f.Members),
            local_name = f.Tag,
            ticker = f.Company.Ticker,
            format_type = f.Def?.FormatType ?? (f.IsText ? "text" : "Number"),
        }
        : null;

    public static object NonXbrlTagInfo(PrFact f) => new
    {
        excelFormula = $"=MiveviaNonXBRLFactID({f.Id}, \"{f.Row.Tag}\")",
        label = f.Row.Label,
        fiscalPeriod = Periods.Label(Periods.Normalize(f.Column.FiscalPeriod)),
        fiscalYear = f.Column.FiscalYear,
        indentLevel = f.Row.Indent,
    };

    /// <summary>All facts of a press-release table column, top to bottom.</summary>
    public IEnumerable<object> NonXbrlColumn(PrFact f) =>
        store.PrFacts.Where(p => p.Table == f.Table && p.Column == f.Column).OrderBy(p => p.RowIndex).Select(NonXbrlTagInfo);

    // ---------------- next period of a press-release table ----------------

    public object NextPeriod(IReadOnlyCollection<int> factIds)
    {
        var rows = new List<object>();
        bool insertLeft = false;
        var given = factIds.Select(id => store.PrFactsById.GetValueOrDefault(id)).Where(f => f != null).ToList();
        foreach (var group in given.GroupBy(f => f.Table))
        {
            var table = group.Key;
            insertLeft = table.InsertLeft;
            int earlier = group.Max(f => f.Release), next = earlier + 1;
            if (next >= table.Releases.Count) continue;
            List<PrFact> Facts(int row, int release) => store.PrFacts.Where(p => p.Table == table && p.RowIndex == row && p.Release == release).ToList();
            var selected = Enumerable.Range(0, table.Rows.Count).Select(r => Facts(r, earlier).Any(p => factIds.Contains(p.Id))).ToArray();
            bool? previousSelected = null;   // the nearest earlier row that the earlier period holds
            for (int r = 0; r < table.Rows.Count; r++)
            {
                var (before, after) = (Facts(r, earlier), Facts(r, next));
                bool inserted = before.Count == 0 && after.Count > 0;
                if (before.Count > 0) previousSelected = selected[r];
                bool include = inserted
                    ? previousSelected ?? Enumerable.Range(r, table.Rows.Count - r).Where(i => Facts(i, earlier).Count > 0).Select(i => selected[i]).FirstOrDefault()
                    : selected[r];
                if (!include) continue;
                rows.Add(new
                {
                    table_id = table.TableId,
                    inserted_row = inserted,
                    row_label = table.Rows[r].Label,
                    pp_fact_ids = before.Select(p => p.Id).ToArray(),
                    newFilingFacts = after.Select(p => new
                    {
                        fact_id = p.Id,
                        extract_tag = p.Row.Tag,
                        fiscal_period = Periods.Label(Periods.Normalize(p.Column.FiscalPeriod)),
                        fiscal_year = p.Column.FiscalYear,
                        column_label_short = p.Column.Short,
                    }).ToArray(),
                });
            }
        }
        return new { rows, options = new { insert_left = insertLeft } };
    }

    // ---------------- companies ----------------

    public static object CompanyJson(Company c) => new { entity_name = c.Name, ticker = c.Ticker, sic_code = c.SicCode };
}
