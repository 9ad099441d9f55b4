// Stand-in for the Mivevia web API and IEX price API (they cannot be had here): the xlsx workbooks of the table
// exports, built with EPPlus from a posted HTML table or from a statement of data.json.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using OfficeOpenXml;

namespace MiveviaServer;

public static class Xlsx
{
    public const string ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>The first sheet holds the table's cells (rows tr, cells td/th); numbers as numbers, th bold, colspan merged. Null when no cell.</summary>
    public static byte[] FromHtmlTable(string html)
    {
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("Table");
        int row = 0, cells = 0;
        foreach (Match tr in Regex.Matches(html ?? "", @"<tr\b[^>]*>(.*?)(?=<tr\b|</table|$)", Html))
        {
            row++;
            int col = 1;
            foreach (Match td in Regex.Matches(tr.Groups[1].Value, @"<(t[dh])\b([^>]*)>(.*?)(?=<t[dh]\b|</tr|$)", Html))
            {
                var text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(td.Groups[3].Value, "<[^>]*>", " ")), @"\s+", " ").Trim();
                var span = Regex.Match(td.Groups[2].Value, @"colspan\s*=\s*[""']?(\d+)", RegexOptions.IgnoreCase) is { Success: true } m ? Math.Max(1, int.Parse(m.Groups[1].Value)) : 1;
                var cell = sheet.Cells[row, col];
                if (ParseNumber(text) is (decimal number, string format)) { cell.Value = number; cell.Style.Numberformat.Format = format; }
                else cell.Value = text;
                if (td.Groups[1].Value.Equals("th", StringComparison.OrdinalIgnoreCase)) cell.Style.Font.Bold = true;
                if (span > 1) sheet.Cells[row, col, row, col + span - 1].Merge = true;
                col += span;
                cells++;
            }
        }
        return cells == 0 ? null : package.GetAsByteArray();
    }

    /// <summary>"1,234", "$ (1,234.5)", "-7", "12.5%" as a number and its number format; anything else null.</summary>
    static (decimal, string)? ParseNumber(string text)
    {
        var m = Regex.Match(text, @"^(\()?\s*([-−])?\s*\$?\s*(\d{1,3}(?:,\d{3})+|\d+)(\.\d+)?\s*(\))?\s*(%)?$");
        if (!m.Success || m.Groups[1].Success != m.Groups[5].Success) return null;
        var value = decimal.Parse(m.Groups[3].Value.Replace(",", "") + m.Groups[4].Value, CultureInfo.InvariantCulture);
        if (m.Groups[1].Success || m.Groups[2].Success) value = -value;
        if (m.Groups[6].Success) return (value / 100, "0.0%");
        return (value, m.Groups[4].Success ? "#,##0.00" : "#,##0");
    }

    /// <summary>A statement as presented: a bold header row (statement name, one column per period), then a row per line
    /// (label indented by depth, abstracts bold), negated lines shown negated.</summary>
    public static byte[] FromStatement(Store store, Statement s, IReadOnlyList<(int Year, string Period)> columns)
    {
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add(s.Type);
        sheet.Cells[1, 1].Value = $"{s.Name} ({s.Company.Ticker})";
        for (int i = 0; i < columns.Count; i++)
        {
            sheet.Cells[1, i + 2].Value = Periods.Display(columns[i].Period, columns[i].Year);
            sheet.Cells[1, i + 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        }
        sheet.Cells[1, 1, 1, columns.Count + 1].Style.Font.Bold = true;
        int row = 2;
        foreach (var line in s.Lines)
        {
            var label = sheet.Cells[row, 1];
            label.Value = line.Label;
            label.Style.Indent = line.Depth;
            label.Style.Font.Bold = line.Abstract;
            for (int i = 0; i < columns.Count && !line.Abstract; i++)
            {
                var f = store.FindFact(s.Company, line.LocalName, line.Members, columns[i].Year, columns[i].Period);
                var cell = sheet.Cells[row, i + 2];
                if (f?.IsText == true) cell.Value = f.Text;
                else if (f?.Value is decimal v)
                {
                    cell.Value = line.Negated ? -v : v;
                    cell.Style.Numberformat.Format = f.Def?.FormatType == "Number" ? "#,##0" : "#,##0.00";
                }
            }
            row++;
        }
        return package.GetAsByteArray();
    }
}
