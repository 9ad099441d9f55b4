// The host example: plays Excel's part for the Mivevia add-in and no more. It opens a workbook, loads the add-in
// (AutoOpen) and its ribbon from the .dna file's CustomUI, then reads commands on standard input, one a line:
//   A1 text | A1 =Formula(...)   enter a cell of the active sheet
//   select A1:B3                 select and activate
//   click ID                     click a ribbon or context-menu control
//   sheet NAME                   activate a sheet
//   show                         print the active sheet (after pending results arrive)
//   quit
using ExcelStandIn;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

static class Program
{
    [STAThread]
    static void Main()
    {
        var host = ExcelHost.Start();
        new SyneDex.AddIn().AutoOpen();
        Console.WriteLine("Registered functions: " + string.Join(", ", host.RegisteredFunctions));

        var dna = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyneDex-AddIn.dna"));
        var customUI = dna.Root.Elements().First(e => e.Name.LocalName == "CustomUI").Elements().First().ToString();
        var ribbon = host.LoadRibbon(new SyneDex.Ribbon(), customUI);
        foreach (var image in ribbon.LoadImages())
            Console.WriteLine($"Ribbon image {image.Key}: {image.Value.Width}x{image.Value.Height}");

        // As Excel does, an exception in the add-in's windows is reported and the host goes on.
        Application.ThreadException += (sender, e) => Console.WriteLine("Error: " + e.Exception.Message);
        var ui = new Control();
        _ = ui.Handle;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                    ui.Invoke((Action)(() => Run(host, ribbon, line.Trim())));
            }
            ui.BeginInvoke((Action)Application.ExitThread);
        }) { IsBackground = true }.Start();
        Application.Run();
    }

    static void Run(ExcelHost host, RibbonHost ribbon, string line)
    {
        try
        {
            var parts = line.Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "select": host.Select(rest); break;
                case "sheet": host.ActivateSheet(rest); break;
                case "click": Console.WriteLine(ribbon.Click(rest)); break;
                case "show": host.WaitIdle(); Console.Write(host.Show()); break;
                default:
                    if (!Regex.IsMatch(parts[0], @"^[A-Za-z]{1,3}[0-9]+$"))
                        throw new ArgumentException("unknown command: " + line);
                    host.Enter(parts[0], rest);
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
        }
    }
}
