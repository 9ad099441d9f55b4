// Stand-in for Excel-DNA's ExcelDna.Logging (not served by any registry): LogDisplay keeps the add-in's log lines in
// memory (thread-safe, readable as LogDisplay.Lines), echoes each to standard error, and Show() opens a log window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelDna.Logging
{
    public static class LogDisplay
    {
        static readonly List<string> lines = new List<string>();
        static Form window;
        static ListBox list;

        /// <summary>Snapshot of the lines recorded so far, oldest first.</summary>
        public static IReadOnlyList<string> Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>Records a line (string.Format of format and args, or format as it is when there are no args).</summary>
        public static void RecordLine(string format, params object[] args)
        {
            string line = format ?? "";
            if (args != null && args.Length > 0)
            {
                try { line = string.Format(format, args); }
                catch (FormatException) { line = format + " " + string.Join(" ", args); }
            }
            lock (lines) lines.Add(line);
            try { Console.Error.WriteLine("[LogDisplay] " + line); } catch (Exception) { }
            var l = list;
            if (l != null && l.IsHandleCreated)
            {
                try { l.BeginInvoke((Action)(() => { if (!l.IsDisposed) l.Items.Add(line); })); } catch (Exception) { }
            }
        }

        /// <summary>Records a line and shows the log window, as Excel-DNA's WriteLine does.</summary>
        public static void WriteLine(string format, params object[] args)
        {
            RecordLine(format, args);
            var host = ExcelStandIn.ExcelHost.Current;
            if (host != null) ExcelStandIn.Engine.Post(Show);
        }

        public static void Clear()
        {
            lock (lines) lines.Clear();
            if (list != null && !list.IsDisposed) list.Items.Clear();
        }

        /// <summary>Opens (or brings to the front) the non-modal log window listing every recorded line.</summary>
        public static void Show()
        {
            if (window == null || window.IsDisposed)
            {
                window = new Form { Text = "Log Display", Width = 700, Height = 400, ShowInTaskbar = false };
                list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, Font = new Font(FontFamily.GenericMonospace, 9) };
                window.Controls.Add(list);
                window.FormClosing += (s, e) =>
                {
                    if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; window.Hide(); }
                };
            }
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var line in Lines) list.Items.Add(line);
            list.EndUpdate();
            window.Show();
            window.BringToFront();
        }

        /// <summary>The log window, if Show has opened it (for the host and tests).</summary>
        public static Form Window => window;
    }
}
