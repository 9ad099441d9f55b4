// Stand-in for the IEXSharp client (no registry serves IEXSharp): it makes the real HTTP request
// GET {base}/stock/{symbol}/chart/{range}?{query}&token={publishableToken}, with {base} the IEXBaseAddress app setting
// (the host points it at the local stand-in server), else IEX Cloud's address. Only the members the add-in uses.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using IEXSharp.Helper;
using IEXSharp.Model;
using IEXSharp.Model.StockPrices.Request;
using IEXSharp.Model.StockPrices.Response;
using Newtonsoft.Json;

namespace IEXSharp
{
    public class IEXCloudClient : IDisposable
    {
        readonly HttpClient http = new HttpClient();

        /// <param name="secretToken">kept for the signature only; requests are not signed here</param>
        public IEXCloudClient(string publishableToken, string secretToken, bool signRequests, bool useSandBox, APIVersion version = APIVersion.stable)
        {
            var configured = ConfigurationManager.AppSettings["IEXBaseAddress"];
            var baseAddress = !string.IsNullOrWhiteSpace(configured) ? configured
                : $"https://{(useSandBox ? "sandbox" : "cloud")}.iexapis.com/{version}";
            StockPrices = new StockPricesService(http, baseAddress.TrimEnd('/'), publishableToken);
        }

        public StockPricesService StockPrices { get; }

        public void Dispose() => http.Dispose();
    }

    public class StockPricesService
    {
        readonly HttpClient http;
        readonly string baseAddress, token;

        internal StockPricesService(HttpClient http, string baseAddress, string token)
        {
            this.http = http; this.baseAddress = baseAddress; this.token = token;
        }

        /// <summary>Daily prices of <paramref name="symbol"/>; the body is a JSON array of {"date":…,"close":…,…}.</summary>
        public async Task<IEXResponse<IEnumerable<HistoricalPriceResponse>>> HistoricalPriceAsync(string symbol, ChartRange range, QueryStringBuilder qsb = null)
        {
            var query = qsb?.Build();
            var url = $"{baseAddress}/stock/{Uri.EscapeDataString(symbol ?? "")}/chart/{range.ToString().ToLowerInvariant()}?"
                      + (string.IsNullOrEmpty(query) ? "" : query + "&") + "token=" + Uri.EscapeDataString(token ?? "");
            using (var response = await http.GetAsync(url).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return new IEXResponse<IEnumerable<HistoricalPriceResponse>> { ErrorMessage = $"{(int)response.StatusCode} {response.StatusCode}: {body}" };
                return new IEXResponse<IEnumerable<HistoricalPriceResponse>>
                {
                    Data = JsonConvert.DeserializeObject<List<HistoricalPriceResponse>>(body) ?? new List<HistoricalPriceResponse>()
                };
            }
        }
    }
}
