/*
 * Starts one spreadsheet host on its own STA thread with a message loop, loads the add-in and its
 * ribbon there, and runs every test action on that thread. The constructor blocks until the thread
 * has made a control handle, the host, the add-in and the ribbon, so Run can Invoke through the
 * control from the first test on. Enter, LogIn and NewSheet are the helpers the test classes call.
 * The collection definition at the end has xUnit build this fixture once and share it with every
 * class marked "host".
 */
using ExcelStandIn;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace SyneDex.Tests
{
    // One host for all tests, as Excel loads the add-in once: its own UI thread runs the host, the add-in and the ribbon.
    public sealed class HostFixture : IDisposable
    {
        /// <summary>
        /// Created on the UI thread, this control is what Invoke uses to run delegates on that
        /// thread.
        /// </summary>
        private readonly Control ui;
        public ExcelHost Host { get; private set; }
        public RibbonHost Ribbon { get; private set; }
        public Ribbon RibbonObject { get; private set; }

        public HostFixture()
        {
            // Mono's settings provider reads the test runner's config, not this assembly's: point the API host at the stand-in server here.
            Properties.Settings.Default["MiveviaHost"] = "localhost:5443";
            // Signals that the control handle, host and ribbon all exist before the constructor
            // returns.
            var ready = new ManualResetEventSlim();
            Control control = null;
            var thread = new Thread(() =>
            {
                control = new Control();
                // Reading Handle creates the window handle on this thread; without it, Invoke on
                // the control would throw.
                _ = control.Handle;
                Host = ExcelHost.Start();
                new AddIn().AutoOpen();
                var dna = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyneDex-AddIn.dna"));
                RibbonObject = new Ribbon();
                // The ribbon XML is the first child of the CustomUI element in the .dna file,
                // found by local name so its XML namespace does not matter.
                Ribbon = Host.LoadRibbon(RibbonObject, dna.Root.Elements().First(e => e.Name.LocalName == "CustomUI").Elements().First().ToString());
                ready.Set();
                // The message loop keeps running so calls from Invoke are processed; ready is set
                // just before it starts.
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            ui = control;
        }

        public T Run<T>(Func<T> action) => (T)ui.Invoke(action);

        public void Run(Action action) => ui.Invoke(action);

        // Enters the cells, waits for their results and gives the sheet as the host shows it.
        public string Enter(params string[] cells) => Run(() =>
        {
            // Arguments come in address/value pairs; an odd count would index past the end of the
            // array.
            for (int i = 0; i < cells.Length; i += 2)
                Host.Enter(cells[i], cells[i + 1]);
            Host.WaitIdle();
            return Host.Show();
        });

        // Logs in as a user of the stand-in server's data file, as the Credentials dialog does.
        public void LogIn(string user = "analyst", string password = "analyst-pass") => Run(() =>
        {
            APICredentials.StoredUserName = user;
            APICredentials.storedPassword = password;
            // The assertion runs on the UI thread, and its exception comes back through Invoke to
            // fail the calling test.
            Assert.Equal(System.Net.HttpStatusCode.OK, MiveviaAPIClient.Login(user, password));
        });

        // A fresh sheet and cache to work on, so tests do not see each other's cells and results.
        public void NewSheet() => Run(() =>
        {
            // Pending calculations finish first, so nothing is still writing into the sheets about
            // to be deleted.
            Host.WaitIdle();
            var book = Host.Application.ActiveWorkbook;
            var others = new System.Collections.Generic.List<object>();
            // The old sheets are copied into a list first, so the collection is not changed while
            // it is being enumerated; the new sheet is added before the deletes so the workbook is
            // never left without a sheet.
            foreach (var sheet in book.Worksheets)
                others.Add(sheet);
            book.Worksheets.Add();
            foreach (dynamic sheet in others)
                sheet.Delete();
            // Keys are copied with ToList before removal, because entries cannot be removed while
            // the cache is being enumerated.
            foreach (var key in MemoryCache.Default.Select(kvp => kvp.Key).ToList())
                MemoryCache.Default.Remove(key);
        });

        /// <summary>
        /// BeginInvoke ends the message loop without waiting, so Dispose returns at once.
        /// </summary>
        public void Dispose() => ui.BeginInvoke((Action)Application.ExitThread);
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
