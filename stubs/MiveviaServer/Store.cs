// Stand-in for the Mivevia web API and IEX price API (they cannot be had here): the data it computes its answers
// from. Reads data.json and expands it into companies, XBRL facts (with their periods and filings), statements,
// press-release facts, users and prices, with the lookups the routes use.
using System.Text;
using System.Text.Json;

namespace MiveviaServer;

// ---- data.json as written ----
public sealed class DataFile
{
    public decimal ValueScale { get; set; } = 1;
    public List<string> PeriodOrder { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Company> Companies { get; set; } = new();
    public Dictionary<string, TagDef> Tags { get; set; } = new();
    public List<MetricDef> Metrics { get; set; } = new();
    public List<SeriesDef> Series { get; set; } = new();
    public Dictionary<string, decimal> OriginallyReported { get; set; } = new();
    public List<TextFactDef> TextFacts { get; set; } = new();
    public Dictionary<string, List<DocTypeDef>> DocumentTypes { get; set; } = new();
    public List<Filing> Filings { get; set; } = new();
    public List<StatementDef> Statements { get; set; } = new();
    public List<PrTable> PressReleaseTables { get; set; } = new();
    public Dictionary<string, Dictionary<string, decimal>> Prices { get; set; } = new();
}

public sealed class User { public string Name { get; set; } public string Password { get; set; } public List<PeerGroup> PeerGroups { get; set; } = new(); }
public sealed class PeerGroup { public string Name { get; set; } public List<string> Tickers { get; set; } = new(); }
public sealed class Company { public string Ticker { get; set; } public string Name { get; set; } public int EntityId { get; set; } public long Cik { get; set; } public int SicCode { get; set; } public int FiscalYearEndMonth { get; set; } = 12; }
public sealed class TagDef { public string Kind { get; set; } public string FormatType { get; set; } = "Number"; public string Unit { get; set; } public int PercentReporting { get; set; } public bool IsIfrs { get; set; } public bool IsIfrsGaap { get; set; } }
public sealed class MetricDef { public string Metric { get; set; } public string Name { get; set; } public string Group { get; set; } public List<string> Tags { get; set; } = new(); public List<string> Ratio { get; set; } }
public sealed class SeriesDef { public int Id { get; set; } public string Company { get; set; } public string Tag { get; set; } public List<string> Members { get; set; } = new(); public Dictionary<string, decimal?[]> Values { get; set; } = new(); }
public sealed class TextFactDef { public int Id { get; set; } public string Company { get; set; } public string Tag { get; set; } public int FiscalYear { get; set; } public string FiscalPeriod { get; set; } public string Text { get; set; } }
public sealed class DocTypeDef { public int Arcrole { get; set; } public string DocumentType { get; set; } public string LongName { get; set; } public string Name { get; set; } public List<string> Tags { get; set; } = new(); }
public sealed class StatementDef { public string Company { get; set; } public string Type { get; set; } public string Name { get; set; } public int NetworkId { get; set; } public List<JsonElement[]> Lines { get; set; } = new(); }
public sealed class PrTable { public int TableId { get; set; } public string Company { get; set; } public bool InsertLeft { get; set; } public List<PrRelease> Releases { get; set; } = new(); public List<PrRow> Rows { get; set; } = new(); }
public sealed class PrRelease { public string Accession { get; set; } public string Document { get; set; } public List<PrColumn> Columns { get; set; } = new(); }
public sealed class PrColumn { public int FiscalYear { get; set; } public string FiscalPeriod { get; set; } public string Short { get; set; } }
public sealed class PrRow { public string Label { get; set; } public string Tag { get; set; } public int Indent { get; set; } public string FormatType { get; set; } = "Number"; public string Unit { get; set; } public List<decimal[]> Facts { get; set; } = new(); }

public sealed class Filing
{
    public int Id { get; set; }
    public string Company { get; set; }
    public string Form { get; set; }
    public int FiscalYear { get; set; }
    public string FiscalPeriod { get; set; }
    public string Accession { get; set; }
    public string Document { get; set; }
    public bool Preliminary { get; set; }
    public string Url { get; set; }

