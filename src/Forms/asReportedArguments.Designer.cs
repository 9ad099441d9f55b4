using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
namespace SyneDex
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    public partial class AsReportedArguments : System.Windows.Forms.Form
    {

        //Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if ((disposing) && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        //Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AsReportedArguments));
            this._statementType = new System.Windows.Forms.GroupBox();
            this._StatementTypeSelect = new System.Windows.Forms.ListBox();
            this._submit = new System.Windows.Forms.Button();
            this._submit.Click += new System.EventHandler(submit_Click);
            this._formCancelButton = new System.Windows.Forms.Button();
            this._formCancelButton.Click += new System.EventHandler(formCancelButton_Click);
            this._NumOfPeriods = new System.Windows.Forms.GroupBox();
            this._AllPeriods = new System.Windows.Forms.RadioButton();
            this._DefaultPeriods = new System.Windows.Forms.RadioButton();
            this._CompanyGroupBox = new System.Windows.Forms.GroupBox();
            this._expandToSICGroup = new System.Windows.Forms.CheckBox();
            this._myPeerGroups = new System.Windows.Forms.ComboBox();
            this._Label3 = new System.Windows.Forms.Label();
            this._Label1 = new System.Windows.Forms.Label();
            this._TickerBox = new System.Windows.Forms.TextBox();
            this._TickerBox.KeyUp += new System.Windows.Forms.KeyEventHandler(TickerBox_KeyUp);
            this._PeriodTypeGroupBox = new System.Windows.Forms.GroupBox();
            this._Cumulative = new System.Windows.Forms.RadioButton();
            this._Combined = new System.Windows.Forms.RadioButton();
            this._annual = new System.Windows.Forms.RadioButton();
            this._quarterly = new System.Windows.Forms.RadioButton();
            this._PointInTime = new System.Windows.Forms.GroupBox();
            this._PITOn = new System.Windows.Forms.RadioButton();
            this._PITOff = new System.Windows.Forms.RadioButton();
            this._PITToolTip = new System.Windows.Forms.ToolTip(this.components);
            this._descendingDates = new System.Windows.Forms.RadioButton();
            this._AscendingDates = new System.Windows.Forms.RadioButton();
            this._DateOrder = new System.Windows.Forms.GroupBox();
            this._TruncateBox = new System.Windows.Forms.GroupBox();
            this._TruncateMillions = new System.Windows.Forms.RadioButton();
            this._TruncateThousands = new System.Windows.Forms.RadioButton();
            this._None = new System.Windows.Forms.RadioButton();
            this._GroupBox1 = new System.Windows.Forms.GroupBox();
            this._InsertFormulasOff = new System.Windows.Forms.RadioButton();
            this._InsertFormulasOn = new System.Windows.Forms.RadioButton();
            this._statementType.SuspendLayout();
            this._NumOfPeriods.SuspendLayout();
            this._CompanyGroupBox.SuspendLayout();
            this._PeriodTypeGroupBox.SuspendLayout();
            this._PointInTime.SuspendLayout();
            this._DateOrder.SuspendLayout();
            this._TruncateBox.SuspendLayout();
            this._GroupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statementType
            // 
            this._statementType.Controls.Add(this._StatementTypeSelect);
            this._statementType.Location = new System.Drawing.Point(37, 425);
            this._statementType.Name = "statementType";
            this._statementType.Size = new System.Drawing.Size(232, 100);
            this._statementType.TabIndex = 6;
            this._statementType.TabStop = false;
            this._statementType.Text = "Statement Type";
            this._StatementTypeSelect.FormattingEnabled = true;
            this._StatementTypeSelect.Items.AddRange(new object[] { "Income Statement", "Balance Sheet", "Cash Flows" });
            this._StatementTypeSelect.Location = new System.Drawing.Point(17, 19);
            this._StatementTypeSelect.Name = "StatementTypeSelect";
            this._StatementTypeSelect.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this._StatementTypeSelect.Size = new System.Drawing.Size(157, 69);
            this._StatementTypeSelect.TabIndex = 10;
            // 
            // submit
            // 
            this._submit.Location = new System.Drawing.Point(37, 531);
            this._submit.Name = "submit";
            this._submit.Size = new System.Drawing.Size(75, 23);
            this._submit.TabIndex = 7;
            this._submit.Text = "Submit";
            this._submit.UseVisualStyleBackColor = true;
            // 
            // formCancelButton
            // 
            this._formCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._formCancelButton.Location = new System.Drawing.Point(136, 531);
            this._formCancelButton.Name = "formCancelButton";
            this._formCancelButton.Size = new System.Drawing.Size(75, 23);
            this._formCancelButton.TabIndex = 8;
            this._formCancelButton.Text = "Cancel";
            this._formCancelButton.UseVisualStyleBackColor = true;
            // 
            // NumOfPeriods
            // 
            this._NumOfPeriods.Controls.Add(this._AllPeriods);
            this._NumOfPeriods.Controls.Add(this._DefaultPeriods);
            this._NumOfPeriods.Location = new System.Drawing.Point(37, 145);
            this._NumOfPeriods.Name = "NumOfPeriods";
            this._NumOfPeriods.Size = new System.Drawing.Size(232, 47);
            this._NumOfPeriods.TabIndex = 3;
            this._NumOfPeriods.TabStop = false;
            this._NumOfPeriods.Text = "Number of Periods/History";
            this._PITToolTip.SetToolTip(this._NumOfPeriods, "Amount of history to get.");
            // 
            // allPeriods
            // 
            this._AllPeriods.AutoSize = true;
            this._AllPeriods.Location = new System.Drawing.Point(83, 19);
            this._AllPeriods.Name = "AllPeriods";
            this._AllPeriods.Size = new System.Drawing.Size(36, 17);
            this._AllPeriods.TabIndex = 1;
            this._AllPeriods.TabStop = true;
            this._AllPeriods.Text = "All";
            this._AllPeriods.UseVisualStyleBackColor = true;
            // 
            // defaultPeriods
            // 
            this._DefaultPeriods.AutoSize = true;
            this._DefaultPeriods.Checked = true;
            this._DefaultPeriods.Location = new System.Drawing.Point(18, 20);
            this._DefaultPeriods.Name = "DefaultPeriods";
            this._DefaultPeriods.Size = new System.Drawing.Size(59, 17);
            this._DefaultPeriods.TabIndex = 0;
            this._DefaultPeriods.TabStop = true;
            this._DefaultPeriods.Text = "Default";
            this._DefaultPeriods.UseVisualStyleBackColor = true;
            // 
            // CompanyGroupBox
            // 
            this._CompanyGroupBox.AccessibleDescription = "Select Company or Peer Group";
            this._CompanyGroupBox.AccessibleName = "Select Company or Peer Group";
            this._CompanyGroupBox.Controls.Add(this._expandToSICGroup);
            this._CompanyGroupBox.Controls.Add(this._myPeerGroups);
            this._CompanyGroupBox.Controls.Add(this._Label3);
            this._CompanyGroupBox.Controls.Add(this._Label1);
            this._CompanyGroupBox.Controls.Add(this._TickerBox);
            this._CompanyGroupBox.Location = new System.Drawing.Point(37, 12);
            this._CompanyGroupBox.Name = "CompanyGroupBox";
            this._CompanyGroupBox.Size = new System.Drawing.Size(439, 74);
            this._CompanyGroupBox.TabIndex = 0;
            this._CompanyGroupBox.TabStop = false;
            this._CompanyGroupBox.Text = "Company/Peer Group";
            // 
            // expandToSICGroup
            // 
            this._expandToSICGroup.AutoSize = true;
            this._expandToSICGroup.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
            this._expandToSICGroup.Location = new System.Drawing.Point(329, 23);
            this._expandToSICGroup.Name = "expandToSICGroup";
            this._expandToSICGroup.Size = new System.Drawing.Size(90, 14);
            this._expandToSICGroup.TabIndex = 1;
            this._expandToSICGroup.Text = "Expand to sic group";
            this._expandToSICGroup.UseVisualStyleBackColor = true;
            // 
            // myPeerGroups
            // 
            this._myPeerGroups.AccessibleDescription = "Peer Group Dropdown";
            this._myPeerGroups.AccessibleName = "Peer Group Dropdown";
            this._myPeerGroups.AccessibleRole = System.Windows.Forms.AccessibleRole.DropList;
            this._myPeerGroups.FormattingEnabled = true;
            this._myPeerGroups.Location = new System.Drawing.Point(124, 44);
            this._myPeerGroups.Name = "myPeerGroups";
            this._myPeerGroups.Size = new System.Drawing.Size(199, 21);
            this._myPeerGroups.TabIndex = 2;
            this._myPeerGroups.Text = "None";
            // 
            // Label3
            // 
            this._Label3.AccessibleDescription = "Select Peer Group";
            this._Label3.AccessibleName = "Peer Group";
            this._Label3.AutoSize = true;
            this._Label3.Location = new System.Drawing.Point(6, 47);
            this._Label3.Name = "Label3";
            this._Label3.Size = new System.Drawing.Size(76, 13);
            this._Label3.TabIndex = 2;
            this._Label3.Text = "or Peer Group:";
            // 
            // Label1
            // 
            this._Label1.AccessibleDescription = "Company or Ticker";
            this._Label1.AccessibleName = "Company or Ticker";
            this._Label1.AccessibleRole = System.Windows.Forms.AccessibleRole.Text;
            this._Label1.AutoSize = true;
            this._Label1.Location = new System.Drawing.Point(6, 21);
            this._Label1.Name = "Label1";
            this._Label1.Size = new System.Drawing.Size(99, 13);
            this._Label1.TabIndex = 1;
            this._Label1.Text = "Company or Ticker:";
            // 
            // TickerBox
            // 
            this._TickerBox.AccessibleDescription = "Enter Ticker or Company Name";
            this._TickerBox.AccessibleName = "Company or Ticker";
            this._TickerBox.Location = new System.Drawing.Point(124, 18);
            this._TickerBox.Name = "TickerBox";
            this._TickerBox.Size = new System.Drawing.Size(199, 20);
            this._TickerBox.TabIndex = 0;
            this._TickerBox.Text = "GOOG";
            // 
            // PeriodTypeGroupBox
            // 
            this._PeriodTypeGroupBox.Controls.Add(this._Cumulative);
            this._PeriodTypeGroupBox.Controls.Add(this._Combined);
            this._PeriodTypeGroupBox.Controls.Add(this._annual);
            this._PeriodTypeGroupBox.Controls.Add(this._quarterly);
            this._PeriodTypeGroupBox.Location = new System.Drawing.Point(37, 87);
            this._PeriodTypeGroupBox.Name = "PeriodTypeGroupBox";
            this._PeriodTypeGroupBox.Size = new System.Drawing.Size(439, 52);
            this._PeriodTypeGroupBox.TabIndex = 2;
            this._PeriodTypeGroupBox.TabStop = false;
            this._PeriodTypeGroupBox.Text = "Period Type";
            // 
            // cumulative
            // 
            this._Cumulative.AutoSize = true;
            this._Cumulative.Location = new System.Drawing.Point(235, 20);
            this._Cumulative.Name = "Cumulative";
            this._Cumulative.Size = new System.Drawing.Size(77, 17);
            this._Cumulative.TabIndex = 6;
            this._Cumulative.TabStop = true;
            this._Cumulative.Text = "Cumulative";
            this._PITToolTip.SetToolTip(this._Cumulative, "Data from cumulative periods (Y, 3QCUM, 1H, Q1) Only");
            this._Cumulative.UseVisualStyleBackColor = true;
            // 
            // combined
            // 
            this._Combined.AutoSize = true;
            this._Combined.Location = new System.Drawing.Point(156, 19);
            this._Combined.Name = "Combined";
            this._Combined.Size = new System.Drawing.Size(72, 17);
            this._Combined.TabIndex = 5;
            this._Combined.TabStop = true;
            this._Combined.Text = "Combined";
            this._PITToolTip.SetToolTip(this._Combined, "Annual & Quarterly data in same view.");
            this._Combined.UseVisualStyleBackColor = true;
            // 
            // annual
            // 
            this._annual.AutoSize = true;
            this._annual.Checked = true;
            this._annual.Location = new System.Drawing.Point(18, 19);
            this._annual.Name = "annual";
            this._annual.Size = new System.Drawing.Size(58, 17);
            this._annual.TabIndex = 3;
            this._annual.TabStop = true;
            this._annual.Text = "Annual";
            this._annual.UseVisualStyleBackColor = true;
            // 
            // quarterly
            // 
            this._quarterly.AutoSize = true;
            this._quarterly.Location = new System.Drawing.Point(82, 19);
            this._quarterly.Name = "quarterly";
            this._quarterly.Size = new System.Drawing.Size(67, 17);
            this._quarterly.TabIndex = 4;
            this._quarterly.TabStop = true;
            this._quarterly.Text = "Quarterly";
            this._quarterly.UseVisualStyleBackColor = true;
            // 
            // PointInTime
            // 
            this._PointInTime.Controls.Add(this._PITOn);
            this._PointInTime.Controls.Add(this._PITOff);
            this._PointInTime.Location = new System.Drawing.Point(37, 257);
            this._PointInTime.Name = "PointInTime";
            this._PointInTime.Size = new System.Drawing.Size(232, 53);
            this._PointInTime.TabIndex = 5;
            this._PointInTime.TabStop = false;
            this._PointInTime.Text = "As Originally Reported";
            this._PITToolTip.SetToolTip(this._PointInTime, "Turn ON to see data as originally reported, excluding any subsequent revisions or restatements.");
            // 
            // PITOn
            // 
            this._PITOn.AutoSize = true;
            this._PITOn.Location = new System.Drawing.Point(62, 19);
            this._PITOn.Name = "PITOn";
            this._PITOn.Size = new System.Drawing.Size(39, 17);
            this._PITOn.TabIndex = 1;
            this._PITOn.Text = "On";
            this._PITOn.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this._PITToolTip.SetToolTip(this._PITOn, "Turn ON to see data as originally reported, excluding any subsequent revisions or restatements.");
            this._PITOn.UseVisualStyleBackColor = true;
            // 
            // PITOff
            // 
            this._PITOff.AutoSize = true;
            this._PITOff.Checked = true;
            this._PITOff.Location = new System.Drawing.Point(17, 19);
            this._PITOff.Name = "PITOff";
            this._PITOff.Size = new System.Drawing.Size(39, 17);
            this._PITOff.TabIndex = 0;
            this._PITOff.TabStop = true;
            this._PITOff.Text = "Off";
            this._PITToolTip.SetToolTip(this._PITOff, "Turn ON to see data as originally reported, excluding any subsequent revisions or restatements.");
            this._PITOff.UseVisualStyleBackColor = true;
            // 
            // _PITToolTip
            // 
            this._PITToolTip.Tag = "Point in time data help.";
            // 
            // descendingDates
            // 
            this._descendingDates.AutoSize = true;
            this._descendingDates.Checked = true;
            this._descendingDates.Location = new System.Drawing.Point(18, 19);
            this._descendingDates.Name = "descendingDates";
            this._descendingDates.Size = new System.Drawing.Size(82, 17);
            this._descendingDates.TabIndex = 0;
            this._descendingDates.TabStop = true;
            this._descendingDates.Text = "Descending";
            this._descendingDates.UseVisualStyleBackColor = true;
            // 
            // ascendingDates
            // 
            this._AscendingDates.AutoSize = true;
            this._AscendingDates.Location = new System.Drawing.Point(99, 19);
            this._AscendingDates.Name = "AscendingDates";
            this._AscendingDates.Size = new System.Drawing.Size(75, 17);
            this._AscendingDates.TabIndex = 1;
            this._AscendingDates.TabStop = true;
            this._AscendingDates.Text = "Ascending";
            this._AscendingDates.UseVisualStyleBackColor = true;
            // 
            // DateOrder
            // 
            this._DateOrder.Controls.Add(this._AscendingDates);
            this._DateOrder.Controls.Add(this._descendingDates);
            this._DateOrder.Location = new System.Drawing.Point(37, 198);
            this._DateOrder.Name = "DateOrder";
            this._DateOrder.Size = new System.Drawing.Size(232, 53);
            this._DateOrder.TabIndex = 4;
            this._DateOrder.TabStop = false;
            this._DateOrder.Text = "Date Order";
            // 
            // TruncateBox
            // 
            this._TruncateBox.Controls.Add(this._TruncateMillions);
            this._TruncateBox.Controls.Add(this._TruncateThousands);
            this._TruncateBox.Controls.Add(this._None);
            this._TruncateBox.Location = new System.Drawing.Point(37, 316);
            this._TruncateBox.Name = "TruncateBox";
            this._TruncateBox.Size = new System.Drawing.Size(232, 48);
            this._TruncateBox.TabIndex = 9;
            this._TruncateBox.TabStop = false;
            this._TruncateBox.Text = "Truncate Values";
            // 
            // TruncateMillions
            // 
            this._TruncateMillions.AutoSize = true;
            this._TruncateMillions.Location = new System.Drawing.Point(158, 19);
            this._TruncateMillions.Name = "TruncateMillions";
            this._TruncateMillions.Size = new System.Drawing.Size(59, 17);
            this._TruncateMillions.TabIndex = 2;
            this._TruncateMillions.Text = "Millions";
            this._TruncateMillions.UseVisualStyleBackColor = true;
            // 
            // TruncateThousands
            // 
            this._TruncateThousands.AutoSize = true;
            this._TruncateThousands.Location = new System.Drawing.Point(74, 19);
            this._TruncateThousands.Name = "TruncateThousands";
            this._TruncateThousands.Size = new System.Drawing.Size(78, 17);
            this._TruncateThousands.TabIndex = 1;
            this._TruncateThousands.Text = "Thousands";
            this._TruncateThousands.UseVisualStyleBackColor = true;
            // 
            // none
            // 
            this._None.AutoSize = true;
            this._None.Checked = true;
            this._None.Location = new System.Drawing.Point(17, 19);
            this._None.Name = "None";
            this._None.Size = new System.Drawing.Size(51, 17);
            this._None.TabIndex = 0;
            this._None.TabStop = true;
            this._None.Text = "None";
            this._None.UseVisualStyleBackColor = true;
            // 
            // GroupBox1
            // 
            this._GroupBox1.Controls.Add(this._InsertFormulasOn);
            this._GroupBox1.Controls.Add(this._InsertFormulasOff);
            this._GroupBox1.Location = new System.Drawing.Point(37, 371);
            this._GroupBox1.Name = "GroupBox1";
            this._GroupBox1.Size = new System.Drawing.Size(232, 48);
            this._GroupBox1.TabIndex = 10;
            this._GroupBox1.TabStop = false;
            this._GroupBox1.Text = "Insert Formulas";
            // 
            // InsertFormulasOff
            // 
            this._InsertFormulasOff.AutoSize = true;
            this._InsertFormulasOff.Checked = true;
            this._InsertFormulasOff.Location = new System.Drawing.Point(17, 20);
            this._InsertFormulasOff.Name = "InsertFormulasOff";
            this._InsertFormulasOff.Size = new System.Drawing.Size(39, 17);
            this._InsertFormulasOff.TabIndex = 0;
            this._InsertFormulasOff.TabStop = true;
            this._InsertFormulasOff.Text = "Off";
            this._PITToolTip.SetToolTip(this._InsertFormulasOff, "Where possible insert =miveviaXBRLTag formulas instead of values.");
            this._InsertFormulasOff.UseVisualStyleBackColor = true;
            // 
            // InsertFormulasOn
            // 
            this._InsertFormulasOn.AutoSize = true;
            this._InsertFormulasOn.Location = new System.Drawing.Point(61, 20);
            this._InsertFormulasOn.Name = "InsertFormulasOn";
            this._InsertFormulasOn.Size = new System.Drawing.Size(39, 17);
            this._InsertFormulasOn.TabIndex = 1;
            this._InsertFormulasOn.Text = "On";
            this._InsertFormulasOn.UseVisualStyleBackColor = true;
            // 
            // AsReportedArguments
            // 
            this.AcceptButton = this._submit;
            this.AccessibleDescription = "As Reported Statement";
            this.AccessibleName = "As Reported Statement";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._formCancelButton;
            this.ClientSize = new System.Drawing.Size(517, 564);
            this.Controls.Add(this._GroupBox1);
            this.Controls.Add(this._TruncateBox);
            this.Controls.Add(this._PointInTime);
            this.Controls.Add(this._PeriodTypeGroupBox);
            this.Controls.Add(this._CompanyGroupBox);
            this.Controls.Add(this._DateOrder);
            this.Controls.Add(this._NumOfPeriods);
            this.Controls.Add(this._formCancelButton);
            this.Controls.Add(this._submit);
            this.Controls.Add(this._statementType);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "AsReportedArguments";
            this.Text = "As Reported Statement";
            this._statementType.ResumeLayout(false);
            this._NumOfPeriods.ResumeLayout(false);
            this._NumOfPeriods.PerformLayout();
            this._CompanyGroupBox.ResumeLayout(false);
            this._CompanyGroupBox.PerformLayout();
            this._PeriodTypeGroupBox.ResumeLayout(false);
            this._PeriodTypeGroupBox.PerformLayout();
            this._PointInTime.ResumeLayout(false);
            this._PointInTime.PerformLayout();
            this._DateOrder.ResumeLayout(false);
            this._DateOrder.PerformLayout();
            this._TruncateBox.ResumeLayout(false);
            this._TruncateBox.PerformLayout();
            this._GroupBox1.ResumeLayout(false);
            this._GroupBox1.PerformLayout();
            this.Activated += new System.EventHandler(AsReportedArgumentsForm_Activated);
            this.ResumeLayout(false);
        }

        private GroupBox _statementType;

        internal GroupBox statementType
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _statementType;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _statementType = value;
            }
        }

        private Button _submit;

        internal Button submit
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _submit;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_submit != null)
                {
                    _submit.Click -= new EventHandler(submit_Click);
                }

                _submit = value;
                if (_submit != null)
                {
                    _submit.Click += new EventHandler(submit_Click);
                }
            }
        }

        private Button _formCancelButton;

        internal Button formCancelButton
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _formCancelButton;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_formCancelButton != null)
                {
                    _formCancelButton.Click -= new EventHandler(formCancelButton_Click);
                }

                _formCancelButton = value;
                if (_formCancelButton != null)
                {
                    _formCancelButton.Click += new EventHandler(formCancelButton_Click);
                }
            }
        }

        private GroupBox _NumOfPeriods;

        internal GroupBox NumOfPeriods
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _NumOfPeriods;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _NumOfPeriods = value;
            }
        }

        private GroupBox _CompanyGroupBox;

        internal GroupBox CompanyGroupBox
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _CompanyGroupBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _CompanyGroupBox = value;
            }
        }

        private CheckBox _expandToSICGroup;

        internal CheckBox expandToSICGroup
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _expandToSICGroup;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _expandToSICGroup = value;
            }
        }

        private ComboBox _myPeerGroups;

        internal ComboBox myPeerGroups
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _myPeerGroups;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _myPeerGroups = value;
            }
        }

        private Label _Label3;

        internal Label Label3
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _Label3;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label3 = value;
            }
        }

        private Label _Label1;

        internal Label Label1
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _Label1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label1 = value;
            }
        }

        private TextBox _TickerBox;

        internal TextBox TickerBox
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _TickerBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_TickerBox != null)
                {
                    _TickerBox.KeyUp -= new KeyEventHandler(TickerBox_KeyUp);
                }

                _TickerBox = value;
                if (_TickerBox != null)
                {
                    _TickerBox.KeyUp += new KeyEventHandler(TickerBox_KeyUp);
                }
            }
        }

        private ListBox _StatementTypeSelect;

        internal ListBox StatementTypeSelect
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _StatementTypeSelect;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _StatementTypeSelect = value;
            }
        }

        public string selectedPeriodType
        {
            get
            {
                if (quarterly.Checked)
                {
                    return "quarterly";
                }
                else if (Cumulative.Checked)
                {
                    return "cumulative";
                }
                else if (Combined.Checked)
                {
                    return "combined";
                }
                else
                {
                    return "annual";
                }
            }
        }

        private GroupBox _PeriodTypeGroupBox;

        internal GroupBox PeriodTypeGroupBox
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _PeriodTypeGroupBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PeriodTypeGroupBox = value;
            }
        }

        private GroupBox _PointInTime;

        internal GroupBox PointInTime
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _PointInTime;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PointInTime = value;
            }
        }

        private RadioButton _PITOn;

        internal RadioButton PITOn
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _PITOn;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PITOn = value;
            }
        }

        private RadioButton _PITOff;

        internal RadioButton PITOff
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _PITOff;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PITOff = value;
            }
        }

        private ToolTip _PITToolTip;

        internal ToolTip PITToolTip
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _PITToolTip;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PITToolTip = value;
            }
        }

        private RadioButton _AllPeriods;

        internal RadioButton AllPeriods
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _AllPeriods;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _AllPeriods = value;
            }
        }

        private RadioButton _DefaultPeriods;

        internal RadioButton DefaultPeriods
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _DefaultPeriods;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _DefaultPeriods = value;
            }
        }

        private RadioButton _descendingDates;

        internal RadioButton descendingDates
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _descendingDates;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _descendingDates = value;
            }
        }

        private RadioButton _AscendingDates;

        internal RadioButton AscendingDates
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _AscendingDates;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _AscendingDates = value;
            }
        }

        private GroupBox _DateOrder;

        internal GroupBox DateOrder
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _DateOrder;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _DateOrder = value;
            }
        }

        private RadioButton _annual;

        internal RadioButton annual
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _annual;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _annual = value;
            }
        }

        private RadioButton _quarterly;

        internal RadioButton quarterly
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _quarterly;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _quarterly = value;
            }
        }

        private GroupBox _TruncateBox;

        internal GroupBox TruncateBox
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _TruncateBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TruncateBox = value;
            }
        }

        private RadioButton _TruncateMillions;

        internal RadioButton TruncateMillions
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _TruncateMillions;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TruncateMillions = value;
            }
        }

        private RadioButton _TruncateThousands;

        internal RadioButton TruncateThousands
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _TruncateThousands;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TruncateThousands = value;
            }
        }

        private RadioButton _None;

        internal RadioButton None
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _None;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _None = value;
            }
        }

        private RadioButton _Cumulative;

        internal RadioButton Cumulative
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _Cumulative;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Cumulative = value;
            }
        }

        private RadioButton _Combined;

        internal RadioButton Combined
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _Combined;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Combined = value;
            }
        }

        private GroupBox _GroupBox1;

        internal GroupBox GroupBox1
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _GroupBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _GroupBox1 = value;
            }
        }

        private RadioButton _InsertFormulasOn;

        internal RadioButton InsertFormulasOn
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _InsertFormulasOn;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _InsertFormulasOn = value;
            }
        }

        private RadioButton _InsertFormulasOff;

        internal RadioButton InsertFormulasOff
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _InsertFormulasOff;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _InsertFormulasOff = value;
            }
        }
    }
}
