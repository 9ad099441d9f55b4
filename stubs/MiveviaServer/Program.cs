// Stand-in for the Mivevia web API and IEX price API (they cannot be had here): serves their routes over HTTPS on
// localhost:{Port} and computes every answer from the request and data.json (Store.cs, Compute.cs, Xlsx.cs).
// Every Mivevia route needs HTTP Basic auth with a user of data.json; the IEX routes need a non-empty token.
// Each request is logged to standard error: method, path and query, user, status.
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using MiveviaServer;

// appsettings.json, data.json and certs/ are read from the project folder (the build output when it is gone)
var projectDir = typeof(Store).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ProjectDirectory")?.Value;
var root = projectDir != null && File.Exists(Path.Combine(projectDir, "appsettings.json")) ? projectDir : AppContext.BaseDirectory;
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = root });
string FromRoot(string path) => Path.GetFullPath(Path.Combine(root, path));

var port = builder.Configuration.GetValue("Port", 5443);
var certFile = FromRoot(builder.Configuration["Certificate:CertFile"] ?? "certs/localhost.crt");
var keyFile = FromRoot(builder.Configuration["Certificate:KeyFile"] ?? "certs/localhost.key");
if (!File.Exists(certFile) || !File.Exists(keyFile))
{
    Console.Error.WriteLine($"No certificate at {certFile}: run {Path.Combine(root, "setup-certs.sh")} first.");
    return 1;
}
var certificate = X509Certificate2.CreateFromPemFile(certFile, keyFile);
if (OperatingSystem.IsWindows()) certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});

var dataFile = FromRoot(builder.Configuration["DataFile"] ?? "data.json");
var store = new Store(dataFile);
var compute = new Compute(store);
var app = builder.Build();

// ---- request log, authentication ----
app.Use(async (ctx, next) =>
{
    string user = "-";
    try
    {
        if (ctx.Request.Path.StartsWithSegments("/iex", StringComparison.OrdinalIgnoreCase))
        {
            // Any non-empty token is accepted in this stub, while IEX Cloud rejects a token that
            // does not belong to an account.
            if (string.IsNullOrWhiteSpace(ctx.Request.Query["token"]))
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync("IEX token missing: add a non-empty token query parameter");
                return;
            }
            user = "iex-token";
        }
        else
        {
            var u = store.Authenticate(ctx.Request.Headers.Authorization, out var attempted);
            if (u == null)
            {
                user = attempted == null ? "(none)" : $"{attempted} (rejected)";
                ctx.Response.StatusCode = 401;
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"Mivevia\"";
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync(attempted == null ? "Unauthorized: no user name and password" : "Unauthorized: wrong user name or password");
                return;
            }
            ctx.Items["user"] = u;
            user = u.Name;
        }
        await next();
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"Error: {e}");
        if (!ctx.Response.HasStarted)
        {
            ctx.Response.StatusCode = 500;
            await ctx.Response.WriteAsync("Stand-in server error: " + e.Message);
        }
    }
    finally
    {
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} user={user} -> {ctx.Response.StatusCode}");
    }
});

User CurrentUser(HttpContext ctx) => (User)ctx.Items["user"];
static bool Flag(string value) => bool.TryParse(value, out var b) && b;
static async Task<JsonElement?> JsonBody(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(text)) return null;
    try { return JsonDocument.Parse(text).RootElement; }
    catch (JsonException) { return null; }
}
static JsonElement? Property(JsonElement? e, string name) => e is { ValueKind: JsonValueKind.Object } o
    ? o.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault()
    : null;
static IEnumerable<string> Strings(JsonElement? e) => e switch
{
    { ValueKind: JsonValueKind.Array } a => a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()),
    { ValueKind: JsonValueKind.String } s => s.GetString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
    { ValueKind: JsonValueKind.Number } n => new[] { n.GetRawText() },
    _ => Enumerable.Empty<string>(),
};
IResult XlsxFile(byte[] bytes, string name) => Results.File(bytes, Xlsx.ContentType, name);

// ---- account, worksheet functions ----
app.MapGet("/api/account", (HttpContext ctx) =>
    Results.Json(new { userName = CurrentUser(ctx).Name, isPremiumUserExcludingFreeTrials = false }));

app.MapPost("/api/NormalizedAPIBatch", async (HttpRequest request) =>
{
    if (await JsonBody(request) is not { ValueKind: JsonValueKind.Array } items)
        return Results.Text("Expected a JSON array of requests", statusCode: 400);
    return Results.Json(items.EnumerateArray().Select(BatchItem.From).Select(compute.Resolve).ToList());
});

