// Stand-in for Excel itself as the add-in's host (no Excel can run here): ExcelHost starts the in-memory Excel
// (Application, Book1/Sheet1), types into cells, shows a sheet as text and pumps the host thread; RibbonHost binds the
// CustomUI XML's callbacks to the ribbon object by name, as Office does, and clicks its controls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelStandIn
{
    public sealed class ExcelHost
    {
        internal static ExcelHost Current;
        internal Control Marshal;

        ExcelHost() { }

        /// <summary>
        /// Call on the UI (STA) thread: a new Application with workbook "Book1" holding "Sheet1" (active, A1 active);
        /// it becomes ExcelDnaUtil.Application, and macros (QueueAsMacro, Observe updates) run on this thread.
        /// Topics of an earlier host are disposed.
        /// </summary>
        public static ExcelHost Start()
        {
            Engine.DisposeAllTopics();
            var host = new ExcelHost { Marshal = new Control() };
            host.Marshal.CreateControl();
            var _ = host.Marshal.Handle;
            host.Application = new Microsoft.Office.Interop.Excel.Application();
            Current = host;
            return host;
        }

        public Microsoft.Office.Interop.Excel.Application Application { get; private set; }

        /// <summary>Names of the registered worksheet functions, in registration order.</summary>
        public IReadOnlyList<string> RegisteredFunctions => Engine.FunctionNames;

        Microsoft.Office.Interop.Excel.Worksheet ActiveSheet => Application.ActiveBook.ActiveSheetObj;

        /// <summary>Types text into a cell (or every cell of a range) of the active sheet: "=..." is a formula, a number becomes a double, "" clears, else text.</summary>
        public void Enter(string address, string text)
        {
            var r = Engine.RangeFrom(ActiveSheet, address, null);
            foreach (var c in r.Targets().ToList()) Engine.SetInput(c, text);
        }

        /// <summary>Selects "A1" or "A1:B3" on the active sheet; the active cell is its first cell.</summary>
        public void Select(string address) => Engine.RangeFrom(ActiveSheet, address, null).Select();

        public void ActivateSheet(string name) => ((Microsoft.Office.Interop.Excel.Worksheet)Application.ActiveBook.Sheets[name]).Activate();

        /// <summary>The active sheet, one line per non-empty cell in row order (see Engine.Dump).</summary>
        public string Show() => Engine.Dump(ActiveSheet);

        /// <summary>The named sheet of the active workbook, as Show() gives it.</summary>
        public string Show(string sheetName) => Engine.Dump((Microsoft.Office.Interop.Excel.Worksheet)Application.ActiveBook.Sheets[sheetName]);

        /// <summary>
        /// Pumps WinForms messages until no Observe topic waits for its first value and no queued macro is left,
        /// seen three times in a row 100 ms apart; false on timeout.
        /// </summary>
        public bool WaitIdle(int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            int calm = 0;
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                System.Windows.Forms.Application.DoEvents();
                if (Engine.Pending == 0 && Engine.WaitingTopics == 0)
                {
                    if (++calm >= 3) return true;
                    Thread.Sleep(100);
                }
                else
                {
                    calm = 0;
                    Thread.Sleep(10);
                }
            }
            return false;
        }

        public RibbonHost LoadRibbon(ExcelRibbon ribbon, string customUiXml) => new RibbonHost(this, ribbon, customUiXml);
    }

    public sealed class RibbonHost
    {
        static readonly HashSet<string> Containers = new HashSet<string>
        {
            "customUI", "ribbon", "tabs", "tab", "group", "contextMenus", "contextMenu", "backstage", "officeMenu", "qat",
            "sharedControls", "documentControls", "commands", "contextualTabs", "tabSet",
        };

        readonly ExcelHost host;
        readonly ExcelRibbon ribbon;
        readonly XElement root;
        readonly List<XElement> controls;

        internal RibbonHost(ExcelHost host, ExcelRibbon ribbon, string customUiXml)
        {
            this.host = host;
            this.ribbon = ribbon;
            root = XElement.Parse(customUiXml);
            controls = root.Descendants()
                .Where(e => e.Attribute("id") != null && !Containers.Contains(e.Name.LocalName))
                .Where(e => e.Ancestors().Any(a => a.Name.LocalName == "ribbon" || a.Name.LocalName == "contextMenus"))
                .ToList();
        }

        /// <summary>Ids of the ribbon and context-menu controls, in document order.</summary>
        public IReadOnlyList<string> ControlIds => controls.Select(c => (string)c.Attribute("id")).ToList();

        /// <summary>Calls each control's getImage callback (or the customUI loadImage callback for its image attribute): id -> image.</summary>
        public IReadOnlyDictionary<string, Image> LoadImages()
        {
            var images = new Dictionary<string, Image>();
            var loadImage = (string)root.Attribute("loadImage");
            foreach (var c in controls)
            {
                string id = (string)c.Attribute("id"), getImage = (string)c.Attribute("getImage"), image = (string)c.Attribute("image");
                object result = null;
                if (getImage != null) result = Call(getImage, Control(c));
                else if (image != null && loadImage != null) result = Call(loadImage, image);
                if (result is Image img) images[id] = img;
            }
            return images;
        }

        /// <summary>
        /// Clicks a control: its getVisible then getEnabled callbacks (and visible/enabled attributes) are asked first
        /// ("&lt;id&gt; is hidden" / "&lt;id&gt; is disabled" when false), then its onAction runs; "&lt;id&gt; done".
        /// </summary>
        public string Click(string id)
        {
            var c = controls.FirstOrDefault(x => (string)x.Attribute("id") == id);
            if (c == null) return "no control " + id;
            var ctl = Control(c);
            if (Says(c, "visible", "getVisible", ctl) == false) return id + " is hidden";
            if (Says(c, "enabled", "getEnabled", ctl) == false) return id + " is disabled";
            var onAction = (string)c.Attribute("onAction");
            if (onAction != null) Call(onAction, ctl);
            return id + " done";
        }

        bool? Says(XElement c, string attribute, string callback, IRibbonControl ctl)
        {
            var fixedValue = (string)c.Attribute(attribute);
            if (fixedValue != null && !bool.Parse(fixedValue)) return false;
            var name = (string)c.Attribute(callback);
            if (name == null) return null;
            return Convert.ToBoolean(Call(name, ctl));
        }

        IRibbonControl Control(XElement c) =>
            new RibbonControl((string)c.Attribute("id"), (string)c.Attribute("tag") ?? "", host.Application.ActiveWindow);

        object Call(string method, object argument)
        {
            var methods = ribbon.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(argument)).ToList();
            var mi = methods.FirstOrDefault(m => m.Name == method) ?? methods.FirstOrDefault(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase))
                     ?? throw new MissingMethodException(ribbon.GetType().FullName, method);
            try { return mi.Invoke(ribbon, new[] { argument }); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag, object context) { Id = id; Tag = tag; Context = context; }
            public string Id { get; }
            public string Tag { get; }
            public object Context { get; }
        }
    }
}