    /// <summary>The periods whose facts this filing reports (a 10-K's fourth quarter is the year less the nine months).</summary>
    public IEnumerable<string> Covers => FiscalPeriod switch
    {
        "Y" => new[] { "Y", "Q4" }, "Q2" => new[] { "Q2", "1H" }, "Q3" => new[] { "Q3", "3QCUM" }, var p => new[] { p }
    };

    /// <summary>The periods its statements show as columns.</summary>
    public IEnumerable<string> Presents => Covers.Where(p => p != "Q4");
}

// ---- expanded model ----
public sealed class Fact
{
    public int Id;
    public Company Company;
    public string Tag;
    public string[] Members;           // sorted, empty for the undimensioned fact
    public TagDef Def;
    public int FiscalYear;
    public string FiscalPeriod;        // Y, Q1..Q4, 1H, 3QCUM
    public decimal? Value;             // latest
    public decimal? Original;          // first reported, where a later revision exists
    public string Text;
    public DateOnly Start, End;
    public Filing Filing;
    public bool IsText => Text != null;
    public bool IsRevised => Original.HasValue && Original != Value;
    public bool Preliminary => Filing?.Preliminary == true;
    public decimal? ValueAsOf(bool originallyReported) => originallyReported && Original.HasValue ? Original : Value;
}

public sealed class Line
{
    public string Label, LocalName;
    public string[] Members;
    public int Depth;
    public bool Abstract, Subtotal, Negated;
}

public sealed class Statement
{
    public Company Company;
    public string Type, Name;
    public int NetworkId;
    public List<Line> Lines;
}

public sealed class PrFact
{
    public int Id;
    public PrTable Table;
    public PrRow Row;
    public int RowIndex, Release;
    public PrColumn Column;
    public decimal Value;
}

public static class Periods
{
    /// <summary>Y, Q1..Q4, 1H, 3QCUM, MRY or MRQ from the forms a formula may use (Y/FY/0, Q1/1Q/1, …), else null.</summary>
    public static string Normalize(string period)
    {
        var p = (period ?? "").Trim().ToUpperInvariant();
        if (p is "Y" or "FY" or "0" or "A") return "Y";
        if (p.Length is 1 or 2 && p.Trim('Q') is { Length: 1 } d && d[0] is >= '1' and <= '4') return "Q" + d;
        if (p is "1H" or "H1" or "2QCUM" or "6M") return "1H";
        if (p is "3QCUM" or "9M") return "3QCUM";
        if (p is "MRY" or "MRQ") return p;
        return null;
    }

    public static int LastQuarter(string fp) => fp switch { "Q1" => 1, "Q2" or "1H" => 2, "Q3" or "3QCUM" => 3, _ => 4 };
    public static int Months(string fp) => fp switch { "Y" => 12, "3QCUM" => 9, "1H" => 6, _ => 3 };
    public static bool IsCumulative(string fp) => fp is "Y" or "1H" or "3QCUM";

    /// <summary>Last day of a fiscal period; fiscal year N ends in the company's year-end month of calendar year N.</summary>
    public static DateOnly End(Company c, int fy, string fp)
    {
        int months = fy * 12 + (c.FiscalYearEndMonth - 1) - 3 * (4 - LastQuarter(fp));
        var first = new DateOnly(months / 12, months % 12 + 1, 1);
        return first.AddMonths(1).AddDays(-1);
    }

    public static DateOnly Start(Company c, int fy, string fp)
    {
        var end = End(c, fy, fp);
        return new DateOnly(end.Year, end.Month, 1).AddMonths(1 - Months(fp));
    }

    /// <summary>The fiscal period that ends in a calendar period (calendar year Y: the fiscal year ending in Y;
    /// calendar quarter: the fiscal quarter ending in it; 1H/3QCUM: the fiscal half / nine months ending in calendar Q2/Q3).</summary>
    public static (int Year, string Period)? FromCalendar(Company c, int year, string fp)
    {
        if (fp == "Y") return (year, "Y");
        int calQuarter = LastQuarter(fp);
        for (int q = 1; q <= 4; q++)
        {
            int endMonth = ((c.FiscalYearEndMonth - 1 - 3 * (4 - q)) % 12 + 12) % 12 + 1;
            if ((endMonth - 1) / 3 + 1 != calQuarter) continue;
            int fy = endMonth <= c.FiscalYearEndMonth ? year : year + 1;
            if (fp.StartsWith('Q')) return (fy, "Q" + q);
            return q == calQuarter ? (fy, fp) : null;
        }
        return null;
    }

