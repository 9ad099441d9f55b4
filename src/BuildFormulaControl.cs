/*
 * Provides the task-pane control that builds data-retrieval formulas in the active worksheet. The
 * user picks a metric in one of three mutually exclusive search boxes (standardized metric, XBRL
 * tag or text section), then a company, peer group, SIC expansion or the whole universe, and a
 * period and year. Insert, or Enter in a search box, turns those choices into one formula in the
 * active cell or into a block of per-company formulas. An embedded WebView2 page can also choose
 * metrics or custom company lists and post them back through HandleBrowserMessageSelected.
 * Suggestions come from lazily cached API lookups and from an in-memory word index over the
 * available data points, shown in a ListBox created in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using ExcelDna.Integration.CustomUI;
using ExcelDna.Integration;
using RestSharp;
using Range = Microsoft.Office.Interop.Excel.Range;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace SyneDex
{
	/// <summary>
	/// Every control field is wrapped by a property whose setter moves event handlers from the old
	/// control to the new one; InitializeComponent wires the handlers directly on the fields
	/// instead.
	/// </summary>
	[ComVisible(true)]
	[DesignerGenerated()]
	public class BuildFormulaControl : UserControl
	{

		//UserControl overrides dispose to clean up the component list.
		[DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			// components holds only the ToolTip; child controls are disposed by base.Dispose,
			// which runs in finally even if disposing components throws.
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

		//Required by the Windows Form Designer

		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Several boxes send both Click and TextChanged to the same handler, so just clicking a
		/// box makes it the active search source. The ticker and XBRL tag boxes share
		/// TickerBox_KeyUp, which tells them apart by sender. Layout is suspended while controls
		/// are added and resumed at the end.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._metricsearch = new System.Windows.Forms.TextBox();
			this._metricsearch.Click += new System.EventHandler(this.facesearch_TextChanged);
			this._metricsearch.TextChanged += new System.EventHandler(this.facesearch_TextChanged);
			this._metricsearch.KeyUp += new System.Windows.Forms.KeyEventHandler(this.metricsearch_KeyUp);
			this._metricsearch.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.metricsearch_PreviewKeyDown);
			this._metricsearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.metricsearch_KeyDown);
			this._SearchMetricsGroupBox = new System.Windows.Forms.GroupBox();
			this._StandardizedLink = new System.Windows.Forms.LinkLabel();
			this._StandardizedLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.StandardizedLink_LinkClicked);
			this._XBRLTextTagBox = new System.Windows.Forms.TextBox();
			this._XBRLTextTagBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.XBRLTextTagBox_KeyUp);
			this._XBRLTextTagBox.TextChanged += new System.EventHandler(this.XBRLTextTagBox_TextChanged);
			this._XBRLTextTagBox.Click += new System.EventHandler(this.XBRLTextTagBox_TextChanged);
			this._Label8 = new System.Windows.Forms.Label();
			this._metricOnly = new System.Windows.Forms.CheckBox();
			this._Label4 = new System.Windows.Forms.Label();
			this._XBRLTagBox = new System.Windows.Forms.TextBox();
			this._XBRLTagBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SearchKeyDown);
			this._XBRLTagBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TickerBox_KeyUp);
			this._XBRLTagBox.Click += new System.EventHandler(this.XBRLtagBox_TextChanged);
			this._XBRLTagBox.TextChanged += new System.EventHandler(this.XBRLtagBox_TextChanged);
			this._GroupBox2 = new System.Windows.Forms.GroupBox();
			this._fiscalPeriodRadio = new System.Windows.Forms.RadioButton();
			this._calendarPeriodRadio = new System.Windows.Forms.RadioButton();
			this._calendarPeriodRadio.CheckedChanged += new System.EventHandler(this.calendarPeriodRadio_CheckedChanged);
			this._periodlist = new System.Windows.Forms.ListBox();
			this._periodlist.SelectedIndexChanged += new System.EventHandler(this.periodlist_SelectedIndexChanged);
			this._yearlist = new System.Windows.Forms.ListBox();
			this._yearlist.SelectedIndexChanged += new System.EventHandler(this.yearlist_SelectedIndexChanged);
			this._TickerBox = new System.Windows.Forms.TextBox();
			this._TickerBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TickerBox_KeyUp);
			this._TickerBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TickerBox_KeyDown);
			this._Label1 = new System.Windows.Forms.Label();
			this._Label2 = new System.Windows.Forms.Label();
			this._Label3 = new System.Windows.Forms.Label();
			this._myPeerGroups = new System.Windows.Forms.ComboBox();
			this._myPeerGroups.SelectedIndexChanged += new System.EventHandler(this.myPeerGroups_SelectedIndexChanged);
			this._expandToSICGroup = new System.Windows.Forms.CheckBox();
			this._expandToSICGroup.Click += new System.EventHandler(this.expandToSICGroup_Click);
			this._AsOriginallyReported = new System.Windows.Forms.CheckBox();
			this._CompanyGroupBox = new System.Windows.Forms.GroupBox();
			this._WholeUniverse = new System.Windows.Forms.CheckBox();
			this._WholeUniverse.CheckedChanged += new System.EventHandler(this.WholeUniverse_CheckedChanged);
			this._exploreCompanies = new System.Windows.Forms.LinkLabel();
			this._exploreCompanies.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ExploreCompaniesClicked);
			this._TimePeriodGroupBox = new System.Windows.Forms.GroupBox();
			this._Label7 = new System.Windows.Forms.Label();
			this._Label6 = new System.Windows.Forms.Label();
			this._Insert = new System.Windows.Forms.Button();
			this._Insert.Click += new System.EventHandler(this.Insert_Click);
			this._ToolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
			this._SearchMetricsGroupBox.SuspendLayout();
			this._GroupBox2.SuspendLayout();
			this._CompanyGroupBox.SuspendLayout();
			this._TimePeriodGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
			this.SuspendLayout();
			// _metricsearch
			this._metricsearch.AccessibleName = "Search standardized metrics";
			this._metricsearch.Location = new System.Drawing.Point(275, 50);
			this._metricsearch.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._metricsearch.Name = "_metricsearch";
			this._metricsearch.Size = new System.Drawing.Size(588, 38);
			this._metricsearch.TabIndex = 1;
			this._ToolTip1.SetToolTip(this._metricsearch, "Search for standardized metrics.");
			// SearchMetricsGroupBox
			this._SearchMetricsGroupBox.Controls.Add(this._StandardizedLink);
			this._SearchMetricsGroupBox.Controls.Add(this._XBRLTextTagBox);
			this._SearchMetricsGroupBox.Controls.Add(this._Label8);
			this._SearchMetricsGroupBox.Controls.Add(this._metricOnly);
			this._SearchMetricsGroupBox.Controls.Add(this._Label4);
			this._SearchMetricsGroupBox.Controls.Add(this._XBRLTagBox);
			this._SearchMetricsGroupBox.Controls.Add(this._metricsearch);
			this._SearchMetricsGroupBox.Location = new System.Drawing.Point(13, 7);
			this._SearchMetricsGroupBox.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._SearchMetricsGroupBox.Name = "_SearchMetricsGroupBox";
			this._SearchMetricsGroupBox.Padding = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._SearchMetricsGroupBox.Size = new System.Drawing.Size(1163, 262);
			this._SearchMetricsGroupBox.TabIndex = 0;
			this._SearchMetricsGroupBox.TabStop = false;
			this._SearchMetricsGroupBox.Text = "Search Metrics";
			// _StandardizedLink
			this._StandardizedLink.AutoSize = true;
			this._StandardizedLink.LinkColor = System.Drawing.Color.DarkGoldenrod;
			this._StandardizedLink.Location = new System.Drawing.Point(72, 62);
			this._StandardizedLink.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._StandardizedLink.Name = "_StandardizedLink";
			this._StandardizedLink.Size = new System.Drawing.Size(184, 32);
			this._StandardizedLink.TabIndex = 22;
			this._StandardizedLink.TabStop = true;
			this._StandardizedLink.Text = "Standardized";
			this._ToolTip1.SetToolTip(this._StandardizedLink, "List of all standardized metrics");
			// _XBRLTextTagBox
			this._XBRLTextTagBox.Location = new System.Drawing.Point(275, 179);
			this._XBRLTextTagBox.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._XBRLTextTagBox.Name = "_XBRLTextTagBox";
			this._XBRLTextTagBox.Size = new System.Drawing.Size(588, 38);
			this._XBRLTextTagBox.TabIndex = 21;
			// _Label8
			this._Label8.AutoSize = true;
			this._Label8.Location = new System.Drawing.Point(72, 179);
			this._Label8.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label8.Name = "_Label8";
			this._Label8.Size = new System.Drawing.Size(173, 32);
			this._Label8.TabIndex = 20;
			this._Label8.Text = "Text Section";
			// _metricOnly
			this._metricOnly.AutoSize = true;
			this._metricOnly.BackColor = System.Drawing.Color.Transparent;
			this._metricOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this._metricOnly.Location = new System.Drawing.Point(885, 62);
			this._metricOnly.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._metricOnly.Name = "_metricOnly";
			this._metricOnly.Size = new System.Drawing.Size(206, 33);
			this._metricOnly.TabIndex = 19;
			this._metricOnly.Text = "Metric Name Only";
			this._ToolTip1.SetToolTip(this._metricOnly, "Insert only the metric name.  Useful for building formulas.");
			this._metricOnly.UseVisualStyleBackColor = false;
			// _Label4
			this._Label4.AutoSize = true;
			this._Label4.Location = new System.Drawing.Point(72, 123);
			this._Label4.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label4.Name = "_Label4";
			this._Label4.Size = new System.Drawing.Size(145, 32);
			this._Label4.TabIndex = 15;
			this._Label4.Text = "XBRL Tag";
			// _XBRLTagBox
			this._XBRLTagBox.AccessibleName = "Search XBRL tags";
			this._XBRLTagBox.Location = new System.Drawing.Point(275, 117);
			this._XBRLTagBox.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._XBRLTagBox.Name = "_XBRLTagBox";
			this._XBRLTagBox.Size = new System.Drawing.Size(588, 38);
			this._XBRLTagBox.TabIndex = 2;
			this._ToolTip1.SetToolTip(this._XBRLTagBox, "(Advanced) Search for metrics by XBRL tag.");
			// GroupBox2
			this._GroupBox2.Controls.Add(this._fiscalPeriodRadio);
			this._GroupBox2.Controls.Add(this._calendarPeriodRadio);
			this._GroupBox2.Location = new System.Drawing.Point(16, 43);
			this._GroupBox2.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._GroupBox2.Name = "_GroupBox2";
			this._GroupBox2.Padding = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._GroupBox2.Size = new System.Drawing.Size(285, 148);
			this._GroupBox2.TabIndex = 8;
			this._GroupBox2.TabStop = false;
			this._GroupBox2.Text = "Type";
			// fiscalPeriodRadio
			this._fiscalPeriodRadio.AutoSize = true;
			this._fiscalPeriodRadio.Location = new System.Drawing.Point(16, 95);
			this._fiscalPeriodRadio.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._fiscalPeriodRadio.Name = "_fiscalPeriodRadio";
			this._fiscalPeriodRadio.Size = new System.Drawing.Size(212, 60);
			this._fiscalPeriodRadio.TabIndex = 1;
			this._fiscalPeriodRadio.Text = "Fiscal";
			this._ToolTip1.SetToolTip(this._fiscalPeriodRadio, "Fiscal periods used by the filers");
			this._fiscalPeriodRadio.UseVisualStyleBackColor = true;
			// calendarPeriodRadio
			this._calendarPeriodRadio.AutoSize = true;
			this._calendarPeriodRadio.Checked = true;
			this._calendarPeriodRadio.Location = new System.Drawing.Point(16, 43);
			this._calendarPeriodRadio.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._calendarPeriodRadio.Name = "_calendarPeriodRadio";
			this._calendarPeriodRadio.Size = new System.Drawing.Size(280, 60);
			this._calendarPeriodRadio.TabIndex = 0;
			this._calendarPeriodRadio.TabStop = true;
			this._calendarPeriodRadio.Text = "Calendar";
			this._ToolTip1.SetToolTip(this._calendarPeriodRadio, "Standardized Calendar Periods");
			this._calendarPeriodRadio.UseVisualStyleBackColor = true;
			// periodlist
			this._periodlist.AccessibleName = "Fiscal or calendar period";
			this._periodlist.FormattingEnabled = true;
			this._periodlist.ItemHeight = 31;
			this._periodlist.Location = new System.Drawing.Point(317, 62);
			this._periodlist.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._periodlist.Name = "_periodlist";
			this._periodlist.Size = new System.Drawing.Size(100, 159);
			this._periodlist.TabIndex = 9;
			this._ToolTip1.SetToolTip(this._periodlist, "Select calendar period for which to get metrics.");
			// yearlist
			this._yearlist.AccessibleName = "Year";
			this._yearlist.FormattingEnabled = true;
			this._yearlist.ItemHeight = 31;
			this._yearlist.Location = new System.Drawing.Point(440, 62);
			this._yearlist.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._yearlist.Name = "_yearlist";
			this._yearlist.Size = new System.Drawing.Size(156, 159);
			this._yearlist.TabIndex = 10;
			this._ToolTip1.SetToolTip(this._yearlist, "Select year for which to get metrics.");
			// _TickerBox
			this._TickerBox.AccessibleName = "Company or Ticker";
			this._TickerBox.Location = new System.Drawing.Point(331, 43);
			this._TickerBox.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._TickerBox.Name = "_TickerBox";
			this._TickerBox.Size = new System.Drawing.Size(529, 38);
			this._TickerBox.TabIndex = 11;
			this._TickerBox.Text = "GOOG";
			this._ToolTip1.SetToolTip(this._TickerBox, "Search for companies by ticker or name.");
			// _Label1
			this._Label1.AutoSize = true;
			this._Label1.Location = new System.Drawing.Point(16, 50);
			this._Label1.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label1.Name = "_Label1";
			this._Label1.Size = new System.Drawing.Size(252, 32);
			this._Label1.TabIndex = 12;
			this._Label1.Text = "Company or Ticker";
			// Label2
			this._Label2.AutoSize = true;
			this._Label2.BackColor = System.Drawing.SystemColors.ControlDark;
			this._Label2.Location = new System.Drawing.Point(-45, 541);
			this._Label2.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label2.MaximumSize = new System.Drawing.Size(0, 2);
			this._Label2.MinimumSize = new System.Drawing.Size(1867, 0);
			this._Label2.Name = "_Label2";
			this._Label2.Size = new System.Drawing.Size(1867, 2);
			this._Label2.TabIndex = 0;
			// _Label3
			this._Label3.AutoSize = true;
			this._Label3.Location = new System.Drawing.Point(16, 112);
			this._Label3.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label3.Name = "_Label3";
			this._Label3.Size = new System.Drawing.Size(161, 32);
			this._Label3.TabIndex = 14;
			this._Label3.Text = "Peer Group";
			// myPeerGroups
			this._myPeerGroups.AccessibleName = "Choose Peer Group";
			this._myPeerGroups.DropDownStyle = ComboBoxStyle.DropDownList;
			this._myPeerGroups.FormattingEnabled = true;
			this._myPeerGroups.Location = new System.Drawing.Point(331, 105);
			this._myPeerGroups.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._myPeerGroups.Name = "_myPeerGroups";
			this._myPeerGroups.Size = new System.Drawing.Size(529, 39);
			this._myPeerGroups.TabIndex = 15;
			this._ToolTip1.SetToolTip(this._myPeerGroups, "Get metrics for members of a peer group you have created on mivevia.example.");
			// expandToSICGroup
			this._expandToSICGroup.AutoSize = true;
			this._expandToSICGroup.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this._expandToSICGroup.Location = new System.Drawing.Point(885, 57);
			this._expandToSICGroup.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._expandToSICGroup.Name = "_expandToSICGroup";
			this._expandToSICGroup.Size = new System.Drawing.Size(232, 33);
			this._expandToSICGroup.TabIndex = 16;
			this._expandToSICGroup.Text = "Expand to SIC group";
			this._ToolTip1.SetToolTip(this._expandToSICGroup, "Get metrics for all companies in this company\'s Standard Industrial Classification");
			this._expandToSICGroup.UseVisualStyleBackColor = true;
			// AsOriginallyReported
			this._AsOriginallyReported.AutoSize = true;
			this._AsOriginallyReported.Location = new System.Drawing.Point(16, 241);
			this._AsOriginallyReported.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._AsOriginallyReported.Name = "_AsOriginallyReported";
			this._AsOriginallyReported.Size = new System.Drawing.Size(342, 36);
			this._AsOriginallyReported.TabIndex = 17;
			this._AsOriginallyReported.Text = "As-Originally-Reported";
			this._ToolTip1.SetToolTip(this._AsOriginallyReported, "Originally reported values without subsequent revisions. ");
			this._AsOriginallyReported.UseVisualStyleBackColor = true;
			// _CompanyGroupBox
			this._CompanyGroupBox.Controls.Add(this._WholeUniverse);
			this._CompanyGroupBox.Controls.Add(this._exploreCompanies);
			this._CompanyGroupBox.Controls.Add(this._expandToSICGroup);
			this._CompanyGroupBox.Controls.Add(this._myPeerGroups);
			this._CompanyGroupBox.Controls.Add(this._Label3);
			this._CompanyGroupBox.Controls.Add(this._Label1);
			this._CompanyGroupBox.Controls.Add(this._TickerBox);
			this._CompanyGroupBox.Location = new System.Drawing.Point(13, 284);
			this._CompanyGroupBox.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._CompanyGroupBox.Name = "_CompanyGroupBox";
			this._CompanyGroupBox.Padding = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._CompanyGroupBox.Size = new System.Drawing.Size(1163, 250);
			this._CompanyGroupBox.TabIndex = 2;
			this._CompanyGroupBox.TabStop = false;
			this._CompanyGroupBox.Text = "Company/Peer Group";
			// _WholeUniverse
			this._WholeUniverse.AutoSize = true;
			this._WholeUniverse.Location = new System.Drawing.Point(331, 169);
			this._WholeUniverse.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._WholeUniverse.Name = "_WholeUniverse";
			this._WholeUniverse.Size = new System.Drawing.Size(253, 36);
			this._WholeUniverse.TabIndex = 18;
			this._WholeUniverse.Text = "Whole Universe";
			this._ToolTip1.SetToolTip(this._WholeUniverse, "Get data for all companies");
			this._WholeUniverse.UseVisualStyleBackColor = true;
			// _exploreCompanies
			this._exploreCompanies.AutoSize = true;
			this._exploreCompanies.LinkColor = System.Drawing.Color.DarkGoldenrod;
			this._exploreCompanies.Location = new System.Drawing.Point(877, 114);
			this._exploreCompanies.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._exploreCompanies.Name = "_exploreCompanies";
			this._exploreCompanies.Size = new System.Drawing.Size(264, 32);
			this._exploreCompanies.TabIndex = 17;
			this._exploreCompanies.TabStop = true;
			this._exploreCompanies.Tag = "False";
			this._exploreCompanies.Text = "Choose Companies";
			this._exploreCompanies.VisitedLinkColor = System.Drawing.Color.DarkGoldenrod;
			// _TimePeriodGroupBox
			this._TimePeriodGroupBox.Controls.Add(this._Label7);
			this._TimePeriodGroupBox.Controls.Add(this._Label6);
			this._TimePeriodGroupBox.Controls.Add(this._AsOriginallyReported);
			this._TimePeriodGroupBox.Controls.Add(this._GroupBox2);
			this._TimePeriodGroupBox.Controls.Add(this._periodlist);
			this._TimePeriodGroupBox.Controls.Add(this._yearlist);
			this._TimePeriodGroupBox.Location = new System.Drawing.Point(1203, 7);
			this._TimePeriodGroupBox.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._TimePeriodGroupBox.Name = "_TimePeriodGroupBox";
			this._TimePeriodGroupBox.Padding = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._TimePeriodGroupBox.Size = new System.Drawing.Size(619, 339);
			this._TimePeriodGroupBox.TabIndex = 1;
			this._TimePeriodGroupBox.TabStop = false;
			this._TimePeriodGroupBox.Text = "Period";
			// _Label7
			this._Label7.AutoSize = true;
			this._Label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this._Label7.Location = new System.Drawing.Point(451, 24);
			this._Label7.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label7.Name = "_Label7";
			this._Label7.Size = new System.Drawing.Size(64, 29);
			this._Label7.TabIndex = 19;
			this._Label7.Text = "Year";
			// Label6
			this._Label6.AutoSize = true;
			this._Label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this._Label6.Location = new System.Drawing.Point(325, 24);
			this._Label6.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
			this._Label6.Name = "_Label6";
			this._Label6.Size = new System.Drawing.Size(85, 29);
			this._Label6.TabIndex = 18;
			this._Label6.Text = "Period";
			// Insert
			this._Insert.BackColor = System.Drawing.Color.Goldenrod;
			this._Insert.Location = new System.Drawing.Point(1344, 398);
			this._Insert.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this._Insert.Name = "_Insert";
			this._Insert.Size = new System.Drawing.Size(309, 67);
			this._Insert.TabIndex = 3;
			this._Insert.Text = "Insert";
			this._ToolTip1.SetToolTip(this._Insert, "Insert metric formula in selected cell.");
			this._Insert.UseVisualStyleBackColor = false;
			// webView21
			this.webView21.CreationProperties = null;
			this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
			this.webView21.Location = new System.Drawing.Point(13, 546);
			this.webView21.Name = "webView21";
			this.webView21.Size = new System.Drawing.Size(1809, 1016);
			this.webView21.TabIndex = 4;
			this.webView21.ZoomFactor = 1;
			// BuildFormulaControl
			this.AccessibleDescription = "Build Formula";
			this.AccessibleName = "Build Formula";
			this.AutoScaleDimensions = new System.Drawing.SizeF(16f, 31f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.webView21);
			this.Controls.Add(this._TimePeriodGroupBox);
			this.Controls.Add(this._CompanyGroupBox);
			this.Controls.Add(this._Label2);
			this.Controls.Add(this._SearchMetricsGroupBox);
			this.Controls.Add(this._Insert);
			this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
			this.Name = "BuildFormulaControl";
			this.Size = new System.Drawing.Size(1843, 1576);
			this._SearchMetricsGroupBox.ResumeLayout(false);
			this._SearchMetricsGroupBox.PerformLayout();
			this._GroupBox2.ResumeLayout(false);
			this._GroupBox2.PerformLayout();
			this._CompanyGroupBox.ResumeLayout(false);
			this._CompanyGroupBox.PerformLayout();
			this._TimePeriodGroupBox.ResumeLayout(false);
			this._TimePeriodGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Backing field for metricsearch, the standardized-metric search box.
		/// </summary>
		private TextBox _metricsearch;
		/// <summary>
		/// The box handlers set exactly one of these three flags, and Insert_Click reads them to
		/// pick which box's text to insert. All start false, so Insert only shows a prompt until a
		/// box has been clicked or edited.
		/// </summary>
		private bool facesearch_active;
		private bool XBRLtagBox_active;
		private bool XBRLTextTagBox_active;
		public static CustomTaskPane ctp;
		/// <summary>
		/// The setter detaches every handler from the old box before attaching them to the new one,
		/// so replacing the control never leaves duplicate or stale subscriptions; Synchronized
		/// locks on the instance.
		/// </summary>
		internal TextBox metricsearch
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _metricsearch;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_metricsearch != null)
				{
					_metricsearch.Click -= facesearch_TextChanged;
					_metricsearch.TextChanged -= facesearch_TextChanged;
					_metricsearch.KeyUp -= metricsearch_KeyUp;
					_metricsearch.PreviewKeyDown -= metricsearch_PreviewKeyDown;
					_metricsearch.KeyDown -= metricsearch_KeyDown;
				}

				_metricsearch = value;
				if (_metricsearch != null)
				{
					_metricsearch.Click += facesearch_TextChanged;
					_metricsearch.TextChanged += facesearch_TextChanged;
					_metricsearch.KeyUp += metricsearch_KeyUp;
					_metricsearch.PreviewKeyDown += metricsearch_PreviewKeyDown;
					_metricsearch.KeyDown += metricsearch_KeyDown;
				}
			}
		}
		private System.Windows.Forms.GroupBox _SearchMetricsGroupBox;
		internal System.Windows.Forms.GroupBox SearchMetricsGroupBox
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _SearchMetricsGroupBox;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_SearchMetricsGroupBox = value;
			}
		}

		private System.Windows.Forms.GroupBox _GroupBox2;
		internal System.Windows.Forms.GroupBox GroupBox2
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _GroupBox2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_GroupBox2 = value;
			}
		}

		private System.Windows.Forms.RadioButton _fiscalPeriodRadio;
		internal System.Windows.Forms.RadioButton fiscalPeriodRadio
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _fiscalPeriodRadio;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_fiscalPeriodRadio = value;
			}
		}

		private System.Windows.Forms.RadioButton _calendarPeriodRadio;
		internal System.Windows.Forms.RadioButton calendarPeriodRadio
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _calendarPeriodRadio;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_calendarPeriodRadio != null)
				{
					_calendarPeriodRadio.CheckedChanged -= calendarPeriodRadio_CheckedChanged;
				}

				_calendarPeriodRadio = value;
				if (_calendarPeriodRadio != null)
				{
					_calendarPeriodRadio.CheckedChanged += calendarPeriodRadio_CheckedChanged;
				}
			}
		}

		private System.Windows.Forms.ListBox _periodlist;
		internal System.Windows.Forms.ListBox periodlist
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _periodlist;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_periodlist != null)
				{
					_periodlist.SelectedIndexChanged -= periodlist_SelectedIndexChanged;
				}

				_periodlist = value;
				if (_periodlist != null)
				{
					_periodlist.SelectedIndexChanged += periodlist_SelectedIndexChanged;
				}
			}
		}

		private System.Windows.Forms.ListBox _yearlist;
		internal System.Windows.Forms.ListBox yearlist
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _yearlist;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_yearlist != null)
				{
					_yearlist.SelectedIndexChanged -= yearlist_SelectedIndexChanged;
				}

				_yearlist = value;
				if (_yearlist != null)
				{
					_yearlist.SelectedIndexChanged += yearlist_SelectedIndexChanged;
				}
			}
		}

		private System.Windows.Forms.TextBox _TickerBox;
		internal System.Windows.Forms.TextBox TickerBox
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
					_TickerBox.KeyUp -= TickerBox_KeyUp;
					_TickerBox.KeyDown -= TickerBox_KeyDown;
				}

				_TickerBox = value;
				if (_TickerBox != null)
				{
					_TickerBox.KeyUp += TickerBox_KeyUp;
					_TickerBox.KeyDown += TickerBox_KeyDown;
				}
			}
		}

		private System.Windows.Forms.Label _Label1;
		internal System.Windows.Forms.Label Label1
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

		private System.Windows.Forms.Label _Label2;
		internal System.Windows.Forms.Label Label2
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _Label2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label2 = value;
			}
		}

		private System.Windows.Forms.Label _Label3;
		internal System.Windows.Forms.Label Label3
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

		private System.Windows.Forms.ComboBox _myPeerGroups;
		internal System.Windows.Forms.ComboBox myPeerGroups
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _myPeerGroups;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_myPeerGroups != null)
				{
					_myPeerGroups.SelectedIndexChanged -= myPeerGroups_SelectedIndexChanged;
				}

				_myPeerGroups = value;
				if (_myPeerGroups != null)
				{
					_myPeerGroups.SelectedIndexChanged += myPeerGroups_SelectedIndexChanged;
				}
			}
		}

		private System.Windows.Forms.Label _Label4;
		internal System.Windows.Forms.Label Label4
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _Label4;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label4 = value;
			}
		}

		private System.Windows.Forms.TextBox _XBRLTagBox;
		internal System.Windows.Forms.TextBox XBRLTagBox
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _XBRLTagBox;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// The XBRL tag box reuses TickerBox_KeyUp for suggestions and SearchKeyDown for
				// Enter.
				if (_XBRLTagBox != null)
				{
					_XBRLTagBox.KeyDown -= SearchKeyDown;
					_XBRLTagBox.KeyUp -= TickerBox_KeyUp;
					_XBRLTagBox.Click -= XBRLtagBox_TextChanged;
					_XBRLTagBox.TextChanged -= XBRLtagBox_TextChanged;
				}

				_XBRLTagBox = value;
				if (_XBRLTagBox != null)
				{
					_XBRLTagBox.KeyDown += SearchKeyDown;
					_XBRLTagBox.KeyUp += TickerBox_KeyUp;
					_XBRLTagBox.Click += XBRLtagBox_TextChanged;
					_XBRLTagBox.TextChanged += XBRLtagBox_TextChanged;
				}
			}
		}

		private System.Windows.Forms.CheckBox _expandToSICGroup;

		internal System.Windows.Forms.CheckBox expandToSICGroup
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _expandToSICGroup;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_expandToSICGroup != null)
				{
					_expandToSICGroup.Click -= expandToSICGroup_Click;
				}

				_expandToSICGroup = value;
				if (_expandToSICGroup != null)
				{
					_expandToSICGroup.Click += expandToSICGroup_Click;
				}
			}
		}

		private System.Windows.Forms.CheckBox _AsOriginallyReported;
		internal System.Windows.Forms.CheckBox AsOriginallyReported
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _AsOriginallyReported;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_AsOriginallyReported = value;
			}
		}

		private System.Windows.Forms.GroupBox _CompanyGroupBox;
		internal System.Windows.Forms.GroupBox CompanyGroupBox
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

		private System.Windows.Forms.GroupBox _TimePeriodGroupBox;
		internal System.Windows.Forms.GroupBox TimePeriodGroupBox
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _TimePeriodGroupBox;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_TimePeriodGroupBox = value;
			}
		}

		private System.Windows.Forms.CheckBox _metricOnly;
		internal System.Windows.Forms.CheckBox metricOnly
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _metricOnly;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_metricOnly = value;
			}
		}

		private System.Windows.Forms.Button _Insert;

		internal System.Windows.Forms.Button Insert
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _Insert;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_Insert != null)
				{
					_Insert.Click -= Insert_Click;
				}

				_Insert = value;
				if (_Insert != null)
				{
					_Insert.Click += Insert_Click;
				}
			}
		}

		private System.Windows.Forms.ToolTip _ToolTip1;
		internal System.Windows.Forms.ToolTip ToolTip1
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _ToolTip1;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_ToolTip1 = value;
			}
		}

		private System.Windows.Forms.LinkLabel _exploreCompanies;
		internal System.Windows.Forms.LinkLabel exploreCompanies
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _exploreCompanies;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_exploreCompanies != null)
				{
					_exploreCompanies.LinkClicked -= ExploreCompaniesClicked;
				}

				_exploreCompanies = value;
				if (_exploreCompanies != null)
				{
					_exploreCompanies.LinkClicked += ExploreCompaniesClicked;
				}
			}
		}

		private System.Windows.Forms.Label _Label7;
		internal System.Windows.Forms.Label Label7
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _Label7;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label7 = value;
			}
		}

		private System.Windows.Forms.Label _Label6;
		internal System.Windows.Forms.Label Label6
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _Label6;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label6 = value;
			}
		}

		private System.Windows.Forms.CheckBox _WholeUniverse;

		internal System.Windows.Forms.CheckBox WholeUniverse
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _WholeUniverse;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_WholeUniverse != null)
				{
					_WholeUniverse.CheckedChanged -= WholeUniverse_CheckedChanged;
				}

				_WholeUniverse = value;
				if (_WholeUniverse != null)
				{
					_WholeUniverse.CheckedChanged += WholeUniverse_CheckedChanged;
				}
			}
		}

		private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
		private System.Windows.Forms.TextBox _XBRLTextTagBox;

		internal System.Windows.Forms.TextBox XBRLTextTagBox
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _XBRLTextTagBox;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_XBRLTextTagBox != null)
				{
					_XBRLTextTagBox.KeyUp -= XBRLTextTagBox_KeyUp;
					_XBRLTextTagBox.TextChanged -= XBRLTextTagBox_TextChanged;
					_XBRLTextTagBox.Click -= XBRLTextTagBox_TextChanged;
				}

				_XBRLTextTagBox = value;
				if (_XBRLTextTagBox != null)
				{
					_XBRLTextTagBox.KeyUp += XBRLTextTagBox_KeyUp;
					_XBRLTextTagBox.TextChanged += XBRLTextTagBox_TextChanged;
					_XBRLTextTagBox.Click += XBRLTextTagBox_TextChanged;
				}
			}
		}

		private System.Windows.Forms.Label _Label8;
		internal System.Windows.Forms.Label Label8
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _Label8;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label8 = value;
			}
		}

		private System.Windows.Forms.LinkLabel _StandardizedLink;
		internal System.Windows.Forms.LinkLabel StandardizedLink
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _StandardizedLink;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_StandardizedLink != null)
				{
					_StandardizedLink.LinkClicked -= StandardizedLink_LinkClicked;
				}

				_StandardizedLink = value;
				if (_StandardizedLink != null)
				{
					_StandardizedLink.LinkClicked += StandardizedLink_LinkClicked;
				}
			}
		}

		/// <summary>
		/// Cache behind availableDataPoints, filled on first read.
		/// </summary>
		private Dictionary<string, string> _DataPoints { get; set; }
		private HtmlDocument webBrowserBoxDocument { get; set; }
		/// <summary>
		/// Static, so every instance shares it: the entity IDs of the last custom list posted by
		/// the web page. customlistgroupname is the synthetic combo entry that stands for that
		/// list.
		/// </summary>
		private static IEnumerable<int> CustomListEntityIDs { get; set; }
		private static string customlistgroupname = "";

		public BuildFormulaControl()
		{
			// With no logged-in client the constructor returns before InitializeComponent, leaving
			// an empty control.
			if (MiveviaAPIClient.GetLoggedInClient(false) == null)
				return;
			this.InitializeComponent();
			// The order of these strings matters, because ShowMetricReportersCountsAsync maps the
			// same strings to the numbers 0 to 6.
			periodlist.Items.Add("Y");
			periodlist.Items.Add("Q1");
			periodlist.Items.Add("Q2");
			periodlist.Items.Add("Q3");
			periodlist.Items.Add("Q4");
			periodlist.Items.Add("1H");
			periodlist.Items.Add("3QCUM");
			periodlist.SelectedIndex = 0;
			var thisYear = DateAndTime.Now.Year;

			// Years run from next year down to the fixed earliest year, newest first.
			for (int y = thisYear + 1; y >= 2008; y -= 1)
			{
				yearlist.Items.Add(y);
			}

			// With current year Y the list reads Y+1, Y, Y-1, Y-2 and so on, so index 2 selects
			// Y-1, and in January and February index 3 selects Y-2.
			if (DateAndTime.Now.Month < 3)
			{
				yearlist.SelectedIndex = 3;
			}
			else
			{
				yearlist.SelectedIndex = 2;
			}

			// Peer-group index 0 is treated everywhere as no group selected.
			var peerGroups = PeerGroup.GetMyPeerGroups().ToList();
			myPeerGroups.DataSource = peerGroups;
			// Must follow InitializeComponent, because the suggestion list is placed beneath
			// metricsearch; it also builds the word index from availableDataPoints.
			this.InitializeAutoComplete();
			// Whole Universe stays disabled, with a label saying why, unless the account is
			// premium excluding free trials.
			var isPremiumUser = MiveviaAPIClient.GetLoggedInClient(false).IsPremiumUserExcludingFreeTrials;

			this.WholeUniverse.Enabled = isPremiumUser;
			this.WholeUniverse.Text = isPremiumUser ? "Whole Universe" : "Whole Universe (Premium Subscribers Only)";

			// Keeps the web view filling the rest of the control: its size is the client size
			// minus its top-left offset, so a 1843x1576 client with the view at (13,546) gives
			// 1830x1030.
			this.Resize += (sender, args) =>
            {
				this.webView21.Size = this.ClientSize - new System.Drawing.Size(this.webView21.Location);
            };

			// The task is started without being awaited; messages the page posts later arrive in
			// HandleBrowserMessageSelected.
			_ = WebView.InitializeAsync(webView21, ExploreDataPointsURI, HandleBrowserMessageSelected);
		}



		/// <summary>
		/// Rebuilt on each read from the current client's host.
		/// </summary>
		private Uri ExploreDataPointsURI => new Uri("https://" + MiveviaAPIClient.GetLoggedInClient(false).Host + "/excelAddIn/exploreDataPoints");

		/// <summary>
		/// Dispatches messages posted by the embedded page; functions not listed are ignored.
		/// </summary>
		private void HandleBrowserMessageSelected(WebMessage m)
		{
			switch (m.Function)
			{
				case Function.MetricSelected:
					{
						// The radio buttons choose the fiscal or calendar function, and each has
						// an as-originally-reported variant used when that box is checked;
						// InsertFace repeats the same table.
						var fiscalPeriodTag = "MiveviaDataFiscalPeriod";

						if (calendarPeriodRadio.Checked)
							fiscalPeriodTag = "MiveviaData";
						if (AsOriginallyReported.Checked)
						{
							fiscalPeriodTag = "MiveviaDataFiscalPeriodAsOriginallyReported";
							if (calendarPeriodRadio.Checked)
								fiscalPeriodTag = "MiveviaDataAsOriginallyReported";
						}
						var year = Conversions.ToInteger(yearlist.SelectedItem);
						var period = Conversions.ToString(periodlist.SelectedItem);
						var ticker = this.TickerBox.Text;
						var metric = m.Metric.Metric;
						// The chosen metric is echoed into the metric box, but the formula is
						// written directly rather than through Insert_Click.
						metricsearch.Text = metric;
						WriteExampleFormula(fiscalPeriodTag, metric, ticker, period, year, metricOnly.Checked);
						break;
                    }
				case Function.PeerGroupSelected:
                    {
						// Reloads the saved groups and appends one synthetic entry for the list,
						// so 12 IDs give "-custom list (12 companies)-", then selects it. Later
						// code recognises the list by comparing the selected text with
						// customlistgroupname.
						var peerGroups = PeerGroup.GetMyPeerGroups().ToList();
						CustomListEntityIDs = m.EntityIDs;
						customlistgroupname = $"-custom list ({ CustomListEntityIDs.Count()} companies)-";
						peerGroups.Add(customlistgroupname);
						myPeerGroups.DataSource = peerGroups;
						myPeerGroups.SelectedIndex = peerGroups.Count() - 1;
						break;
                    }
				case Function.DoneChoosingCompanies:
                    {
						// Returns the web view from the company chooser to the data-point
						// explorer.
						this.webView21.Source = ExploreDataPointsURI;
						break;
                    }
				case Function.ShowMetricReportersCounts:
                    {
						ShowMetricReportersCountsAsync();
						break;
                    }
			}
		}

		/// <summary>
		/// Nothing here is awaited: it works out the company list and asks the page to fetch counts
		/// through ExecuteScriptAsync.
		/// </summary>
		private void ShowMetricReportersCountsAsync()
		{

			var year = Conversions.ToInteger(yearlist.SelectedItem);
			var period = Conversions.ToString(periodlist.SelectedItem);
			var periodNumber = 0;
			// Y maps to 0, Q1 to Q4 to 1 to 4, 1H to 5 and 3QCUM to 6; any other string stays 0.
			switch (period)
			{
				case "Y":
					periodNumber = 0;
					break;
				case "Q1":
					periodNumber = 1;
					break;
				case "Q2":
					periodNumber = 2;
					break;
				case "Q3":
					periodNumber = 3;
					break;
				case "Q4":
					periodNumber = 4;
					break;
				case "1H":
					periodNumber = 5;
					break;
				case "3QCUM":
					periodNumber = 6;
					break;
			}
			var ticker = this.TickerBox.Text;
			var tickers = new string[] { ticker };

			// A selected peer group takes precedence over the ticker box; otherwise the ticker is
			// normalised, and an empty result ends the call without touching the page.
			if ((myPeerGroups.SelectedIndex > 0))
			{
				var group = Conversions.ToString(myPeerGroups.SelectedItem);
				if ((group ?? "") == (customlistgroupname ?? ""))
				{
					tickers = PeerGroup.GetCustomPeerGroupCompanies(CustomListEntityIDs).Select(cc => cc.Ticker).ToArray();
				}
				else
				{
					tickers = PeerGroup.GetMyPeerGroupCompanies(group).Select(cc => cc.Ticker).ToArray();
				}
			}
			else
			{
				ticker = ProcessTicker(ticker);
				if (Strings.Len(ticker) == 0)
					return;
				tickers = new string[] { ticker };
				// SIC expansion replaces the single ticker with every company that shares its
				// industry code.
				if (expandToSICGroup.Checked)
                {
					tickers = GetSICGroupCompanies(ticker).Select(cc => cc.Ticker).ToArray();
                }

			}

			// Each ticker is JSON-encoded into a quoted script literal, so quotes and backslashes
			// in it are escaped, and a null ticker becomes "". Tickers A and B with Q1 produce
			// getFootnoteCountsFromServerFromExcel(["A","B"], <year>, 1).
			var tkrs = string.Join(",", tickers.Select<string, string>(t => { return Newtonsoft.Json.JsonConvert.ToString(t ?? ""); }));
			var js = $"document.getFootnoteCountsFromServerFromExcel([{tkrs}], {year}, {periodNumber})";
			webView21.ExecuteScriptAsync(js);
        }

			/// <summary>
			/// Fetched once per instance on first read, then served from _DataPoints.
			/// </summary>
			public Dictionary<string, string> availableDataPoints
		{
			get
			{
				if ((_DataPoints == null))
				{
					_DataPoints = MiveviaFunctions.GetAvailableDataPoints;
				}
				return _DataPoints;
			}
		}


			/// <summary>
			/// Inserts from whichever box was made active last, provided it has text; otherwise it
			/// shows a prompt.
			/// </summary>
			private void Insert_Click(object sender, EventArgs e)
			{
				if ((facesearch_active == true) & metricsearch.Text.Length > 0)
				{
					InsertFace(metricsearch.Text);
				}
				else if ((XBRLtagBox_active == true) & XBRLTagBox.Text.Length > 0)
				{
					InsertXBRLTag(XBRLTagBox.Text);
				}
				else if ((XBRLTextTagBox_active == true) & XBRLTextTagBox.Text.Length > 0)
				{
					InsertXBRLTextTag(XBRLTextTagBox.Text);
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("Please select a Standardized metric or an XBRL tag");
				}


			}
			/// <summary>
			/// Enter in the XBRL tag box acts like pressing Insert.
			/// </summary>
			private void SearchKeyDown(object sender, KeyEventArgs keyDownEvent)
			{
				if (keyDownEvent.KeyCode == Keys.Return)
				{
					this.Insert_Click(sender, keyDownEvent);
				}
			}

			private void InsertFace(string searchText)
			{
				// If the text is a key of the data-point dictionary, the mapped value goes into
				// the formula; any other text goes through unchanged.
				if (MiveviaFunctions.GetAvailableDataPoints.ContainsKey(searchText))
				{
					searchText = MiveviaFunctions.GetAvailableDataPoints[searchText];
				}
				var fiscalPeriodTag = "MiveviaDataFiscalPeriod";

				if (calendarPeriodRadio.Checked)
					fiscalPeriodTag = "MiveviaData";
				// Same function table as in HandleBrowserMessageSelected.
				if (AsOriginallyReported.Checked)
				{
					fiscalPeriodTag = "MiveviaDataFiscalPeriodAsOriginallyReported";
					if (calendarPeriodRadio.Checked)
						fiscalPeriodTag = "MiveviaDataAsOriginallyReported";
				}
				var year = Conversions.ToInteger(yearlist.SelectedItem);
				var period = Conversions.ToString(periodlist.SelectedItem);
				var ticker = this.TickerBox.Text;
				WriteExampleFormula(fiscalPeriodTag, searchText, ticker, period, year, metricOnly.Checked);
			}

			private void InsertXBRLTag(string searchText)
			{
				var dei = Strings.Trim(searchText);
				// Only the first space-separated token is kept, so "Revenues some description"
				// becomes "Revenues".
				dei = Strings.Split(dei, " ")[0];
				// Calendar periods use the plain XBRL-tag function, and fiscal periods use its
				// fiscal-period variant.
				var fiscalPeriodTag = "MiveviaXBRLTag";
				if (!calendarPeriodRadio.Checked)
					fiscalPeriodTag = "MiveviaXBRLTagFiscalPeriod";

				if (AsOriginallyReported.Checked)
				{
					fiscalPeriodTag = "MiveviaDataFiscalPeriodAsOriginallyReported";
					if (calendarPeriodRadio.Checked)
						fiscalPeriodTag = "MiveviaDataAsOriginallyReported";
				}
				var year = Conversions.ToInteger(yearlist.SelectedItem);
				var period = Conversions.ToString(periodlist.SelectedItem);
				var ticker = this.TickerBox.Text;
				WriteExampleFormula(fiscalPeriodTag, dei, ticker, period, year, metricOnly.Checked);
			}

			private void InsertXBRLTextTag(string searchText)
			{
				// A case-insensitive match on a document type's long name switches to the
				// disclosure-text functions with that type's short name; otherwise the typed text
				// is used as a text-block tag. The first use fetches the document types.
				var blockType = DocumentTypes.FirstOrDefault(t => t.LongName.Equals(searchText, StringComparison.OrdinalIgnoreCase))?.Name;
				var tagName = blockType != null ? (calendarPeriodRadio.Checked ? "MiveviaDisclosureText" : "MiveviaDisclosureTextFiscalPeriod") : (calendarPeriodRadio.Checked ? "MiveviaXBRLTextTag" : "MiveviaXBRLTextTagFiscalPeriod");
				var dataPoint = blockType ?? searchText;
				WriteExampleFormula(tagName, dataPoint, this.TickerBox.Text, Conversions.ToString(this.periodlist.SelectedItem), Conversions.ToInteger(this.yearlist.SelectedItem), this.metricOnly.Checked);
			}

			/// <summary>
			/// Targets are tried in order: Whole Universe, then a peer group (custom list or
			/// saved), then SIC expansion of the ticker, then the single ticker. With none of them,
			/// a prompt appears and the active cell does not move. With metricOnly, only the metric
			/// text is written.
			/// </summary>
			private void WriteExampleFormula(string calcbechAPIendPoint, string metric, string ticker = "GOOG", string period = "Q1", int year = 2013, bool metricOnly = false)
			{
				var excel = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

				if (metricOnly == false)
				{
					if (this.WholeUniverse.Checked)
					{
						var companies = GetUniverseCompanies();
						WriteExampleFormulaGroup(calcbechAPIendPoint, metric, companies, period, year);
					}
					else if (myPeerGroups.SelectedIndex > 0)
					{
						IEnumerable<APIXBRLCompany> companies;
						var group = Conversions.ToString(myPeerGroups.SelectedItem);
						if ((group ?? "") == (customlistgroupname ?? ""))
						{
							companies = PeerGroup.GetCustomPeerGroupCompanies(CustomListEntityIDs);
						}
						else
						{
							companies = PeerGroup.GetMyPeerGroupCompanies(group);
						}
						WriteExampleFormulaGroup(calcbechAPIendPoint, metric, companies, period, year);
					}
					else if (expandToSICGroup.Checked & ProcessTicker(ticker).Length > 0)
					{
						var companies = GetSICGroupCompanies(ProcessTicker(ticker));
						WriteExampleFormulaGroup(calcbechAPIendPoint, metric, companies, period, year);
					}
					else if ((ProcessTicker(ticker).Length > 0))
					{
						// Ticker, year and period are joined into the format string first, and
						// string.Format then fills {0} and {1}, giving =<function>("<metric>",
						// "ABC", <year>, "Q1").
						var formula = string.Concat("={0}(\"{1}\", \"", ProcessTicker(ticker), "\", ", year.ToString(), ", \"", period, "\")");
						excel.ActiveCell.Formula = string.Format(formula, calcbechAPIendPoint, metric);
					}
					else
					{
						MessageBox.Show("Please enter a ticker, select a peer group, or check Whole Universe");
						return;
					}
				}
				else
				{
					excel.ActiveCell.Value2 = metric;
				}

				// Moving the selection down one row lets repeated inserts fill a column.
				excel.ActiveCell.Offset[1, 0].Activate();
			}

			/// <summary>
			/// Accepts both display forms built by HandleKeyUps. "Example Corp (EXC)" has a space
			/// and a parenthesis, so the last word is taken and its parentheses removed, giving
			/// EXC. "EXC - Example Corp" has no parenthesis, so everything from the first space is
			/// cut, again giving EXC.
			/// </summary>
			internal static string ProcessTicker(string ticker)
			{

				ticker = Strings.Trim(ticker);
				if ((Strings.InStr(ticker, " ") != 0 & Strings.InStr(ticker, "(") != 0))
				{
					var split = Strings.Split(ticker, " ");
					if (split.Length > 0)
						ticker = split.Last();
					{
						ticker = Strings.Replace(ticker, "(", "");
						ticker = Strings.Replace(ticker, ")", "");
					}
					ticker = Strings.Trim(ticker);
				}

				if ((Strings.InStr(ticker, " ") != 0))
				{
					ticker = Strings.Left(ticker, Strings.InStr(ticker, " ") - 1);

				}
				return ticker;
			}


			/// <summary>
			/// Writes a block from the active cell at row r, column c: the metric at (r, c+2), the
			/// period at (r+1, c+2), and headers with the year at (r+2, c+2). One row per company
			/// follows from r+3, holding the ticker in c, a name formula in c+1 and a value formula
			/// in c+2. The formulas point at the metric, period and year cells, so editing those
			/// cells retargets the whole block.
			/// </summary>
			private void WriteExampleFormulaGroup(string calcbechAPIendPoint, string metric, IEnumerable<APIXBRLCompany> companies, string period, int year)
			{
				var excel = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
				var activeCell = excel.ActiveCell;
				int row = activeCell.Row;
				int col = activeCell.Column;
				var tempRow = row;
				Worksheet ExcelSheet = (Worksheet)excel.ActiveSheet;

				var tickerCell = (Range)ExcelSheet.Cells[1, col];
				// With the row absolute and the column relative, the local address of row 1 looks
				// like B$1, and splitting on '$' leaves the column letter B.
				string tickerColumn = Strings.Split(tickerCell.AddressLocal[RowAbsolute: true, ColumnAbsolute: false], "$")[0];

				var periodCell = (Range)ExcelSheet.Cells[1, col + 2];
				string periodColumn = Strings.Split(periodCell.AddressLocal[RowAbsolute: true, ColumnAbsolute: false], "$")[0];

				var metricCell = (Range)ExcelSheet.Cells[row, col + 2];

				metricCell.Value2 = metric;
				metricCell.Interior.ColorIndex = 27;

				row += 1;

				var periodHeaderCell = (Range)ExcelSheet.Cells[row, col + 2];
				periodHeaderCell.Value2 = period;
				periodHeaderCell.Interior.ColorIndex = 27;
				periodHeaderCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;

				row += 1;

				var tickerHeaderCell = (Range)ExcelSheet.Cells[row, col];
				tickerHeaderCell.Value2 = "Ticker";
				tickerHeaderCell.Font.Bold = true;
				var nameHeaderCell = (Range)ExcelSheet.Cells[row, col + 1];
				nameHeaderCell.Value2 = "Company Name";
				nameHeaderCell.Font.Bold = true;

				var yearHeaderCell = (Range)ExcelSheet.Cells[row, col + 2];
				yearHeaderCell.Value2 = year;
				yearHeaderCell.Interior.ColorIndex = 27;


				row += 1;


				var tickers = (from company in companies
								select company.Ticker).ToList();

				var count = companies.Count();
				var tickerArray = new string[count, 1];
				var valuesArray = new object[count, 2];

				for (int i = 0; i < count; i++)
				{
					tickerArray[i, 0] = tickers[i];
					// With the active cell at B5, tickerColumn is B, periodColumn is D and the
					// first company row is 8. That gives C8 =<function>("entity_name", $B8, D$7,
					// D$6) and D8 =<function>(D$5, $B8, D$7, D$6).
					string tickerDataFormula = string.Format("={0}(\"entity_name\", ${1}{2}, {3}${4}, {5}${6})", calcbechAPIendPoint, tickerColumn, row + i, periodColumn, tempRow + 2, periodColumn, tempRow + 1);
					string valueGetDataFormula = string.Format("={0}({1}${2}, ${3}{4}, {5}${6}, {7}${8})", calcbechAPIendPoint, periodColumn, tempRow, tickerColumn, row + i, periodColumn, tempRow + 2, periodColumn, tempRow + 1);
					valuesArray[i, 0] = tickerDataFormula;
					valuesArray[i, 1] = valueGetDataFormula;
				}

				// Strings beginning with '=' are entered as formulas; assigning each whole 2D
				// array in one go avoids a COM call per cell.
				excel.get_Range(ExcelSheet.Cells[row, col], ExcelSheet.Cells[row + count - 1, col]).Value2 = tickerArray;
				var outputRange = excel.get_Range(ExcelSheet.Cells[row, col + 1], ExcelSheet.Cells[row + count - 1, col + 2]);
				outputRange.Value2 = valuesArray;
				// Recalculates only the newly written formula range.
				outputRange.Calculate();
			}

			/// <summary>
			/// Makes two requests: a POST with the ticker finds the company and its SIC code, then
			/// a GET lists every company with that code. An unsuccessful or empty first response,
			/// or a failed second one, yields an empty array.
			/// </summary>
			public static IEnumerable<APIXBRLCompany> GetSICGroupCompanies(string ticker)
			{
				var request = new RestSharp.RestRequest("api/companies").AddJsonBody(new { tickers = new[] { ticker } });
				var response = MiveviaAPIClient.RestSharpClient.Post<IEnumerable<APIXBRLCompany>>(request);
				IEnumerable<APIXBRLCompany> companies;
				if (response.IsSuccessful && response.Data.Any())
				{
					var company = response.Data.First();
					request = new RestSharp.RestRequest("api/companies").AddParameter("SICCodes", company.SICCode);
					response = MiveviaAPIClient.RestSharpClient.Get<IEnumerable<APIXBRLCompany>>(request);
					if (response.IsSuccessful)
					{
						companies = response.Data;
					}
					else
					{
						companies = new APIXBRLCompany[0];
					}
				}
				else
				{
					companies = new APIXBRLCompany[0];
				}

				return companies;
			}

			/// <summary>
			/// Uses the universe filter of the shared company request.
			/// </summary>
			private static IEnumerable<APIXBRLCompany> GetUniverseCompanies()
            {
				return PeerGroup.CompanyAPIRequest("universe", "true");
			}

			/// <summary>
			/// Shared by the ticker and XBRL tag boxes; the sender decides which suggestions are
			/// fetched.
			/// </summary>
			private void TickerBox_KeyUp(object sender, KeyEventArgs e)
			{
				HandleKeyUps((TextBox)sender, e, TickerBox, XBRLTagBox);
			}
			private AutoCompleteStringCollection xbrlTextTagSuggestions;
			private void XBRLTextTagBox_KeyUp(object sender, KeyEventArgs e)
			{
				// Suggestions are built once, on the first key release, from block text tag values
				// and document-type long names; both lists are fetched lazily, so that first
				// keystroke can wait on two API calls.
				if (this.xbrlTextTagSuggestions == null)
				{
					var xbrlTextTagBox = (TextBox)sender;
					this.xbrlTextTagSuggestions = new AutoCompleteStringCollection();
					xbrlTextTagSuggestions.AddRange(this.BlockTextTags.Select(x => x.Value).ToArray());
					xbrlTextTagSuggestions.AddRange(this.DocumentTypes.Select(x => x.LongName).ToArray());
					xbrlTextTagBox.AutoCompleteCustomSource = xbrlTextTagSuggestions;
					xbrlTextTagBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
					xbrlTextTagBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
				}
			}



			private IEnumerable<BlockTextTag> _BlockTextTags;

			private IEnumerable<BlockTextTag> BlockTextTags
			{
				get
				{
					// Fetched once on first read; the JSON filter asks for all companies and all
					// tags, and the reply is deserialized into the cache.
					if (_BlockTextTags == null)
					{
						var requestBody = Newtonsoft.Json.JsonConvert.SerializeObject(new { filters = new { allCompanies = true }, blockFilters = new { allTags = true } });

						var resp = this.Client.CBUploadString(new Uri($"https://{MiveviaHost}/api/blockTagCounts"), requestBody);
						this._BlockTextTags = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BlockTextTag>>(resp);
					}

					return _BlockTextTags;
				}
			}

			private string MiveviaHost => this.Client.Host;

			/// <summary>
			/// Looks up the logged-in client again on every access.
			/// </summary>
			private MiveviaAPIClient Client => MiveviaAPIClient.GetLoggedInClient(false);

			private IEnumerable<DocumentType> _DocumentTypes;

			private IEnumerable<DocumentType> DocumentTypes
			{
				get
				{
					if (_DocumentTypes == null)
					{
						var request = new RestSharp.RestRequest("api/documentTypes") { RequestFormat = RestSharp.DataFormat.Json };
						var resp = MiveviaAPIClient.RestSharpClient.Get<Dictionary<string, IEnumerable<DocumentType>>>(request);
						// The response maps group names to lists of document types; SelectMany
						// flattens them into one sequence, which is then cached.
						this._DocumentTypes = resp.Data.Values.SelectMany(x => x);
					}

					return _DocumentTypes;
				}
			}

			/// <summary>
			/// Queries the autocomplete endpoint with the URL-encoded text and returns the reply as
			/// a string array; any exception yields an empty array.
			/// </summary>
			internal static string[] GetTickerAutoComplete(string chrs)
			{
				try
				{
					var loggedInClient = MiveviaAPIClient.GetLoggedInClient(false);
					var url = $"https://{loggedInClient.Host}/cid/autocomplete?text=" + System.Web.HttpUtility.UrlEncode(chrs);
					using (var resp = new StreamReader(loggedInClient.CBOpenRead(url)))
					return Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(resp.ReadToEnd());
				}
				catch (Exception)
				{
					return new string[] { };
				}

			}

			public static void HandleKeyUps(TextBox sender, KeyEventArgs e, TextBox tickerBox, TextBox XBRLtagBox)
			{
				// Enter and the arrow keys are skipped, so moving through suggestions does not
				// rebuild them. Suggestions are fetched only when the left-trimmed text is exactly
				// two characters long. The WinForms autocomplete filters that list locally as
				// typing continues, and going below two characters turns it off.
				if (!(e.KeyCode == Keys.Return | e.KeyCode == Keys.Down | e.KeyCode == Keys.Up))
				{
					string searchString = tickerBox.Text;
					if ((sender == XBRLtagBox))
					{
						searchString = XBRLtagBox.Text;
					}

					if (Strings.Len(Strings.LTrim(searchString)) == 2)
					{
						string[] suggestions;
						var mylist = new AutoCompleteStringCollection();
						if ((sender == tickerBox))
						{
							suggestions = GetTickerAutoComplete(Strings.Left(Strings.LTrim(searchString), Strings.Len(Strings.LTrim(searchString))));
							if (suggestions == null)
							{
								return;
							}

							// Each reply entry is a ticker, a space, then the name. "abc Example
							// Corp" gives "Example Corp (ABC)", plus "ABC - Example Corp" when the
							// ticker has fewer than six characters and the name does not already
							// begin with it (ignoring case). "exa Example Corp" therefore gets
							// only the first form.
							foreach (var companystring in suggestions)
							{
								var ticker = Strings.Split(companystring, " ")[0];
								// Mid is 1-based, so Len(ticker)+2 skips the ticker and the space
								// after it.
								var companyname = Strings.Mid(companystring, Strings.Len(ticker) + 2);
								mylist.Add(companyname + " (" + Strings.UCase(ticker) + ")");
								if (Strings.Len(ticker) < 6)
								{
									if ((Strings.LCase(Strings.Mid(companyname, 1, Strings.Len(ticker))) ?? "") != (Strings.LCase(ticker) ?? ""))
									{
										mylist.Add(Strings.UCase(ticker) + " - " + companyname);
									}
								}

							}
						}
						else if ((sender == XBRLtagBox))
						{
							// Only the first two characters are sent.
							suggestions = GetXBRLTAGAutoComplete(Strings.Left(Strings.LTrim(searchString), 2));
							mylist.AddRange(suggestions);
						}

						sender.AutoCompleteCustomSource = mylist;
						sender.AutoCompleteSource = AutoCompleteSource.CustomSource;
						sender.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
					}
					else if ((Strings.Len(Strings.LTrim(searchString)) < 2))
					{
						sender.AutoCompleteSource = AutoCompleteSource.None;
					}
				}
			}

			/// <summary>
			/// All matches are requested (limit false); null local names become empty strings, and
			/// any exception gives an empty array.
			/// </summary>
			internal static string[] GetXBRLTAGAutoComplete(string chrs)
			{
				try
				{
					var xbrlSearchRequest = new RestSharp.RestRequest("api/XBRLTagAutoCompleteSuggestions")
						.AddQueryParameter("term", chrs)
						.AddQueryParameter("limit", "false");

					var xbrlSearchResponse = MiveviaAPIClient.RestSharpClient.Get<IEnumerable<XBRLTagSearchResult>>(xbrlSearchRequest);
					return xbrlSearchResponse.Data.Select(r => r.LocalName ?? "").ToArray();
				}
				catch (Exception)
				{
					return new string[] { };
				}
			}

			/// <summary>
			/// Makes the metric box the active source: only it stays editable, and
			/// As-Originally-Reported is enabled again. Because Click is wired here as well,
			/// clicking a read-only box reactivates it.
			/// </summary>
			private void facesearch_TextChanged(object sender, EventArgs e)
			{
				facesearch_active = true;
				XBRLtagBox_active = false;
				XBRLTextTagBox_active = false;
				metricsearch.ReadOnly = false;
				XBRLTagBox.ReadOnly = true;
				XBRLTextTagBox.ReadOnly = true;
				AsOriginallyReported.Enabled = true;
			}
			/// <summary>
			/// While the XBRL tag box is active, only it is editable and As-Originally-Reported is
			/// unchecked and disabled.
			/// </summary>
			private void XBRLtagBox_TextChanged(object sender, EventArgs e)
			{
				XBRLtagBox_active = true;
				facesearch_active = false;
				XBRLTextTagBox_active = false;
				metricsearch.ReadOnly = true;
				XBRLTagBox.ReadOnly = false;
				XBRLTextTagBox.ReadOnly = true;
				AsOriginallyReported.Enabled = false;
				AsOriginallyReported.Checked = false;
			}

			/// <summary>
			/// Same switch for the text-section box, which also unchecks and disables
			/// As-Originally-Reported.
			/// </summary>
			private void XBRLTextTagBox_TextChanged(object sender, EventArgs e)
			{
				XBRLtagBox_active = false;
				facesearch_active = false;
				XBRLTextTagBox_active = true;
				metricsearch.ReadOnly = true;
				XBRLTagBox.ReadOnly = true;
				XBRLTextTagBox.ReadOnly = false;
				AsOriginallyReported.Enabled = false;
				AsOriginallyReported.Checked = false;
			}

			private void ExploreCompaniesClicked(object sender, LinkLabelLinkClickedEventArgs e)
            {
				// Shows the company chooser page; its choices come back as PeerGroupSelected or
				// DoneChoosingCompanies messages.
				this.webView21.Source = new Uri("https://" + MiveviaAPIClient.GetLoggedInClient(false).Host + "/excelAddIn/exploreCompanies");
            }

			private void expandToSICGroup_Click(object sender, EventArgs e)
			{
				// Asks the page to clear its footnote counts, which depend on the selection
				// changed here; skipped while no document is set.
				if ((this.webBrowserBoxDocument != null))
				{
					this.webBrowserBoxDocument.InvokeScript("clearFootnoteCounts");
				}
			}

			private void yearlist_SelectedIndexChanged(object sender, EventArgs e)
			{
				if ((this.webBrowserBoxDocument != null))
				{
					this.webBrowserBoxDocument.InvokeScript("clearFootnoteCounts");
				}
			}

			private void periodlist_SelectedIndexChanged(object sender, EventArgs e)
			{
				if ((this.webBrowserBoxDocument != null))
				{
					this.webBrowserBoxDocument.InvokeScript("clearFootnoteCounts");
				}
			}

			private void TickerBox_KeyDown(object sender, KeyEventArgs e)
			{
				// Only Enter clears the counts, not every keystroke.
				if (e.KeyData == Keys.Return)
				{
					if ((this.webBrowserBoxDocument != null))
					{
						this.webBrowserBoxDocument.InvokeScript("clearFootnoteCounts");
					}
				}
			}

			private void calendarPeriodRadio_CheckedChanged(object sender, EventArgs e)
			{
				if ((this.webBrowserBoxDocument != null))
				{
					this.webBrowserBoxDocument.InvokeScript("clearFootnoteCounts");
				}
			}

			private void myPeerGroups_SelectedIndexChanged(object sender, EventArgs e)
			{
				if ((this.webBrowserBoxDocument != null))
				{
					this.webBrowserBoxDocument.InvokeScript("clearFootnoteCounts");
				}

				// Any selected group replaces the ticker, so the ticker box and SIC expansion stay
				// disabled until index 0 is chosen again.
				if ((myPeerGroups.SelectedIndex != 0))
				{
					TickerBox.Enabled = false;
					expandToSICGroup.Enabled = false;
				}
				else
				{
					TickerBox.Enabled = true;
					expandToSICGroup.Enabled = true;
				}
			}



		#region AutoComplete
			/// <summary>
			/// Created in InitializeAutoComplete but added to the control's children only when
			/// first shown, which _isAdded tracks.
			/// </summary>
			private ListBox _listBox;
			private bool _isAdded;
		#endregion

		#region Values

			/// <summary>
			/// List of possible values.
			/// </summary>        
			private readonly List<string> _values = new List<string>();
			/// <summary>
			/// List of extended possible values, in which the key is a word contained in the value
			/// </summary>        
			private readonly Dictionary<string, List<string>> _valuesByWord = new Dictionary<string, List<string>>();

			/// <summary>
			/// Stores the value before the KeyUp event is called now.
			/// </summary>
			private string _formerValue = string.Empty; // Stores the current value of metricsearch.
		#endregion

			/// <summary>
			/// UpdateListBox returns early when the text is unchanged, so navigation keys do not
			/// rebuild the list.
			/// </summary>
			private void metricsearch_KeyUp(object sender, KeyEventArgs e)
			{
				// Show a ListBox with a list of possible words.
				UpdateListBox();
			}

			private void metricsearch_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
			{
				// Handles the Tab key.
				if ((e.KeyCode == Keys.Tab) && _listBox.Visible)
				{
					// Tab accepts the highlighted suggestion; saving the new text in _formerValue
					// stops the KeyUp that follows from reopening the list.
					InsertWord((string)_listBox.SelectedItem);
					HideListBox();
					_formerValue = this.metricsearch.Text;
				}
			}

			private void metricsearch_KeyDown(object sender, KeyEventArgs e)
			{
				//Handles the Up, Down, Enter and Escape keys.         
				switch (e.KeyCode)
				{
					case Keys.Down:
						if (_listBox.Visible && _listBox.SelectedIndex < _listBox.Items.Count - 1)
						{
							_listBox.SelectedIndex += 1;
						}
						break;
					case Keys.Up:
						if (_listBox.Visible && _listBox.SelectedIndex > 0)
						{
							_listBox.SelectedIndex -= 1;
						}
						break;
					case Keys.Enter:
						// Enter accepts a highlighted suggestion first and then always inserts, so
						// one key both completes and inserts.
						if (_listBox.Visible && _listBox.SelectedItem != null)
						{
							InsertWord((string)_listBox.SelectedItem);
							HideListBox();
							_formerValue = this.metricsearch.Text;
						}
						this.Insert_Click(sender, e);
						break;
					case Keys.Escape:
						// Escape closes the list only when an item is selected.
						if (_listBox.Visible && _listBox.SelectedItem != null)
						{
							HideListBox();
							_formerValue = this.metricsearch.Text;
						}
						break;
				}
			}
			private void _listBox_MouseDown(object sender, MouseEventArgs e)
			{
				if (_listBox.Visible)
				{
					// Accepts the selected item and closes the list, as Tab and Enter do.
					InsertWord((string)_listBox.SelectedItem);
					HideListBox();
					_formerValue = this.metricsearch.Text;
				}
			}
			#region List of methods

			/// <summary>
			/// Inits the AutoComplete feature.
			/// </summary>
			private void InitializeAutoComplete()
			{
				this.SuspendLayout();

				//ListBox.
				_listBox = new ListBox();
				//Hidden.
				_listBox.Visible = false;
				//Location.
				_listBox.Location = new System.Drawing.Point(0, 0);
				//Name.
				_listBox.Name = "_listBox";
				//Size.
				_listBox.Size = new System.Drawing.Size(120, 96);
				//TabIndex.
				_listBox.TabIndex = 0;

				//Fill the _values list with the available data points.
				_values.AddRange(availableDataPoints.Keys);

				// Builds the word index: commas, colons and semicolons are removed and the key is
				// split on spaces. The first word is dropped, since the prefix search over _values
				// already matches it. Each remaining word is lowercased and, unless it is a stop
				// word, mapped to the full key. "Cash and Cash Equivalents" maps cash and
				// equivalents to itself; single-word keys add nothing.
				foreach (var item in availableDataPoints)
				{
					var itms = Strings.Split(Strings.Replace(Strings.Replace(Strings.Replace(item.Key, ",", "", 1, -1, CompareMethod.Binary), ":", "", 1, -1, CompareMethod.Binary), ";", "", 1, -1, CompareMethod.Binary), " ").ToList();
					if (itms.Count > 1)
					{
						itms.RemoveAt(0);
						itms = itms.Distinct().ToList();
						foreach (var q in itms)
						{
							var value = Strings.LCase(q);
							if (!new string[] { "of", "the", "if", "or", "and", "when", "so", "in", "net", "gross", "a", "no", "not" }.Contains(value))
							{
								if (_valuesByWord.ContainsKey(value))
								{
									_valuesByWord[value].Add(item.Key);
								}
								else
								{
									_valuesByWord.Add(value, new List<string>() { item.Key });
								}
							}
						}
					}
				}


				//Add the event handler for clicking on the item of the ListBox.
				_listBox.MouseDown += _listBox_MouseDown;

				this.ResumeLayout(false);
			}
			/// <summary>
			/// Shows the ListBox.
			/// </summary>
			private void ShowListBox()
			{
				// Added on first show, positioned from metricsearch's Left and bottom edge, and
				// brought to the front so other controls do not cover it.
				if (!_isAdded)
				{
					this.Controls.Add(_listBox);
					_listBox.Left = this.metricsearch.Left;
					_listBox.Top = this.metricsearch.Top + this.metricsearch.Height;
					_isAdded = true;
					_listBox.BringToFront();
				}
				_listBox.Visible = true;
			}

			/// <summary>
			/// Hides the ListBox.
			/// </summary>
			private void HideListBox()
			{
				_listBox.Visible = false;
			}

			/// <summary>
			/// Searches for all words in the available values (that start with the searched word) 
			/// and displays them in the ListBox.
			/// </summary>
			private void UpdateListBox()
			{
				//Check if the value of the TextBox has changed.
				if ((this.metricsearch.Text ?? "") != (_formerValue ?? ""))
				{
					//Stores the value of the TextBox.
					_formerValue = this.metricsearch.Text;

					//Parse the last word out of the text.
					var word = GetWord();

					//If there is a word.
					if (word.Length > 0)
					{
						//Find all words starting with the searched word.
						var findings = _values.FindAll(cc => Strings.LCase(Strings.Left(cc, word.Length)) == Strings.LCase(word));
						// Full names starting with the typed text come first. When there are fewer
						// than 12, names with a later word that has that prefix are appended,
						// which can repeat an entry; typing "equ" also lists "Cash and Cash
						// Equivalents".
						var allResults = findings.ToList();

						if (allResults.Count < 12)
						{
							var secondResults = _valuesByWord.Keys.ToList().FindAll(cc => Strings.LCase(Strings.Left(cc, word.Length)) == Strings.LCase(word));
							foreach (var item in secondResults)
							{
								allResults.AddRange(_valuesByWord[item]);
							}
						}

						//If there are words found.
						if (allResults.Count > 0)
						{
							//Show the ListBox.
							ShowListBox();

							//Clear the ListBox.
							_listBox.Items.Clear();

							//Add each finding to the ListBox.
							allResults.ForEach(x => _listBox.Items.Add(x));

							//Select the first item.
							_listBox.SelectedIndex = 0;

							//Change the height and width of the ListBox to fit all items.
							_listBox.Height = 0;

							//Set the width of the ListBox to the width of the TextBox.
							_listBox.Width = this.metricsearch.Width;

							// Focus goes back to the text box so typing continues while the list
							// is shown.
							this.metricsearch.Focus();

							//For each item in the ListBox change the height and the width to generate
							//the best fitting sizes.
							using (Graphics g = _listBox.CreateGraphics())
							{
								// Height becomes the sum of the item heights; width grows to the
								// widest item, measured with one extra character, and is never
								// narrower than the text box.
								for (int i = 0; i < _listBox.Items.Count; i++)
								{
									//Change the height.
									_listBox.Height += _listBox.GetItemHeight(i);

									//Change the width.
									int itemWidth = Conversions.ToInteger(g.MeasureString((string)_listBox.Items[i] + "_", _listBox.Font).Width);
									_listBox.Width = _listBox.Width < itemWidth ? itemWidth : _listBox.Width;
								}
							}
						}
						//If there are no words found.
						else
						{
							HideListBox();
							return;
						}
					}
					//If there is no word.
					else
					{
						HideListBox();
					}
				}
			}

			/// <summary>
			/// Gets the word at the cursor in the Text of the TextBox.
			/// </summary>
			/// <returns>The word at the cursor.</returns>
			private string GetWord()
			{
				//Store the text of the TextBox.
				string text = this.metricsearch.Text;
				//Store the position of the cursor in the text.
				int curPos = this.metricsearch.SelectionStart;
				//Find the beginning of the word by searching for the last semicolon before the cursor.
				int start = text.LastIndexOf(';', curPos < 1 ? 0 : curPos - 1);
				// The word is the segment between the semicolons around the cursor. For
				// "Revenue;Cash" with the cursor after "Ca" (position 10), the last ';' at or
				// before 9 is at 7, so start is 8; there is no later ';', so end is 12 and the
				// result is "Cash".
				start = start == -1 ? 0 : start + 1;
				//Find the end of the word by searching for the first semicolon after the cursor.
				int end = text.IndexOf(';', curPos);
				end = end == -1 ? text.Length : end;
				int length = end - start < 0 ? 0 : end - start;
				return text.Substring(start, length);
			}

			/// <summary>
			/// Inserts a word at the cursor position.
			/// </summary>
			/// <param name="newTag">The word to insert.</param>
			private void InsertWord(string newTag)
			{
				//Split the text into a text before and a text after the cursor.
				string temp = this.metricsearch.Text;
				int curPos = this.metricsearch.SelectionStart;

				int start = temp.LastIndexOf(';', curPos < 1 ? 0 : curPos - 1);
				start = start == -1 ? 0 : start + 1;
				int end = temp.IndexOf(';', curPos);



				// Replaces the same segment with newTag and keeps everything from the next
				// semicolon on: "Revenue;Ca|sh;Tax" with newTag X becomes "Revenue;X;Tax", with
				// the cursor right after X.
				string textBegin = temp.Substring(0, start) + newTag;
				string textEnd = textBegin + (end == -1 ? "" : temp.Substring(end, temp.Length - end));

				this.metricsearch.Text = textEnd;
				this.metricsearch.SelectionStart = textBegin.Length;
			}

		#endregion
			private void WholeUniverse_CheckedChanged(object sender, EventArgs e)
			{
				// Whole Universe overrides the ticker, group and SIC choices; unchecking it
				// restores the group list, and restores the ticker and SIC box only when no group
				// is selected.
				if (this.WholeUniverse.Checked)
				{
					this.TickerBox.Enabled = false;
					this.myPeerGroups.Enabled = false;
					this.expandToSICGroup.Enabled = false;
				}
				else
				{
					this.myPeerGroups.Enabled = true;
					if ((myPeerGroups.SelectedIndex == 0))
					{
						this.TickerBox.Enabled = true;
						this.expandToSICGroup.Enabled = true;
					}

				}
			}

			private void StandardizedLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
			{
				// Marks the link visited and opens the standardized-metrics page in the default
				// browser.
				this.StandardizedLink.LinkVisited = true;

				// Navigate to a URL.  
				System.Diagnostics.Process.Start("https://www.mivevia.example/home/standardizedmetrics");
			}
		}
	}
