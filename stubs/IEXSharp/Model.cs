// Stand-in for the IEXSharp client's types (no registry serves IEXSharp): only the members the add-in uses,
// each in the namespace where the add-in's usings find it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IEXSharp.Helper
{
    /// <summary>IEX Cloud API version; the fall-back base address ends with its name.</summary>
    public enum APIVersion { stable, latest }

    /// <summary>Query-string parameters, in the order added; Booleans are written true/false.</summary>
    public class QueryStringBuilder
    {
        readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        public void Add(string name, object value) =>
            items.Add(new KeyValuePair<string, string>(name, value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));

        public string Build() => string.Join("&", items.Select(i => Uri.EscapeDataString(i.Key) + "=" + Uri.EscapeDataString(i.Value ?? "")));
    }
}

namespace IEXSharp.Model.StockPrices.Request
{
    /// <summary>Chart range; its lower-case name is the path segment after /chart/ (the default, Max, is "max").</summary>
    public enum ChartRange { Max }
}

namespace IEXSharp.Model.StockPrices.Response
{
    /// <summary>One day of the chart; only the close is read.</summary>
    public class HistoricalPriceResponse
    {
        /// <summary>
        /// The close is the only field mapped here, so every other field in the JSON body is
        /// dropped when it is parsed. The IEXSharp class also carries the date, open, high, low and
        /// volume of each day.
        /// </summary>
        public decimal? close { get; set; }
    }
}

namespace IEXSharp.Model
{
    /// <summary>An answer: ErrorMessage is null on success, else the HTTP status and body; Data is the parsed body.</summary>
    public class IEXResponse<T>
    {
        public string ErrorMessage { get; set; }
        public T Data { get; set; }
    }
}