    /// <summary>"FY 2024", "Q1 2024", "1H 2024", "9M 2024".</summary>
    public static string Display(string fp, int fy) => $"{Label(fp)} {fy}";
    public static string Label(string fp) => fp switch { "Y" => "FY", "3QCUM" => "9M", var p => p };

    /// <summary>The period argument a formula takes: Y, 1Q..4Q, 1H, 3QCUM.</summary>
    public static string Argument(string fp) => fp.Length == 2 && fp[0] == 'Q' ? fp[1] + "Q" : fp;
}

public sealed class Store
{
    public DataFile Data { get; }
    public List<Fact> Facts { get; } = new();
    public Dictionary<int, Fact> FactsById { get; } = new();
    public List<Statement> Statements { get; } = new();
    public List<PrFact> PrFacts { get; } = new();
    public Dictionary<int, PrFact> PrFactsById { get; } = new();
    readonly Dictionary<string, List<Fact>> factsByKey = new(StringComparer.OrdinalIgnoreCase);

    public Store(string path)
    {
        Data = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
        foreach (var f in Data.Filings)
        {
            var c = Company(f.Company);
            f.Document ??= $"{c.Ticker.ToLowerInvariant()}-{Periods.End(c, f.FiscalYear, f.FiscalPeriod):yyyyMMdd}.htm";
            f.Url = FilingUrl(c, f.Accession, f.Document);
        }
        foreach (var s in Data.Series)
        {
            var c = Company(s.Company);
            foreach (var (year, values) in s.Values)
                for (int i = 0; i < values.Length && i < Data.PeriodOrder.Count; i++)
                {
                    if (values[i] is not decimal v) continue;
                    int fy = int.Parse(year), id = s.Id * 100 + fy % 10 * 10 + i;
                    var def = Tag(s.Tag);
                    decimal scale = def?.FormatType == "Number" ? Data.ValueScale : 1;
                    Add(new Fact
                    {
                        Id = id, Company = c, Tag = s.Tag, Members = Sorted(s.Members), Def = def, FiscalYear = fy,
                        FiscalPeriod = Data.PeriodOrder[i], Value = v * scale,
                        Original = Data.OriginallyReported.TryGetValue(id.ToString(), out var o) ? o * scale : null,
                    });
                }
        }
        foreach (var t in Data.TextFacts)
            Add(new Fact { Id = t.Id, Company = Company(t.Company), Tag = t.Tag, Members = Array.Empty<string>(), Def = Tag(t.Tag),
                           FiscalYear = t.FiscalYear, FiscalPeriod = Periods.Normalize(t.FiscalPeriod), Text = t.Text });
        foreach (var s in Data.Statements)
            Statements.Add(new Statement
            {
                Company = Company(s.Company), Type = s.Type, Name = s.Name, NetworkId = s.NetworkId,
                Lines = s.Lines.Select(l =>
                {
                    var parts = l[1].GetString().Split(':');
                    var flags = l.Length > 3 ? l[3].GetString() : "";
                    return new Line
                    {
                        Label = l[0].GetString(), LocalName = parts[0], Members = Sorted(parts.Skip(1)), Depth = l[2].GetInt32(),
                        Abstract = flags.Contains('A'), Subtotal = flags.Contains('S'), Negated = flags.Contains('N'),
                    };
                }).ToList(),
            });
        foreach (var t in Data.PressReleaseTables)
        {
            var columns = t.Releases.SelectMany((r, ri) => r.Columns.Select(col => (ri, col))).ToList();
            for (int ri = 0; ri < t.Rows.Count; ri++)
                for (int ci = 0; ci < t.Rows[ri].Facts.Count && ci < columns.Count; ci++)
                {
                    if (t.Rows[ri].Facts[ci] is not { Length: 2 } pair) continue;
                    var scale = t.Rows[ri].FormatType == "Number" ? Data.ValueScale : 1;
                    var pf = new PrFact { Id = (int)pair[0], Table = t, Row = t.Rows[ri], RowIndex = ri, Release = columns[ci].ri, Column = columns[ci].col, Value = pair[1] * scale };
                    PrFacts.Add(pf);
                    PrFactsById[pf.Id] = pf;
                }
        }
    }

