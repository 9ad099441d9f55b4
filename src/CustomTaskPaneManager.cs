/*
 * Shows a task pane holding a control of the given type for the active workbook, building it once
 * per workbook name and title and reusing it on later calls. A static dictionary holds the panes
 * for the life of the process. A stored pane that throws when its Visible property is read is
 * dropped and rebuilt.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using System.Collections.Generic;

namespace SyneDex
{
    public class CustomTaskPaneManager
    {
        /// <summary>
        /// Keys join the workbook name and the pane title with no separator, e.g. "Book1" and
        /// "Trace" give "Book1Trace".
        /// </summary>
        private static readonly Dictionary<string, CustomTaskPane> CustomTaskPanes = new Dictionary<string, CustomTaskPane>();

        public static CustomTaskPane BuildCustomTaskPane(System.Type type, string title, int width, MsoCTPDockPosition dockPosition)
        {
            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // With no workbook open there is no name to key on, so a workbook and a sheet are
            // added before the key is built.
            if (app.ActiveWorkbook == null)
            {
                app.Workbooks.Add(System.Type.Missing);
                app.Sheets.Add(System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
            }
            var WBnameTitle = app.ActiveWorkbook.Name + title;
            bool WBnameTitleExists;
            CustomTaskPane userControlForWorkBook;
            WBnameTitleExists = CustomTaskPanes.TryGetValue(WBnameTitle, out userControlForWorkBook);
            if (WBnameTitleExists)
            {
                try
                {
                    var IsVisible = userControlForWorkBook.Visible;  // test for inconsistency in which the window close button deletes DictionaryValue but not userControlForWorkBook control
                }

                catch (System.Exception)
                {
                    // Removing the entry and clearing the flag sends control into the creation
                    // branch below, so the caller still gets a working pane.
                    CustomTaskPanes.Remove(WBnameTitle);
                    WBnameTitleExists = false;
                }
            }

            if (!WBnameTitleExists)
            {
                userControlForWorkBook = CustomTaskPaneFactory.CreateCustomTaskPane(type, title);
                userControlForWorkBook.DockPosition = dockPosition;
                userControlForWorkBook.Width = width;
                CustomTaskPanes.Add(WBnameTitle, userControlForWorkBook);
            }
            // Runs for reused panes as well as new ones, so a pane the user had hidden is shown
            // again.
            userControlForWorkBook.Visible = true;

            return userControlForWorkBook;

        }
    }
}
