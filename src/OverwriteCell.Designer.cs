using System.Runtime.CompilerServices;
using Microsoft.VisualBasic.CompilerServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System;

namespace SyneDex
{
    [DesignerGenerated()]
    public class OverWriteCell : Form
    {

        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(OverWriteCell));
            OverwriteYes = new System.Windows.Forms.Button();
            OverwriteYes.Click += new EventHandler(OverwriteYes_Click);
            Button2 = new System.Windows.Forms.Button();
            Button2.Click += new EventHandler(Button2_Click);
            Label1 = new System.Windows.Forms.Label();
            SuspendLayout();
            OverwriteYes.Location = new System.Drawing.Point(175, 15);
            OverwriteYes.Name = "OverwriteYes";
            OverwriteYes.Size = new System.Drawing.Size(42, 24);
            OverwriteYes.TabIndex = 0;
            OverwriteYes.Text = "Yes";
            OverwriteYes.UseVisualStyleBackColor = true;
            Button2.Location = new System.Drawing.Point(223, 16);
            Button2.Name = "Button2";
            Button2.Size = new System.Drawing.Size(46, 23);
            Button2.TabIndex = 1;
            Button2.Text = "No";
            Button2.UseVisualStyleBackColor = true;
            Label1.AutoSize = true;
            Label1.Location = new System.Drawing.Point(13, 21);
            Label1.Name = "Label1";
            Label1.Size = new System.Drawing.Size(123, 13);
            Label1.TabIndex = 2;
            Label1.Text = "Overwrite Cell Contents?";
            AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 13.0F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(316, 46);
            Controls.Add(Label1);
            Controls.Add(Button2);
            Controls.Add(OverwriteYes);
            Name = "OverWriteCell";
            Text = "Destination Cell Is Not Empty";
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            ResumeLayout(false);
            PerformLayout();
        }

        internal Button OverwriteYes;
        internal Button Button2;
        private void OverwriteYes_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void Button2_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.No;
            Close();
        }

        internal Label Label1;
        public OverWriteCell()
        {
            InitializeComponent();
        }
    }
}
