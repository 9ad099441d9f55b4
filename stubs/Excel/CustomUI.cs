// Stand-in for Excel-DNA's ExcelDna.Integration.CustomUI (not served by any registry): the ribbon base class, the
// ribbon control handed to callbacks, and custom task panes, which here are real WinForms windows holding the control.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelDna.Integration.CustomUI
{
    /// <summary>Base class of an add-in's ribbon; the host binds the CustomUI XML's callbacks to its public methods by name.</summary>
    public class ExcelRibbon
    {
        /// <summary>The CustomUI XML of the ribbon; null means the host takes it from the add-in's .dna file.</summary>
        public virtual string GetCustomUI(string RibbonID) => null;
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
        /// <summary>The active window (Microsoft.Office.Interop.Excel.Window).</summary>
        object Context { get; }
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4,
    }

    public delegate void CustomTaskPaneVisibleStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);
    public delegate void CustomTaskPaneDockPositionStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

    public static class CustomTaskPaneFactory
    {
        /// <summary>Creates (hidden) a pane window holding a new instance of the control type, docked Fill.</summary>
        public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title) =>
            new CustomTaskPane((Control)Activator.CreateInstance(userControlType), title);

        public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title, object parent) =>
            CreateCustomTaskPane(userControlType, title);
    }

    /// <summary>A task pane: a non-modal tool window beside the "Excel" screen area; closing it only hides it.</summary>
    public class CustomTaskPane
    {
        readonly Form form;
        readonly Control content;
        MsoCTPDockPosition dock = MsoCTPDockPosition.msoCTPDockPositionRight;
        bool deleted, visible;

        public event CustomTaskPaneVisibleStateChangeEventHandler VisibleStateChange;
        public event CustomTaskPaneDockPositionStateChangeEventHandler DockPositionStateChange;

        internal CustomTaskPane(Control content, string title)
        {
            this.content = content;
            form = new Form
            {
                Text = title,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                StartPosition = FormStartPosition.Manual,
                Width = 300,
                Height = 600,
            };
            content.Dock = DockStyle.Fill;
            form.Controls.Add(content);
            form.FormClosing += (s, e) =>
            {
                if (deleted || e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Visible = false;
            };
            Place();
        }

        void Check()
        {
            if (deleted) throw new InvalidOperationException("The task pane has been deleted.");
        }

        public object ContentControl { get { Check(); return content; } }
        public object Window => ExcelStandIn.ExcelHost.Current?.Application.ActiveWindow;

        public string Title { get { Check(); return form.Text; } }

        public bool Visible
        {
            get { Check(); return visible; }
            set
            {
                Check();
                if (value == visible) return;
                visible = value;
                if (value) { Place(); form.Show(); form.BringToFront(); }
                else form.Hide();
                VisibleStateChange?.Invoke(this);
            }
        }

        public int Width { get { Check(); return form.Width; } set { Check(); form.Width = value; Place(); } }
        public int Height { get { Check(); return form.Height; } set { Check(); form.Height = value; Place(); } }

        public MsoCTPDockPosition DockPosition
        {
            get { Check(); return dock; }
            set { Check(); if (dock == value) return; dock = value; Place(); DockPositionStateChange?.Invoke(this); }
        }

        void Place()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            switch (dock)
            {
                case MsoCTPDockPosition.msoCTPDockPositionLeft:
                    form.Bounds = new Rectangle(area.Left, area.Top, Math.Min(form.Width, area.Width), area.Height); break;
                case MsoCTPDockPosition.msoCTPDockPositionRight:
                    form.Bounds = new Rectangle(Math.Max(area.Left, area.Right - form.Width), area.Top, Math.Min(form.Width, area.Width), area.Height); break;
                case MsoCTPDockPosition.msoCTPDockPositionTop:
                    form.Bounds = new Rectangle(area.Left, area.Top, area.Width, Math.Min(form.Height, area.Height)); break;
                case MsoCTPDockPosition.msoCTPDockPositionBottom:
                    form.Bounds = new Rectangle(area.Left, Math.Max(area.Top, area.Bottom - form.Height), area.Width, Math.Min(form.Height, area.Height)); break;
                default:
                    form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2); break;
            }
        }

        /// <summary>Removes the pane: its window is closed and the object can no longer be used.</summary>
        public void Delete()
        {
            if (deleted) return;
            deleted = true;
            visible = false;
            form.Close();
            form.Dispose();
        }
    }
}