app.MapGet("/iex/stock/{symbol}/chart/{range?}", (string symbol, string range, string exactDate) =>
{
    var prices = store.Data.Prices.FirstOrDefault(p => p.Key.Equals(symbol, StringComparison.OrdinalIgnoreCase)).Value;
    if (prices == null) return Results.Text($"Unknown symbol {symbol}", statusCode: 404);
    var day = DateOnly.TryParseExact(exactDate ?? "", "yyyyMMdd", out var d) ? d.ToString("yyyy-MM-dd") : null;
    // This stub ignores the range segment and filters only by exactDate, giving every stored day
    // otherwise. IEX Cloud's chart endpoint uses range to pick the span of days. Each entry here
    // carries only date and close, while IEX Cloud's chart entries also carry fields such as open,
    // high, low and volume.
    return Results.Json(prices.Where(p => day == null || p.Key == day).OrderBy(p => p.Key).Select(p => new { date = p.Key, close = p.Value }));
});

// ---- Build Formula pane ----
app.MapGet("/api/availablemetrics", () => Results.Json(new[] { "face", "footnote", "ratio" }.ToDictionary(g => g,
    g => store.Data.Metrics.Where(m => m.Group.Equals(g, StringComparison.OrdinalIgnoreCase)).Select(m => new { name = m.Name, metric = m.Metric }))));

app.MapGet("/api/userPeerGroups", (HttpContext ctx) => Results.Json(CurrentUser(ctx).PeerGroups.Select(g => new { name = g.Name })));

app.MapPost("/api/companies", async (HttpContext ctx) =>
{
    var body = await JsonBody(ctx.Request);
    IEnumerable<Company> companies;
    if (Property(body, "peerGroup") is { } group)
        companies = CurrentUser(ctx).PeerGroups.FirstOrDefault(g => g.Name.Equals(Strings(group).FirstOrDefault() ?? "", StringComparison.OrdinalIgnoreCase))
            ?.Tickers.Select(store.Company) ?? Enumerable.Empty<Company>();
    else if (Property(body, "miveviaEntityIds") is { } ids)
        companies = store.Data.Companies.Where(c => Strings(ids).Contains(c.EntityId.ToString()));
    else if (Property(body, "tickers") is { } tickers)
        companies = Strings(tickers).Select(store.Company);
    else if (Property(body, "universe") is { } universe && Flag(Strings(universe).FirstOrDefault() ?? universe.GetRawText()))
        companies = store.Data.Companies;
    else
        return Results.Text("Expected peerGroup, miveviaEntityIds, tickers or universe", statusCode: 400);
    return Results.Json(companies.Where(c => c != null).Distinct().Select(Compute.CompanyJson));
});