    void Add(Fact f)
    {
        bool instant = f.Def?.Kind == "instant";
        f.End = Periods.End(f.Company, f.FiscalYear, f.FiscalPeriod);
        f.Start = instant ? f.End : Periods.Start(f.Company, f.FiscalYear, f.FiscalPeriod);
        f.Filing = FilingFor(f.Company, f.FiscalYear, f.FiscalPeriod);
        Facts.Add(f);
        FactsById[f.Id] = f;
        var key = Key(f.Company, f.Tag, f.Members);
        if (!factsByKey.TryGetValue(key, out var list)) factsByKey[key] = list = new List<Fact>();
        list.Add(f);
    }

    static string Key(Company c, string tag, string[] members) => $"{c.Ticker}|{tag}|{string.Join(':', members)}";
    public static string[] Sorted(IEnumerable<string> members) =>
        (members ?? Enumerable.Empty<string>()).Select(m => m.Trim()).Where(m => m.Length > 0).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToArray();
    static string FilingUrl(Company c, string accession, string document) =>
        $"https://www.sec.gov/Archives/edgar/data/{c.Cik}/{accession.Replace("-", "")}/{document}";

    // ---- lookups ----
    public User Authenticate(string authorizationHeader, out string attemptedName)
    {
        attemptedName = null;
        if (authorizationHeader == null || !authorizationHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string decoded;
        try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationHeader[6..].Trim())); }
        catch (FormatException) { return null; }
        int colon = decoded.IndexOf(':');
        if (colon < 0) return null;
        attemptedName = decoded[..colon];
        var (name, password) = (attemptedName, decoded[(colon + 1)..]);
        return Data.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) && u.Password == password);
    }

    /// <summary>A company by ticker (any case), entity id or CIK.</summary>
    public Company Company(string identifier)
    {
        var id = (identifier ?? "").Trim();
        if (id.Length == 0) return null;
        return Data.Companies.FirstOrDefault(c => string.Equals(c.Ticker, id, StringComparison.OrdinalIgnoreCase))
            ?? (long.TryParse(id, out var n) ? Data.Companies.FirstOrDefault(c => c.EntityId == n || c.Cik == n) : null);
    }

    public TagDef Tag(string name) => name != null && Data.Tags.TryGetValue(name, out var t) ? t
        : Data.Tags.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    public MetricDef Metric(string name) => Data.Metrics.FirstOrDefault(m => string.Equals(m.Metric, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The fact of a tag (with those dimension members) for a fiscal period; instants by the period's end date.</summary>
    public Fact FindFact(Company c, string tag, string[] members, int fy, string fp)
    {
        if (c == null || !factsByKey.TryGetValue(Key(c, tag, members), out var list)) return null;
        var end = Periods.End(c, fy, fp);
        return list.FirstOrDefault(f => f.Def?.Kind == "instant" ? f.End == end : f.FiscalYear == fy && f.FiscalPeriod == fp);
    }

    public IEnumerable<Fact> FactsOf(Company c, string tag, string[] members) =>
        c != null && factsByKey.TryGetValue(Key(c, tag, members), out var list) ? list : Enumerable.Empty<Fact>();

    /// <summary>The filing that reports a company's period: a 10-Q/10-K before a preliminary release.</summary>
    public Filing FilingFor(Company c, int fy, string fp) =>
        Data.Filings.Where(f => string.Equals(f.Company, c.Ticker, StringComparison.OrdinalIgnoreCase) && f.FiscalYear == fy && f.Covers.Contains(fp))
            .OrderBy(f => f.Preliminary).FirstOrDefault();

    public Statement Statement(Company c, string type) =>
        Statements.FirstOrDefault(s => s.Company == c && string.Equals(s.Type, type?.Trim(), StringComparison.OrdinalIgnoreCase));

    public string PressReleaseUrl(PrFact f)
    {
        var release = f.Table.Releases[f.Release];
        return FilingUrl(Company(f.Table.Company), release.Accession, release.Document);
    }
}