app.MapGet("/api/companies", (string SICCodes, string tickers) =>
{
    var sic = (SICCodes ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    var wanted = (tickers ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(store.Company);
    return Results.Json(store.Data.Companies.Where(c => sic.Contains(c.SicCode.ToString()) || wanted.Contains(c)).Select(Compute.CompanyJson));
});

app.MapGet("/cid/autocomplete", (string text) =>
{
    var t = (text ?? "").Trim();
    return Results.Json(t.Length == 0 ? new List<string>() : store.Data.Companies
        .Where(c => c.Ticker.StartsWith(t, StringComparison.OrdinalIgnoreCase) || c.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase))
        .Select(c => $"{c.Ticker} {c.Name}").ToList());
});

app.MapGet("/api/XBRLTagAutoCompleteSuggestions", (string term, string limit) =>
{
    var tags = store.Data.Tags.Where(t => t.Key.StartsWith((term ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        .Select(t => new { tag = t.Key, is_ifrs = t.Value.IsIfrs, is_ifrs_gaap = t.Value.IsIfrsGaap, percentReporting = t.Value.PercentReporting });
    return Results.Json(int.TryParse(limit, out var n) && n > 0 ? tags.Take(n) : tags);
});

app.MapGet("/api/documentTypes", () => Results.Json(store.Data.DocumentTypes.ToDictionary(g => g.Key,
    g => g.Value.Select(d => new { arcrole = d.Arcrole, documentType = d.DocumentType, longName = d.LongName, name = d.Name }))));

app.MapPost("/api/blockTagCounts", async (HttpRequest request) =>
{
    // filters.tickers (or filters.companies) limits the tags to those the companies report; other filters are ignored
    var filters = Property(await JsonBody(request), "filters");
    var companies = Strings(Property(filters, "tickers") ?? Property(filters, "companies")).Select(store.Company).Where(c => c != null).ToList();
    return Results.Json(store.Data.Tags.Where(t => t.Value.Kind == "textblock")
        .Where(t => companies.Count == 0 || store.Facts.Any(f => f.Tag == t.Key && companies.Contains(f.Company)))
        .Select(t => new { value = t.Key }));
});

// ---- As Reported Statement ----
app.MapGet("/api/faceStatement", (string companyIdentifier, string statementType, string periodType, string allPeriods, string descendingDates, string pointInTime) =>
    compute.FaceStatement(companyIdentifier, statementType, periodType, Flag(allPeriods), Flag(descendingDates), Flag(pointInTime)));

// ---- trace, filings, formulas for facts ----
app.MapGet("/benchmark/SECLinkExcel2", (string metric, string cid, string year, string period, string useFiscalPeriod) =>
    Results.Text(compute.FilingLinkForFormula(metric, cid, year, period, Flag(useFiscalPeriod))));

app.MapGet("/benchmark/SECLinkExcelFactID", (string factid) => Results.Text(compute.FilingLinkForFact(factid)));

app.MapGet("/query/getTagFor_ByFactID_obj", (string fact_id) =>
    int.TryParse(fact_id, out var id) && compute.TagForFactId(id) is { } tag ? Results.Json(tag) : Results.Text($"No XBRL fact {fact_id}", statusCode: 404));

app.MapGet("/api/tagInfoNonXBRL", (string factID) =>
    int.TryParse(factID, out var id) && store.PrFactsById.TryGetValue(id, out var f)
        ? Results.Json(Compute.NonXbrlTagInfo(f)) : Results.Text($"No non-XBRL fact {factID}", statusCode: 404));

app.MapGet("/api/columnInfoNonXBRL", (string factID) =>
    int.TryParse(factID, out var id) && store.PrFactsById.TryGetValue(id, out var f)
        ? Results.Json(compute.NonXbrlColumn(f)) : Results.Text($"No non-XBRL fact {factID}", statusCode: 404));

app.MapPost("/api/nextPeriodPR", async (HttpRequest request) =>
{
    var body = await JsonBody(request);
    var ids = Strings(body is { ValueKind: JsonValueKind.Array } ? body : Property(body, "factIds") ?? Property(body, "fact_ids"))
        .Select(s => int.TryParse(s, out var n) ? n : 0).Where(n => n != 0).ToList();
    return Results.Json(compute.NextPeriod(ids));
});

// ---- table extracts (xlsx) ----
app.MapPost("/query/getTableFor_toExcel_simple", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    var bytes = Xlsx.FromHtmlTable(form?["table"]);
    return bytes == null ? Results.Text("No table cells in the form field table", statusCode: 400) : XlsxFile(bytes, "table.xlsx");
});

app.MapPost("/query/ExportTableFor", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    var statement = store.Statements.FirstOrDefault(s => s.NetworkId.ToString() == form?["network_id"].ToString());
    if (statement == null)
    {
        // a table the data does not know: its posted cells
        var html = Xlsx.FromHtmlTable(form?["table"]);
        return html == null ? Results.Text($"No statement with network id {form?["network_id"]}", statusCode: 404) : XlsxFile(html, "table.xlsx");
    }
    // the periods the filing presents, this year and the year before; a filing the data does not know: the latest one
    var filings = store.Data.Filings.Where(f => f.Company == statement.Company.Ticker).ToList();
    var filing = filings.FirstOrDefault(f => f.Id.ToString() == form?["accid"].ToString())
        ?? filings.OrderBy(f => Periods.End(statement.Company, f.FiscalYear, f.FiscalPeriod)).Last();
    var columns = compute.Columns(statement, filing.Presents)
        .Where(c => (c.Year == filing.FiscalYear || c.Year == filing.FiscalYear - 1) && Periods.End(statement.Company, c.Year, c.Period) <= Periods.End(statement.Company, filing.FiscalYear, filing.FiscalPeriod))
        .ToList();
    return XlsxFile(Xlsx.FromStatement(store, statement, columns), $"{statement.Company.Ticker}-{statement.Type}.xlsx");
});

app.MapPost("/cid/ExportStatementFromNetworkId", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    var statement = store.Statements.FirstOrDefault(s => s.NetworkId.ToString() == form?["network_id"].ToString());
    if (statement == null) return Results.Text($"No statement with network id {form?["network_id"]}", statusCode: 404);
    var columns = compute.Columns(statement, Compute.PeriodsOf("combined"));
    return XlsxFile(Xlsx.FromStatement(store, statement, columns), $"{statement.Company.Ticker}-{statement.Type}-all.xlsx");
});

Console.Error.WriteLine($"Mivevia / IEX stand-in: https://localhost:{port}/ with data {dataFile} ({store.Facts.Count} XBRL facts, {store.PrFacts.Count} press-release facts)");
app.Run();
return 0;
