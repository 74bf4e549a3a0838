/*
 * A WinForms dialog hosted in ArcMap that, for each point of a chosen point layer, measures a
 * distance to a river line layer and on to a boundary layer, samples a transmissivity raster along
 * that path, and writes the results into fields of the point layer. OnLoad fills the layer combos
 * from the focus map and restores the last choices from the current user's registry. The Calculate
 * button runs ProcessWells, which saves those choices, adds any missing output fields and calls
 * ProcessPoint once per point. ProcessPoint measures the river path in one of three ways: a
 * straight line (CalcRiverDist), down a tributary (CalcRiverDistTrib), or along a water-table
 * trace (CalcDistWT). It then measures the boundary with CalcBoundaryDist and averages the raster
 * samples that CalcTrans gathers, using GetTransValues. Combo texts and check boxes act as shared
 * state read throughout, one cached one-cell pixel block serves every raster read, and most steps
 * draw their lines and points as map graphics.
 */
namespace AWAS
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using ESRI.ArcGIS.ArcMapUI;
	using ESRI.ArcGIS.Carto;
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Display;
	using ESRI.ArcGIS.Geometry;
	using ESRI.ArcGIS.Framework;
	using ESRI.ArcGIS.esriSystem;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;
	using ESRI.ArcGIS.DataSourcesRaster;
	using ArcGIS_Utils;

	/// <summary>
	/// Holds a reference to the ArcMap application and its focus map. Every calculation reads its
	/// settings straight from the controls, so these must be loaded (OnLoad) before ProcessPoint or
	/// ProcessWells run.
	/// </summary>
	public class CP : System.Windows.Forms.Form
	{
		#region private variables

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.CheckBox chkDisplayCalculations;
		private System.Windows.Forms.CheckBox chkRiverBetweenBoundary;
		private System.Windows.Forms.CheckBox chkUseShortestDist;
		private System.Windows.Forms.CheckBox chkDeleteGraphics;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox cmbWell;
		private System.Windows.Forms.Button cmdCalculate;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ComboBox cmbRiver;
		private System.Windows.Forms.ComboBox cmbBoundary;
		private System.Windows.Forms.ComboBox cmbTributaries;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ComboBox cmbWaterTable;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox txtTransSubVal;
		private System.Windows.Forms.RadioButton rbTransSubValue;
		private System.Windows.Forms.RadioButton rbTransUseZero;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.CheckBox chkArithmeticMean;
		private System.Windows.Forms.ComboBox cmbTransGrid;
		private System.Windows.Forms.CheckBox chkHarmonicMean;
		private System.Windows.Forms.ToolTip ttTrib;

		/// <summary>
		/// Created in OnLoad, so CalcDistWT and UpdateWaterTableLayer need the form to have been
		/// loaded first; its BoundaryLayers list is rewritten by every CalcDistWT call.
		/// </summary>
		private HydroUtils hydroUtils;
		IApplication m_appl;
		IMap m_map;
		/// <summary>
		/// Single 1x1 pixel block built lazily from band 0 of the transmissivity raster on the
		/// first CalcTrans read, then reused for every later read on this form.
		/// </summary>
		IPixelBlock m_pixelBlock;
		/// <summary>
		/// Starts true and is set again whenever the water-table combo changes;
		/// UpdateWaterTableLayer clears it after pushing the raster layer into hydroUtils.
		/// </summary>
		public bool waterTableLayerNeedsUpdate = true;
		/// <summary>
		/// Factor applied to distances before they are written to the point layer; ProcessWells
		/// sets it per run from the map's distance units.
		/// </summary>
		private double unitConv = 1;

		#endregion

		#region Constructors

		/// <summary>
		/// Setting Appl also captures the document's focus map, which LoadCombos later enumerates,
		/// so the map must be focused when the form is built.
		/// </summary>
		public CP(ESRI.ArcGIS.Framework.IApplication pAppl)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.Appl = pAppl;
			// Changing the transmissivity grid re-enables or disables the mean check boxes, and
			// toggling the substitute-value radio button enables its text box.
			cmbTransGrid.SelectedIndexChanged += delegate { SetUI(); };
			rbTransSubValue.CheckedChanged += delegate { updateTransSubUI(); };
			// Any new water-table choice forces UpdateWaterTableLayer to re-fetch the raster on
			// the next run.
			cmbWaterTable.SelectedIndexChanged += delegate { waterTableLayerNeedsUpdate = true; };
			ttTrib.SetToolTip(this.cmbTributaries, "Warning: when using this option, the program will only consider trib lines when looking for river intersections. The river is only used when calculating the distance and transmissivity from the bottom of the trib to the river." );
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Order matters here: the combos must be filled before LoadState can match saved layer
		/// names against their items.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			LoadCombos();
			LoadState();
			// hydroUtils is bound to the current map document only here, after the UI state is
			// restored.
			hydroUtils = new HydroUtils(m_appl.Document as IMxDocument);

			base.OnLoad (e);
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.chkDisplayCalculations = new System.Windows.Forms.CheckBox();
			this.chkRiverBetweenBoundary = new System.Windows.Forms.CheckBox();
			this.chkUseShortestDist = new System.Windows.Forms.CheckBox();
			this.chkDeleteGraphics = new System.Windows.Forms.CheckBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.label6 = new System.Windows.Forms.Label();
			this.cmbWell = new System.Windows.Forms.ComboBox();
			this.cmdCalculate = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.cmbRiver = new System.Windows.Forms.ComboBox();
			this.cmbBoundary = new System.Windows.Forms.ComboBox();
			this.cmbTributaries = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.cmbWaterTable = new System.Windows.Forms.ComboBox();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.txtTransSubVal = new System.Windows.Forms.TextBox();
			this.rbTransSubValue = new System.Windows.Forms.RadioButton();
			this.rbTransUseZero = new System.Windows.Forms.RadioButton();
			this.label3 = new System.Windows.Forms.Label();
			this.chkArithmeticMean = new System.Windows.Forms.CheckBox();
			this.cmbTransGrid = new System.Windows.Forms.ComboBox();
			this.chkHarmonicMean = new System.Windows.Forms.CheckBox();
			this.ttTrib = new System.Windows.Forms.ToolTip(this.components);
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(12, 12);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(281, 356);
			this.tabControl1.TabIndex = 31;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.groupBox2);
			this.tabPage1.Controls.Add(this.groupBox3);
			this.tabPage1.Controls.Add(this.label5);
			this.tabPage1.Controls.Add(this.cmbRiver);
			this.tabPage1.Controls.Add(this.cmbBoundary);
			this.tabPage1.Controls.Add(this.cmbTributaries);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Controls.Add(this.label7);
			this.tabPage1.Controls.Add(this.label8);
			this.tabPage1.Controls.Add(this.cmbWaterTable);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage1.Size = new System.Drawing.Size(273, 330);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Layers";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.chkDisplayCalculations);
			this.groupBox2.Controls.Add(this.chkRiverBetweenBoundary);
			this.groupBox2.Controls.Add(this.chkUseShortestDist);
			this.groupBox2.Controls.Add(this.chkDeleteGraphics);
			this.groupBox2.Location = new System.Drawing.Point(10, 112);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(249, 134);
			this.groupBox2.TabIndex = 29;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Options";
			// 
			// chkDisplayCalculations
			// 
			this.chkDisplayCalculations.AutoSize = true;
			this.chkDisplayCalculations.Location = new System.Drawing.Point(8, 76);
			this.chkDisplayCalculations.Name = "chkDisplayCalculations";
			this.chkDisplayCalculations.Size = new System.Drawing.Size(160, 17);
			this.chkDisplayCalculations.TabIndex = 26;
			this.chkDisplayCalculations.Text = "Display Calculations in Excel";
			this.chkDisplayCalculations.UseVisualStyleBackColor = true;
			// 
			// chkRiverBetweenBoundary
			// 
			this.chkRiverBetweenBoundary.Checked = true;
			this.chkRiverBetweenBoundary.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkRiverBetweenBoundary.Location = new System.Drawing.Point(8, 46);
			this.chkRiverBetweenBoundary.Name = "chkRiverBetweenBoundary";
			this.chkRiverBetweenBoundary.Size = new System.Drawing.Size(216, 24);
			this.chkRiverBetweenBoundary.TabIndex = 21;
			this.chkRiverBetweenBoundary.Text = "Check for River Between Boundary.";
			// 
			// chkUseShortestDist
			// 
			this.chkUseShortestDist.Location = new System.Drawing.Point(8, 19);
			this.chkUseShortestDist.Name = "chkUseShortestDist";
			this.chkUseShortestDist.Size = new System.Drawing.Size(216, 24);
			this.chkUseShortestDist.TabIndex = 12;
			this.chkUseShortestDist.Text = "Use Shortest Distance to Boundary";
			// 
			// chkDeleteGraphics
			// 
			this.chkDeleteGraphics.Location = new System.Drawing.Point(8, 99);
			this.chkDeleteGraphics.Name = "chkDeleteGraphics";
			this.chkDeleteGraphics.Size = new System.Drawing.Size(168, 24);
			this.chkDeleteGraphics.TabIndex = 18;
			this.chkDeleteGraphics.Text = "Delete Old Graphics";
			// 
			// groupBox3
			// 
			this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
			this.groupBox3.Controls.Add(this.label6);
			this.groupBox3.Controls.Add(this.cmbWell);
			this.groupBox3.Controls.Add(this.cmdCalculate);
			this.groupBox3.Location = new System.Drawing.Point(11, 252);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(248, 72);
			this.groupBox3.TabIndex = 28;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Add To Point Theme";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(4, 16);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(48, 23);
			this.label6.TabIndex = 17;
			this.label6.Text = "Points:";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cmbWell
			// 
			this.cmbWell.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cmbWell.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbWell.Location = new System.Drawing.Point(64, 16);
			this.cmbWell.Name = "cmbWell";
			this.cmbWell.Size = new System.Drawing.Size(176, 21);
			this.cmbWell.TabIndex = 16;
			// 
			// cmdCalculate
			// 
			this.cmdCalculate.Location = new System.Drawing.Point(87, 42);
			this.cmdCalculate.Name = "cmdCalculate";
			this.cmdCalculate.Size = new System.Drawing.Size(75, 23);
			this.cmdCalculate.TabIndex = 15;
			this.cmdCalculate.Text = "Calculate";
			this.cmdCalculate.Click += new System.EventHandler(this.cmdCalculate_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(40, 3);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(48, 23);
			this.label5.TabIndex = 9;
			this.label5.Text = "River:";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cmbRiver
			// 
			this.cmbRiver.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cmbRiver.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbRiver.Location = new System.Drawing.Point(94, 3);
			this.cmbRiver.Name = "cmbRiver";
			this.cmbRiver.Size = new System.Drawing.Size(168, 21);
			this.cmbRiver.TabIndex = 8;
			// 
			// cmbBoundary
			// 
			this.cmbBoundary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cmbBoundary.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbBoundary.Location = new System.Drawing.Point(94, 30);
			this.cmbBoundary.Name = "cmbBoundary";
			this.cmbBoundary.Size = new System.Drawing.Size(168, 21);
			this.cmbBoundary.TabIndex = 10;
			// 
			// cmbTributaries
			// 
			this.cmbTributaries.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cmbTributaries.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbTributaries.Location = new System.Drawing.Point(94, 57);
			this.cmbTributaries.Name = "cmbTributaries";
			this.cmbTributaries.Size = new System.Drawing.Size(168, 21);
			this.cmbTributaries.TabIndex = 27;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(32, 30);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(56, 23);
			this.label4.TabIndex = 11;
			this.label4.Text = "Boundary:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(8, 56);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(80, 20);
			this.label7.TabIndex = 17;
			this.label7.Text = "Tributaries:";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(8, 79);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(80, 30);
			this.label8.TabIndex = 25;
			this.label8.Text = "Follow Water Table:";
			this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cmbWaterTable
			// 
			this.cmbWaterTable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cmbWaterTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbWaterTable.Location = new System.Drawing.Point(94, 85);
			this.cmbWaterTable.Name = "cmbWaterTable";
			this.cmbWaterTable.Size = new System.Drawing.Size(168, 21);
			this.cmbWaterTable.TabIndex = 24;
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.groupBox1);
			this.tabPage2.Controls.Add(this.label3);
			this.tabPage2.Controls.Add(this.chkArithmeticMean);
			this.tabPage2.Controls.Add(this.cmbTransGrid);
			this.tabPage2.Controls.Add(this.chkHarmonicMean);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage2.Size = new System.Drawing.Size(273, 330);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Transmissivity";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.txtTransSubVal);
			this.groupBox1.Controls.Add(this.rbTransSubValue);
			this.groupBox1.Controls.Add(this.rbTransUseZero);
			this.groupBox1.Location = new System.Drawing.Point(6, 63);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(261, 103);
			this.groupBox1.TabIndex = 31;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "When zero or negative transmissivity values are encountered when calculating harm" +
				"onic mean:";
			// 
			// txtTransSubVal
			// 
			this.txtTransSubVal.Location = new System.Drawing.Point(45, 77);
			this.txtTransSubVal.Name = "txtTransSubVal";
			this.txtTransSubVal.Size = new System.Drawing.Size(54, 20);
			this.txtTransSubVal.TabIndex = 2;
			this.txtTransSubVal.Text = "0.0001";
			// 
			// rbTransSubValue
			// 
			this.rbTransSubValue.AutoSize = true;
			this.rbTransSubValue.Location = new System.Drawing.Point(22, 56);
			this.rbTransSubValue.Name = "rbTransSubValue";
			this.rbTransSubValue.Size = new System.Drawing.Size(229, 17);
			this.rbTransSubValue.TabIndex = 1;
			this.rbTransSubValue.TabStop = true;
			this.rbTransSubValue.Text = "Replace the negative value with this value:";
			this.rbTransSubValue.UseVisualStyleBackColor = true;
			// 
			// rbTransUseZero
			// 
			this.rbTransUseZero.AutoSize = true;
			this.rbTransUseZero.Checked = true;
			this.rbTransUseZero.Location = new System.Drawing.Point(22, 33);
			this.rbTransUseZero.Name = "rbTransUseZero";
			this.rbTransUseZero.Size = new System.Drawing.Size(185, 17);
			this.rbTransUseZero.TabIndex = 0;
			this.rbTransUseZero.TabStop = true;
			this.rbTransUseZero.Text = "Disregard this transmissivity value.";
			this.rbTransUseZero.UseVisualStyleBackColor = true;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(9, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(75, 13);
			this.label3.TabIndex = 29;
			this.label3.Text = "Transmissivity:";
			// 
			// chkArithmeticMean
			// 
			this.chkArithmeticMean.Checked = true;
			this.chkArithmeticMean.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkArithmeticMean.Location = new System.Drawing.Point(12, 33);
			this.chkArithmeticMean.Name = "chkArithmeticMean";
			this.chkArithmeticMean.Size = new System.Drawing.Size(103, 24);
			this.chkArithmeticMean.TabIndex = 22;
			this.chkArithmeticMean.Text = "Arithmetic Mean";
			// 
			// cmbTransGrid
			// 
			this.cmbTransGrid.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cmbTransGrid.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbTransGrid.Location = new System.Drawing.Point(90, 6);
			this.cmbTransGrid.Name = "cmbTransGrid";
			this.cmbTransGrid.Size = new System.Drawing.Size(168, 21);
			this.cmbTransGrid.TabIndex = 28;
			// 
			// chkHarmonicMean
			// 
			this.chkHarmonicMean.Checked = true;
			this.chkHarmonicMean.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkHarmonicMean.Location = new System.Drawing.Point(148, 33);
			this.chkHarmonicMean.Name = "chkHarmonicMean";
			this.chkHarmonicMean.Size = new System.Drawing.Size(103, 24);
			this.chkHarmonicMean.TabIndex = 23;
			this.chkHarmonicMean.Text = "Harmonic Mean";
			// 
			// CP
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(310, 379);
			this.Controls.Add(this.tabControl1);
			this.Name = "CP";
			this.Text = "AWAS Transmissivity Tools V3.24";
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		#region public properties

		/// <summary>
		/// Setter also refreshes Map from the application's focus map, so assigning Appl overwrites
		/// any Map set earlier.
		/// </summary>
		public IApplication Appl
		{
			get { return m_appl;}
			set 
			{
				m_appl = value;
				this.Map = ((IMxDocument)m_appl.Document).FocusMap;
			}
		}

		public IMap Map
		{
			get { return m_map; }
			set { m_map = value; }
		}

		/// <summary>
		/// Exposes the cached pixel block; assigning null makes the next CalcTrans rebuild it from
		/// the current transmissivity raster.
		/// </summary>
		public IPixelBlock GridPixelBlock
		{
			get
			{
				return m_pixelBlock;
			}
			set
			{
				m_pixelBlock = value;
			}
		}
		/// <summary>
		/// Restores the dialog from the registry values that SaveState writes. CreateSubKey opens
		/// the key or creates it if absent.
		/// </summary>
		private void LoadState()
		{
			RegistryKey key1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + "PELRIMEX" + @"\" + "AWAS" + "_" + "ARCGIS");
			if (key1 != null)
			{
				int index;
				// FindStringExact returns -1 when a saved layer is no longer in the map, so that
				// combo keeps the "<ignore>" item chosen by LoadCombos.
				index = cmbTransGrid.FindStringExact( Convert.ToString(key1.GetValue("TransGrid")));
				if ( index >= 0 )
				{
					cmbTransGrid.SelectedIndex = index;
				}
				index = cmbRiver.FindStringExact( Convert.ToString(key1.GetValue("River")));
				if ( index >= 0 )
				{
					cmbRiver.SelectedIndex = index;
				}
				index = cmbBoundary.FindStringExact( Convert.ToString(key1.GetValue("Boundary")));
				if ( index >= 0 )
				{
					cmbBoundary.SelectedIndex = index;
				}
				index = cmbTributaries.FindStringExact( Convert.ToString(key1.GetValue("Tributaries")));
				if (index >= 0)
				{
					cmbTributaries.SelectedIndex = index;
				}
				index = cmbWaterTable.FindStringExact( Convert.ToString(key1.GetValue("WaterTableGrid")));
				if ( index >= 0 )
				{
					cmbWaterTable.SelectedIndex = index;
				}
				index = cmbWell.FindStringExact( Convert.ToString(key1.GetValue("PointTheme")));
				if ( index >= 0 )
				{
					cmbWell.SelectedIndex = index;
				}
				// A missing value converts to an empty string, so each box is left unchecked,
				// overriding the designer default; only the stored string "1" checks it.
				this.chkUseShortestDist.Checked = Convert.ToString(key1.GetValue("UseShortestDist")) == "1";
				this.chkRiverBetweenBoundary.Checked = Convert.ToString(key1.GetValue("CheckRiverBetweenBoundary")) == "1";
				this.chkDeleteGraphics.Checked = Convert.ToString(key1.GetValue("DeleteOldGraphics")) == "1";
				this.chkArithmeticMean.Checked = Convert.ToString(key1.GetValue("ArithmeticMean")) == "1";
				this.chkHarmonicMean.Checked = Convert.ToString(key1.GetValue("HarmonicMean")) == "1";
				// The two radio buttons read the same value: anything but "0", including a missing
				// value, selects "disregard", and only "0" selects the substitute value.
				this.rbTransUseZero.Checked = Convert.ToString(key1.GetValue("TransmissivityKeepZeroVals")) != "0";
				this.rbTransSubValue.Checked = Convert.ToString(key1.GetValue("TransmissivityKeepZeroVals")) == "0";
				key1.Close();
			}
			// Runs even when the key could not be opened, so the enabled state of the dependent
			// controls always matches the current selections.
			SetUI();
		}
		#endregion

		#region public methods

		/// <summary>
		/// Called at the start of each ProcessWells run; it passes the selected water-table raster
		/// to hydroUtils only when the choice changed since the last push.
		/// </summary>
		public void UpdateWaterTableLayer()
		{
			if (this.waterTableLayerNeedsUpdate)
			{
				hydroUtils.WaterTableRL = ArcGIS_utils.GetLayer(this.Map, this.cmbWaterTable.Text) as IRasterLayer;
				waterTableLayerNeedsUpdate=false;
			}
		}
		#endregion
		#region private methods
		
		 /// <summary>
		 /// The mean check boxes are enabled only when a real transmissivity grid is selected
		 /// rather than "&lt;ignore&gt;".
		 /// </summary>
		 private void SetUI()
		{
			chkArithmeticMean.Enabled = HasValue(cmbTransGrid);
			chkHarmonicMean.Enabled = HasValue(cmbTransGrid);
			updateTransSubUI();
		}

		private void updateTransSubUI()
		{
			this.txtTransSubVal.Enabled = rbTransSubValue.Checked;
		}

		/// <summary>
		/// Rebuilds the layer lists from the focus map. Each combo gets "&lt;ignore&gt;" at index
		/// 0, which HasValue and CalcRiverDistTrib treat as "not selected".
		/// </summary>
		private void LoadCombos()
		{
			cmbTransGrid.Items.Clear();
			cmbRiver.Items.Clear();
			cmbBoundary.Items.Clear();
			cmbWell.Items.Clear();
			cmbWaterTable.Items.Clear();

			cmbTransGrid.Items.Add("<ignore>");
			cmbRiver.Items.Add("<ignore>");
			cmbBoundary.Items.Add("<ignore>");
			cmbTributaries.Items.Add("<ignore>");
			cmbWell.Items.Add("<ignore>");
			cmbWaterTable.Items.Add("<ignore>");

			// Layers are sorted by geometry: point layers become point themes, polygons become
			// boundaries, and polylines can serve as river, tributary or boundary. Non-group
			// raster layers feed both grid combos.
			for ( int i=0; i < Map.LayerCount; i++ )
			{
				ILayer pLayer = Map.get_Layer(i);
				if ( pLayer != null && pLayer.Valid )
				{
					if ( pLayer is IFeatureLayer )
					{
						IFeatureLayer pFLayer = pLayer as IFeatureLayer;
						if ( pFLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPoint )
						{
							cmbWell.Items.Add(pFLayer.Name);
						}
						else if ( pFLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon )
						{
							cmbBoundary.Items.Add(pFLayer.Name);
						}
						else if ( pFLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolyline )
						{
							cmbRiver.Items.Add(pFLayer.Name);
							cmbTributaries.Items.Add(pFLayer.Name);
							cmbBoundary.Items.Add(pFLayer.Name);
						}
					}
					else if ( pLayer is IRasterLayer && !(pLayer is IGroupLayer) )
					{
						cmbTransGrid.Items.Add(pLayer.Name);
						cmbWaterTable.Items.Add( pLayer.Name );
					}
				}
			}
			// Each combo then selects index 0, so every layer starts as "<ignore>" until LoadState
			// restores a saved name.
			if ( cmbTransGrid.Items.Count > 0 )
			{
				cmbTransGrid.SelectedIndex = 0;
			}

			if ( cmbRiver.Items.Count > 0 )
			{
				cmbRiver.SelectedIndex = 0;
			}

			if ( cmbBoundary.Items.Count > 0 )
			{
				cmbBoundary.SelectedIndex = 0;
			}

			if ( cmbTributaries.Items.Count > 0 )
			{
				cmbTributaries.SelectedIndex = 0;
			}

			if ( cmbWell.Items.Count > 0 )
			{
				cmbWell.SelectedIndex = 0;
			}

			if ( cmbWaterTable.Items.Count > 0 )
			{
				cmbWaterTable.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// A choice counts as set unless its text is exactly "&lt;ignore&gt;"; an empty combo text
		/// also counts as set.
		/// </summary>
		private bool HasValue(ComboBox cmb )
		{
			return cmb.Text != "<ignore>";
		}
		#endregion
		/// <summary>
		/// Writes the current selections under the same key that LoadState reads. Check boxes are
		/// stored as "1" or "0", and the radio pair is stored as the single value
		/// TransmissivityKeepZeroVals.
		/// </summary>
		public void SaveState()
		{
			RegistryKey key1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + "PELRIMEX" + @"\" + "AWAS" + "_" + "ARCGIS");
			if (key1 != null)
			{
				key1.SetValue("TransGrid", cmbTransGrid.Text );
				key1.SetValue("River", cmbRiver.Text );
				key1.SetValue("Boundary", cmbBoundary.Text );
				key1.SetValue("Tributaries", cmbTributaries.Text);
				key1.SetValue("WaterTableGrid", cmbWaterTable.Text );
				key1.SetValue("PointTheme", cmbWell.Text );
				key1.SetValue("UseShortestDist", chkUseShortestDist.Checked ? "1" : "0" );
				key1.SetValue("CheckRiverBetweenBoundary", chkRiverBetweenBoundary.Checked ? "1" : "0" );
				key1.SetValue("DeleteOldGraphics", chkDeleteGraphics.Checked ? "1" : "0"  );
				key1.SetValue("ArithmeticMean", chkArithmeticMean.Checked ? "1" : "0");
				key1.SetValue("HarmonicMean", chkHarmonicMean.Checked ? "1" : "0");
				key1.SetValue("TransmissivityKeepZeroVals", rbTransUseZero.Checked ? "1" : "0");
				key1.Close();
			}
		}
		private void CalculateBoundaryDist(IPoint pPoint, ILayer pBndLayer, out IPoint pNearestPtOnBoundary )
		{
			IFeature pFeat;
			ArcGIS_utils.GetShortestDistance(pBndLayer as IFeatureLayer, pPoint, out pFeat, out pNearestPtOnBoundary);
		}

		private void CalculateRiverDist(IPoint pPoint, ILayer pRiverLayer, out IPoint pNearestPtOnRiver)
		{
			IFeature pFeat;
			ArcGIS_utils.GetShortestDistance(pRiverLayer as IFeatureLayer, pPoint, out pFeat, out pNearestPtOnRiver);
		}

		/// <summary>
		/// Computes river distance, boundary distance and transmissivity statistics for one map
		/// coordinate, drawing the work as graphics. Returns a dictionary keyed rdist, bdist,
		/// trans, harmT, meanT and transList, or null when a tributary end cannot be joined to the
		/// river. Distances are in map units, with -1 for "not found".
		/// </summary>
		public IDictionary<string,object> ProcessPoint( double x, double y )
		{
			if ( this.chkDeleteGraphics.Checked )
				ArcGIS_utils.DeleteGraphicsByName(Appl.Document as IMxDocument, "Graphic", true);
			IDictionary<string,object> rVal = new Dictionary<string,object>();

			IPoint pPoint = new PointClass();
			pPoint.PutCoords(x,y);
			ArcGIS_utils.PlaceGraphicPoint( this.Appl.Document as IMxDocument, pPoint, 0, 0, 0 );

			// These -1 values stay in the result whenever no river layer is chosen or a step finds
			// nothing; ProcessPoint then shows "No Results".
			double dR = -1.0;
			double dB = -1.0;
			double dTrans = -1.0;
			double dHarmT=-1.0, dMeanT=-1.0;
            ILayer pRiverLayer = null, pBoundaryLayer = null, pWTLayer = null;	

			IPolyline pRivLine = null, pBndLine = null;

			IPointCollection4 pPtcol = null;

			// Zero-filled, so when the water-table path is not used, the later assignment dB =
			// distWT[1] yields 0.
			double[] distWT = new double[2];
			List<double> transList = new List<double>(), transWTList=null;
			object Index = System.Type.Missing;
			List<double> allTransVals = new List<double>();
			// Without a river layer no distance is measured, and the statistics below come from an
			// empty sample list, which gives zeros.
			if ( HasValue(this.cmbRiver) )
			{
				pRiverLayer = ArcGIS_utils.GetLayer(Map, cmbRiver.Text);
				if (HasValue(cmbBoundary))
					pBoundaryLayer = ArcGIS_utils.GetLayer(Map, cmbBoundary.Text);
				double distAlong = 0;
				// Tributary mode: the path runs from the point to the nearest reachable tributary,
				// down that tributary to its river-side end, and then to the river.
				if (HasValue(cmbTributaries))
				{
					ICurve pTribCurve = null;
					IPoint pTribPoint = null;
					double tribStartDist = 0;
					dR = CalcRiverDistTrib(x, y, pRiverLayer as IFeatureLayer, pBoundaryLayer as IFeatureLayer, 
						out pRivLine, out pTribPoint, out pTribCurve, out tribStartDist);
					// pTribCurve stays null when no tributary could be reached without crossing
					// the river or boundary, and dR then keeps -1.
					if (pTribCurve != null)
					{
						IPoint pCutPoint = new PointClass();
						double resultDist = -1;
						bool bRightSide = false;
						// Re-projects the tributary point on the reoriented curve to get its
						// distance along the curve. The remaining length downstream is then added;
						// for example, a 500-unit tributary hit 120 units along adds 380.
						pTribCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pTribPoint, false, pCutPoint, ref tribStartDist,
							ref resultDist, ref bRightSide);
						dR += pTribCurve.Length - tribStartDist;
						IPolyline pRiverCutLine = null;
						double cutLineR = 0;
						// Without a water table, the tributary's river-side end is joined to the
						// river by a straight line that must not cross the boundary.
						if ( !HasValue(cmbWaterTable) )
						{
							cutLineR = CalcRiverDist(pTribCurve.ToPoint.X, pTribCurve.ToPoint.Y, pRiverLayer as IFeatureLayer,
								pBoundaryLayer as IFeatureLayer, out pRiverCutLine);
							if (cutLineR < 0 )
							{
								MessageBox.Show("Unable to calculate the line from the end of the tributary line to the river.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								return null;
							}
							dR += cutLineR;
						}
						else
						{
							// With a water table, the join is traced from the tributary end
							// without a boundary layer, and its transmissivity samples are
							// collected right away.
							pWTLayer = ArcGIS_utils.GetLayer( this.Map, cmbWaterTable.Text );
							distWT = CalcDistWT(pTribCurve.ToPoint.X, pTribCurve.ToPoint.Y, pRiverLayer as IFeatureLayer, null,
								pWTLayer as IRasterLayer, out pRiverCutLine);
							// A trace that does not reach the river ends the query as above.
							if (distWT[0] < 0)
							{
								MessageBox.Show("Unable to calculate the line from the end of the tributary line to the river.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								return null;
							}
							CalcTrans(pRiverCutLine, 0, false, out dTrans, out transWTList);
							allTransVals.AddRange( transWTList );
							dR+=distWT[0];
							
						}
						// Samples three legs in order: point to tributary, then the tributary from
						// the hit point, then the straight join to the river. The second and third
						// legs pass skipFirst so their shared start cell is not sampled twice.
						// dTrans ends up as the value at the well point.
						if (HasValue(cmbTransGrid) && cmbTransGrid.Text != "")
						{
							CalcTrans(pRivLine, 0, false, out dTrans, out transWTList);

							allTransVals.AddRange(transWTList);
							CalcTrans(pTribCurve, tribStartDist, true, out distAlong, out transWTList);
							allTransVals.AddRange(transWTList);
							if (!HasValue(cmbWaterTable))
							{
								CalcTrans(pRiverCutLine, 0, true, out distAlong, out transWTList);
								allTransVals.AddRange(transWTList);
							}
						}
						// The boundary is searched along the point-to-tributary line, which shoots
						// a ray from the point away from the tributary.
						if (pRivLine != null && !pRivLine.IsEmpty && HasValue(cmbBoundary))
						{
							dB = CalcBoundaryDist(pRivLine, pBoundaryLayer as IFeatureLayer, pRiverLayer as IFeatureLayer,
								out pBndLine, false);
							if (pBndLine != null)
							{
								ArcGIS_utils.PlaceGraphicPoint(Appl.Document as IMxDocument,
									pBndLine.ToPoint, 100, 255, 100);
								ArcGIS_utils.PlaceGraphicPolyLine(Appl.Document as IMxDocument, pBndLine,
									0, 255, 100);
							}
						}

						pPtcol = pRivLine as IPointCollection4;
						pPtcol.AddPoint(pPoint, ref Index, ref Index);
						pPtcol.AddPoint(pRiverCutLine.ToPoint, ref Index, ref Index);
					}
				}
				else
				{
					// Straight-line mode: the nearest river point that no boundary feature
					// separates from the point, with samples along that line.
					if (!HasValue(cmbWaterTable))
					{
						dR = CalcRiverDist(x, y, pRiverLayer as IFeatureLayer, 
							pBoundaryLayer as IFeatureLayer, out pRivLine );
						if (HasValue(cmbTransGrid) && cmbTransGrid.Text != "" && pRivLine != null && !pRivLine.IsEmpty )
						{
							CalcTrans(pRivLine, out dTrans, out dHarmT, out dMeanT, out transList );
							allTransVals = transList;
						}
					}
					else
					{
						// Water-table mode: CalcDistWT returns the traced river distance in slot 0
						// and the boundary distance in slot 1, and pRivLine becomes the traced
						// path.
						pWTLayer = ArcGIS_utils.GetLayer(Map, cmbWaterTable.Text);
						distWT = CalcDistWT( x, y, pRiverLayer as IFeatureLayer, pBoundaryLayer as IFeatureLayer, 
							pWTLayer as IRasterLayer, out pRivLine );
						CalcTrans(pRivLine, 0, false, out dTrans, out transWTList );
						allTransVals = transWTList;
						dR = distWT[0];
						dB = distWT[1];
					}
					// The boundary search runs here only in straight-line mode with a boundary
					// chosen; otherwise dB takes distWT[1], which is 0 in straight-line mode.
					if (pRivLine != null && !pRivLine.IsEmpty)
					{
						if (!HasValue(cmbWaterTable) && HasValue(cmbBoundary))
						{
							dB = CalcBoundaryDist(pRivLine, pBoundaryLayer as IFeatureLayer, 
								pRiverLayer as IFeatureLayer, out pBndLine, false);
							if (pBndLine != null)
							{
								ArcGIS_utils.PlaceGraphicPoint( Appl.Document as IMxDocument, 
									pBndLine.ToPoint, 100, 255, 100 );
								ArcGIS_utils.PlaceGraphicPolyLine( Appl.Document as IMxDocument, 
									pBndLine, 0, 255, 100 );
							}
						}
						else
						{
							dB = distWT[1];
						}
					}
				}
			}
			// Statistics are recomputed from all gathered samples, replacing any values set by the
			// per-line CalcTrans above, and rounded to one decimal.
			double[] transValues = GetTransValues(allTransVals);
			dHarmT = System.Math.Round(transValues[(int)enumTransCode.HARMONIC],1);
			dMeanT = System.Math.Round(transValues[(int)enumTransCode.MEAN],1);
			// A river distance of 0 or less, including the -1 "not found" value, gives a "No
			// Results" balloon.
			if (dR > 0)
			{
				string units = " m";
				// The unit label follows MapUnits, while ProcessWells converts using
				// DistanceUnits.
				if (Map.MapUnits == esriUnits.esriFeet )
				{
					units = " ft";
				}
				string sTextOutput = "Mean T: " + dMeanT.ToString() + " / Harmonic T:" + dHarmT.ToString();
				sTextOutput += "\nRiver Distance: " + System.Math.Round(dR, 1).ToString() + units;
				sTextOutput += "\nBoundary Distance: " + System.Math.Round(dB, 1).ToString() + units;
				IPoint pBalloonPt = new PointClass();
				// The balloon is offset 100 map units east of the point so it does not cover the
				// point graphic.
				pBalloonPt.PutCoords( pPoint.X+100, pPoint.Y );
				ArcGIS_utils.PlaceBalloonText(Appl.Document as IMxDocument, pBalloonPt, 
					sTextOutput, System.Drawing.Color.PaleGoldenrod );
			}
			else
			{
				IPoint pBalloonPt = new PointClass();
				pBalloonPt.PutCoords( pPoint.X+100, pPoint.Y );
				ArcGIS_utils.PlaceBalloonText(Appl.Document as IMxDocument, pBalloonPt, 
					"No Results", System.Drawing.Color.PaleGoldenrod );
			}

			// The raw sample list is returned only when the user asked to see the calculations, so
			// ProcessWells collects lists only for the CSV.
			if (!this.chkDisplayCalculations.Checked)
				allTransVals = null;
			rVal["rdist"] = dR;
			rVal["bdist"] = dB;
			rVal["trans"] = dTrans;
			rVal["harmT"] = dHarmT;
			rVal["meanT"] = dMeanT;
			rVal["transList"] = allTransVals;
			return rVal;
		}
		
		/// <summary>
		/// Convenience overload: samples the whole line from its start and also returns the
		/// harmonic and arithmetic means of those samples, unrounded here beyond GetTransValues'
		/// own rounding.
		/// </summary>
		public bool CalcTrans(ICurve pRivLine, out double trans, out double harmT, out double meanT, out List<double> transList )
		{
			bool rVal = CalcTrans(pRivLine, 0, false, out trans, out transList);
			double[] transVals = GetTransValues(transList);
			harmT = transVals[(int)enumTransCode.HARMONIC];
			meanT = transVals[(int)enumTransCode.MEAN];
			return rVal;
		}

		/// <summary>
		/// Samples the transmissivity raster along pTransLine about once per cell width, starting
		/// at startDist. trans gets the rounded cell value at the line's start point, with
		/// negatives mapped to -1. transList gets every sampled value. Returns false when the line
		/// is empty or the grid layer is not found.
		/// </summary>
		public bool CalcTrans(ICurve pTransLine, double startDist, bool skipFirst, out double trans, out List<double> transList )
		{
			trans = -1;
			transList = new List<double>();
			if (pTransLine != null && pTransLine.Length > 0)
			{
				IPoint pFromPoint = pTransLine.FromPoint;
				IRasterLayer pRasterLayer;
				pRasterLayer = ArcGIS_utils.GetRasterLayerFromTOC(this.Map, this.cmbTransGrid.Text );
				if ( pRasterLayer == null )
					return false;

				IRaster pRaster;
				pRaster = pRasterLayer.Raster;

				IRasterProps pRPs;
				pRPs = pRaster as IRasterProps;

				IEnvelope pEnv = pRPs.Extent;
				double xmin = pEnv.XMin;
				double xmax = pEnv.XMax;
				double ymin = pEnv.YMin;
				double ymax = pEnv.YMax;
				long width = pRPs.Width;
				long height = pRPs.Height;

				// Cell sizes come from the extent divided by the pixel counts; only the x size is
				// used as the sampling step below.
				double xcellsize = (xmax-xmin)/width;
				double ycellsize = (ymax-ymin)/height;
				IPnt pSize = new DblPntClass();
				pSize.SetCoords(1, 1);

				IPnt pUL = new DblPntClass();
				// Converts map coordinates to pixel coordinates with row 0 at the top. For
				// example, xmin 1000, cell 25 and x 1062.5 give column 2.5.
				pUL.X = (pFromPoint.X-xmin)/xcellsize;
				pUL.Y = (ymax-pFromPoint.Y)/ycellsize;

				IRasterBandCollection pRBColl;
				IRasterBand pRB;
				IRawPixels pRPlsRP;
				object Value;

				// The cached block is created only once, so later calls reuse its 1x1 size and
				// band 0 whatever raster is current.
				if ( m_pixelBlock == null )
				{
					pRBColl = pRaster as IRasterBandCollection;
					pRB = pRBColl.Item(0);
					pRPlsRP = pRB as IRawPixels;
					m_pixelBlock = pRPlsRP.CreatePixelBlock(pSize);
				}
				// The block is refilled in place on every read, so only GetVal(0,0,0) right after
				// a Read is meaningful.
				pRaster.Read(pUL, m_pixelBlock);
				Value = m_pixelBlock.GetVal(0,0,0);
				if ( Value != null )
				{
					trans = System.Convert.ToDouble(Value);
					if ( trans < 0 )
						trans = -1;
					trans = System.Math.Round(trans,1);
				}

				if (pTransLine != null && !pTransLine.IsEmpty)
				{
					double len = pTransLine.Length;
					if (pTransLine != null && len > 0)
					{
						// Steps begin one cell before startDist and advance before each read. For
						// a 100-unit line with 25-unit cells and startDist 0, samples fall at 0,
						// 25, 50, 75 and 100; with skipFirst, the one at 0 is dropped.
						double segmentLength = xcellsize;
						double currDist = startDist-segmentLength;	//we assume that the grid cellsize is towards the north.
						if (skipFirst)
							currDist += segmentLength;
						IPoint pPtOnTransLine = new PointClass();
						while (currDist <= pTransLine.Length - xcellsize/2)
						{
							currDist+=segmentLength;
							pTransLine.QueryPoint(esriSegmentExtension.esriNoExtension, currDist, false, pPtOnTransLine);
							pUL.X=(pPtOnTransLine.X-xmin)/xcellsize;
							pUL.Y=(ymax-pPtOnTransLine.Y)/ycellsize;
							pRaster.Read(pUL, m_pixelBlock);
							Value = m_pixelBlock.GetVal(0,0,0);
							if ( Value != null )
							{
								double val = System.Convert.ToDouble(Value);
								transList.Add(val);
							}
							// Each sample is drawn with a red component rising from 0 at the line
							// start to 255 at the end, and labelled with the running sample count.
							ArcGIS_utils.PlaceGraphicPoint(this.Appl.Document as IMxDocument, pPtOnTransLine,
								(int)(255*(currDist)/(float)pTransLine.Length), 255, 0, 100, "Graphic" );
							ArcGIS_utils.PlaceGraphicText(this.Appl.Document as IMxDocument, pPtOnTransLine,
								transList.Count.ToString(), (int)(255*(currDist)/(float)pTransLine.Length), 0, 0 );
						}
					}
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Finds the nearest point on any river feature to (x, y). Returns that distance rounded to
		/// 0.1 and a two-point line from the point to the river. Returns -1 and a null line when no
		/// feature has a shape, or when a boundary feature crosses the connecting segment.
		/// </summary>
		public double CalcRiverDist(double x, double y, IFeatureLayer pFLayer, IFeatureLayer pBndLayer, 
			out IPolyline pClosestLine )
		{
			IPoint p1 = new PointClass();
			IPoint newPoint = new PointClass();
			newPoint.PutCoords(x,y);
			IPoint pCurrNearestPoint = null;
			double dDist = double.PositiveInfinity;
			IFeatureCursor pFCur;
			// Scans every river feature; empty shapes are skipped, and on equal distances the
			// earlier feature is kept.
			pFCur = pFLayer.FeatureClass.Search(null, false);

			IFeature pFeat = pFCur.NextFeature();
			while (pFeat != null)
			{
				if (!pFeat.Shape.IsEmpty)
				{
					double resultDist = -1;
					double distAlong = -1;
					bool bRightSide = false;
					ICurve curve = pFeat.Shape as ICurve;
					// The distance along is asked for as a ratio and not used; only the projected
					// point p1 matters, and its straight distance is measured next.
					curve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, newPoint, true, p1, 
						ref distAlong, ref resultDist, ref bRightSide);
					// p1 is reused by every iteration, so the winning point is cloned before the
					// next query overwrites it.
					IProximityOperator pProxOp = (IProximityOperator)p1;
					double nD = pProxOp.ReturnDistance(newPoint);
					if (nD < dDist)
					{
						dDist = nD;
						IClone pClone = p1 as IClone;
						pCurrNearestPoint = pClone.Clone() as IPoint;
					}
				}
				pFeat = pFCur.NextFeature();
			}
			// CHECK IF A BOUNDARY AREA IS BETWEEN THE INTERSECT POINT AND THE 
			// MAX DIST POINT - IF THIS IS TRUE, then it IS IN THE BUFFER AREA.
			if (pCurrNearestPoint != null)
			{
				IPoint ptFound = null;
				if (pBndLayer != null)
				{
					// Any boundary crossing on the point-to-river segment discards the result,
					// rather than falling back to a farther river feature.
					ptFound = ArcGIS_utils.HasIntersection(Appl.Document as IMxDocument,
						newPoint, pCurrNearestPoint, pBndLayer, 0, true);
				}
				if (ptFound != null )
				{
					pCurrNearestPoint = null;
				}
			}
			if ( pCurrNearestPoint == null )
			{
				pClosestLine = null;
				return -1;
			}
			// The line is built from the point to the river so that CalcBoundaryDist, which shoots
			// its ray from FromPoint away from ToPoint, searches on the far side of the well.
			pClosestLine = new PolylineClass();
			IPointCollection4 pPtcol = pClosestLine as IPointCollection4;
			object Index= System.Type.Missing;
			pPtcol.AddPoint(newPoint, ref Index, ref Index );
			pPtcol.AddPoint(pCurrNearestPoint, ref Index, ref Index);

			ArcGIS_utils.PlaceGraphicPoint( Appl.Document as IMxDocument, newPoint, 255, 255, 0 );
			ArcGIS_utils.PlaceGraphicPoint( Appl.Document as IMxDocument, pCurrNearestPoint, 255, 255, 0 );
			ArcGIS_utils.PlaceGraphicPolyLine( Appl.Document as IMxDocument, pClosestLine, 255, 255, 0 );

			// the Round at the end here is important, some of the boundary tests verify
			// the connection of the lines.
			double dVal = System.Math.Round( dDist, 1 );
			return dVal;
		}

		/// <summary>
		/// Finds the nearest tributary point reachable from (x, y) without crossing the river or
		/// boundary layers. Returns that distance, the point-to-tributary line, the hit point and a
		/// copy of the tributary reoriented so its ToPoint is the end nearer the river. distAlong
		/// is always returned as -1; ProcessPoint computes it afterwards.
		/// </summary>
		private double CalcRiverDistTrib(double x, double y, IFeatureLayer pRivLayer, IFeatureLayer pBndLayer, 
			out IPolyline pRivLine, out IPoint pTribPoint, out ICurve pTribCurve, out double distAlong)
		{
			double retVal = -1;
			pRivLine = null;
			pTribCurve = null;
			pTribPoint = null;
			distAlong = -1;
			// Index 0 of each combo is "<ignore>", so both a tributary layer and a river layer
			// must be chosen.
			if (this.cmbTributaries.SelectedIndex <= 0 || this.cmbRiver.SelectedIndex <= 0)
				return retVal;

			IPoint p1 = new PointClass();
			p1.PutCoords(x,y);
			IPoint pCurrNearestPoint = null;
			double dDist = double.PositiveInfinity;
			IFeatureCursor pTribFCur;
			IPoint pCurrTribPoint = new PointClass();
			IMap pMap = (Appl.Document as IMxDocument).FocusMap;
			ILayer pTribLayer = ArcGIS_utils.GetLayer(pMap, this.cmbTributaries.Text);
			IFeatureLayer pTribFLayer = pTribLayer as IFeatureLayer;

			pTribFCur = pTribFLayer.Search(null, false);

			IFeature pTribFeat = pTribFCur.NextFeature();
			IFeature pNearestTribFeat = null;

			// Candidates whose connecting segment meets the river, or failing that the boundary,
			// are skipped entirely.
			while (pTribFeat != null)
			{
				pCurrTribPoint = new PointClass();
				ICurve pCurve = pTribFeat.Shape as ICurve;
				double resultDist = 0;
				double retDistAlong = 0;
				bool bRightSide = false;
				pCurve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, p1,
					true, pCurrTribPoint, ref retDistAlong, ref resultDist, ref bRightSide);

				IPoint pFoundPoint = null;
				if (pRivLayer != null)
				{
					pFoundPoint = ArcGIS_utils.HasIntersection(Appl.Document as IMxDocument, p1, pCurrTribPoint, pRivLayer, 0, true);
				}
				if (pFoundPoint == null && pBndLayer != null)
					pFoundPoint = ArcGIS_utils.HasIntersection(Appl.Document as IMxDocument, p1, pCurrTribPoint, pBndLayer, 0, true);

				if (pFoundPoint == null )
				{
					IProximityOperator pProxOp = pCurrTribPoint as IProximityOperator;
					double nD = pProxOp.ReturnDistance(p1);
					if (nD < dDist)
					{
						dDist = nD;
						IClone pClone = pCurrTribPoint as IClone;
						pCurrNearestPoint = pClone.Clone() as IPoint;
						pNearestTribFeat = pTribFeat;
					}
				}
				pTribFeat = pTribFCur.NextFeature();
			}
			if (pCurrNearestPoint != null)
			{
				retVal = dDist;

				ArcGIS_utils.PlaceGraphicPoint( Appl.Document as IMxDocument, pCurrNearestPoint, 255, 255, 0 );

				// ShapeCopy is used so that reversing the orientation below leaves the stored
				// feature unchanged.
				IPolyline pCurve = pNearestTribFeat.ShapeCopy as IPolyline;
				pTribCurve = pCurve;
				pTribPoint = pCurrNearestPoint;
				pRivLine = new PolylineClass();
				IPointCollection4 pPtcol = pRivLine as IPointCollection4;
				object Index= System.Type.Missing;
				pPtcol.AddPoint(p1, ref Index, ref Index );
				pPtcol.AddPoint(pCurrNearestPoint, ref Index, ref Index);


				// Both tributary ends are measured against the river; when the from-end is
				// strictly nearer the curve is reversed, and on a tie the orientation is kept.
				double fromDist, toDist;
				fromDist = ArcGIS_utils.GetShortestDistance( pRivLayer,
					pCurve.FromPoint );
				toDist = ArcGIS_utils.GetShortestDistance( pRivLayer,
					pCurve.ToPoint );

				// Make sure the bottom of the tributary line goes away from the river.
				bool bFromPointCloser = fromDist < toDist;		

				if ( bFromPointCloser )		//the from point is closer to the river than the to point, reverse the line.
				{
					pTribCurve.ReverseOrientation();
				}
			}
			return retVal;
		}
		/// <summary>
		/// Measures river and boundary distances by tracing the water-table surface through
		/// hydroUtils. Slot 0 holds the river distance and slot 1 the boundary distance, starting
		/// at -1 and -2. pRiverLine receives the traced path, or a straight line in the short case.
		/// </summary>
		public double[] CalcDistWT( double x, double y, IFeatureLayer pRivLayer, IFeatureLayer pBndLayer, 
			IRasterLayer pWTLayer, out IPolyline pRiverLine )
		{
			double[] rVal = new double[2];
			rVal[0] = -1;
			rVal[1] = -2;
			object misValue = System.Type.Missing;

			pRiverLine = new PolylineClass();

			IPoint pPoint = new PointClass();
			pPoint.PutCoords(x,y);

			// BoundaryLayers is shared with hydroUtils: slot 0 is the river, which the boundary
			// branch below may null out, and slot 1 the optional boundary.
			hydroUtils.BoundaryLayers.Clear();
			hydroUtils.BoundaryLayers.Add( pRivLayer as IGeoFeatureLayer );
			if ( pBndLayer != null )
			{
				hydroUtils.BoundaryLayers.Add(pBndLayer as IGeoFeatureLayer);
			}
			List<IPoint> toPoints;
			IPolyline pBndLine;
			IPoint pLastPoint;
			int lastFlowDir;
			// First trace from the point. A lastFlowDir of 0 is the case handled as reaching the
			// river; any other value is only drawn in red, and its points are cleared.
			hydroUtils.FollowAspect(pPoint, true, -1, out toPoints, out pLastPoint, out lastFlowDir);
			if ( pLastPoint != null )
			{
				if ( lastFlowDir != 0 )
				{
					if ( toPoints.Count > 0 )
					{
						IPoint fromPoint = toPoints[0];
						for ( int i=1; i < toPoints.Count; i++ )
						{
							IPoint endPoint = toPoints[i];
							ILine p1 = new LineClass();
							p1.PutCoords(fromPoint, endPoint );
							ArcGIS_utils.PlaceGraphicLine(Appl.Document as IMxDocument, p1, 255, 0, 0 );
							fromPoint = endPoint;
						}
					}
					toPoints.Clear();
				}
				else
				{
					// A trace of one or two points falls back to the straight CalcRiverDist, which
					// can still fail with -1 when a boundary is in the way.
					if ( toPoints.Count <= 2 )		//no need to calc rel dist for a 2-point line.
					{
						rVal[0] = CalcRiverDist(pPoint.X, pPoint.Y, pRivLayer, pBndLayer, out pRiverLine );
					}
					else
					{
						// Longer traces become the river path itself, and its length is the river
						// distance.
						IPointCollection4 pPC = pRiverLine as IPointCollection4;
						for ( int i=0; i < toPoints.Count; i++ )
						{
							pPC.AddPoint(toPoints[i], ref misValue, ref misValue);
						}
						rVal[0] = pRiverLine.Length;
					}
				}
			}
			// Boundary distance is measured only after a trace that reached the river and when a
			// boundary layer exists.
			if ( lastFlowDir == 0 && pBndLayer != null )
			{
				List<IPoint> wlToPoints = new List<IPoint>();
				if (!chkUseShortestDist.Checked)
				{
					// With "Check for River Between Boundary" off, the river is removed from the
					// stop layers, so the second trace is not stopped by it.
					if (!chkRiverBetweenBoundary.Checked)
					{
						hydroUtils.BoundaryLayers[0] = null;
					}
					// When the first trace was a single step, its compass direction is passed so
					// the second trace can use it; otherwise -1 leaves the choice to hydroUtils.
					int dir = -1;
					if (toPoints.Count == 2)
					{
						ILine p1 = new LineClass();
						p1.PutCoords(pPoint, toPoints[toPoints.Count - 1]);
						double dAngle = 180 * p1.Angle / System.Math.PI;
						dir = ArcGIS_utils.GetFlowDirFromAngle(dAngle);
					}
					// The second trace reads wlToPoints[0] unconditionally, so FollowAspect is
					// expected to return at least one point.
					hydroUtils.FollowAspect(pPoint, false, dir, out wlToPoints, out pLastPoint, out lastFlowDir);
					IPoint wlFromPoint = wlToPoints[0] as IPoint;
					// The boundary distance is the summed length of the second trace's segments,
					// drawn in cyan.
					double totWLDist = 0;
					for (int i = 1; i < wlToPoints.Count; i++)
					{
						IPoint endPoint = wlToPoints[i] as IPoint;
						ILine p1 = new LineClass();
						p1.PutCoords(wlFromPoint, endPoint);
						ArcGIS_utils.PlaceGraphicLine(Appl.Document as IMxDocument, p1, 0, 255, 255);
						IProximityOperator pProxOp = (IProximityOperator)wlFromPoint;
						totWLDist += pProxOp.ReturnDistance(endPoint);
						wlFromPoint = endPoint;
					}
					rVal[1] = totWLDist;

					// When the second trace comes back with no last point, a line from its end to
					// the river end is extended away from the river by CalcBoundaryDist and added
					// on.
					if (pLastPoint == null && pBndLayer != null && wlToPoints.Count > 0)
					{
						IPoint wlStartPoint = wlToPoints[wlToPoints.Count - 1];
						IPolyline pWLTestLine = new PolylineClass();
						IPointCollection4 pPC = pWLTestLine as IPointCollection4;
						pPC.AddPoint(wlStartPoint, ref misValue, ref misValue);
						pPC.AddPoint(toPoints[toPoints.Count - 1], ref misValue, ref misValue);
						double dSubDist = CalcBoundaryDist(pWLTestLine, pBndLayer, pRivLayer, out pBndLine, false);
						// An extension that meets no boundary leaves the boundary distance unknown.
						if (pBndLine == null)
							rVal[1] = -1;
						else
						{
							ArcGIS_utils.PlaceGraphicPolyLine(Appl.Document as IMxDocument, pBndLine, 0, 255, 255);
							IPoint pEndPt = new PointClass();
							pBndLine.QueryToPoint(pEndPt);
							wlToPoints.Add(pEndPt);
							rVal[1] += dSubDist;
						}
					}
					else if (wlToPoints.Count <= 2 && pBndLayer != null)
					{
						// For short second traces the boundary distance is replaced by a ray cast
						// from the well directly away from the river end.
						rVal[1] = CalcBoundaryDist(pRiverLine, pBndLayer, pRivLayer, out pBndLine, false);
					}
				}
				else
				{
					// Shortest-distance mode skips the second trace and looks for the nearest
					// boundary point across from the river, via CalcBoundaryDist.
					if ( toPoints.Count > 0 )
					{
						IPolyline pShortLine = new PolylineClass();
						IPointCollection4 pPC = pShortLine as IPointCollection4;
						pPC.AddPoint(pPoint, ref misValue, ref misValue);
						pPC.AddPoint(toPoints[toPoints.Count - 1], ref misValue, ref misValue);
						if ( pBndLayer != null )
						{
							rVal[1] = CalcBoundaryDist(pShortLine, pBndLayer, pRivLayer, out pBndLine, false);
							if (pBndLine != null && !pBndLine.IsEmpty)
							{
								wlToPoints.Add(pPoint);
								IPoint pEndPt = new PointClass();
								pBndLine.QueryToPoint(pEndPt);
								wlToPoints.Add(pEndPt);
								ArcGIS_utils.PlaceGraphicPolyLine(Appl.Document as IMxDocument, pBndLine, 0, 255, 255);
							}
						}
					}
				}
			}
			else
			{
				// Without a boundary layer the river distance of a trace that reached the river stays.
				if ( lastFlowDir != 0 )
					rVal[0] = -1;
				rVal[1] = -1;
			}
			return rVal;
		}

		/// <summary>
		/// Finds the boundary point that belongs to the line's FromPoint, using the direction
		/// pointing from ToPoint back through FromPoint. Returns the distance rounded to 0.1 and a
		/// line from FromPoint to that point, or -1 and null when nothing qualifies.
		/// displayGraphics only adds the debugging lines.
		/// </summary>
		public double CalcBoundaryDist(IPolyline pRivLine, IFeatureLayer pBoundaryLayer, IFeatureLayer pRiverLayer, 
			out IPolyline pClosestLine, bool displayGraphics)
		{
			pClosestLine = null;
			if ( pRivLine == null )
				return -1;
			ILine pLine1=new LineClass();

			//calc length
			double dx=pRivLine.FromPoint.X-pRivLine.ToPoint.X;
			// dx, dy point from ToPoint to FromPoint; after normalising they are the unit
			// direction of the ray cast away from the river.
			double dy=pRivLine.FromPoint.Y-pRivLine.ToPoint.Y;
			double dLen=System.Math.Sqrt(dx*dx+dy*dy);
			
			//calc unit dx and unit dy
			dx=dx/dLen;
			dy=dy/dLen;

			// The ray runs 100000 map units from FromPoint in that direction.
			IPoint pToPoint = new PointClass();
			pToPoint.PutCoords(pRivLine.FromPoint.X+dx*100000,pRivLine.FromPoint.Y+dy*100000);
			pLine1.PutCoords(pRivLine.FromPoint,pToPoint);

			// A line perpendicular to the ray, running 1000000 units each way through FromPoint,
			// is handed to TestNearestPoint in the fallback pass.
			Line pLine2 = new LineClass();
			IPoint point1 = new PointClass();
			point1.PutCoords(pRivLine.FromPoint.X -dy*1000000,pRivLine.FromPoint.Y+dx*1000000);
			IPoint point2 = new PointClass();
			point2.PutCoords(pRivLine.FromPoint.X -dy*-1000000,pRivLine.FromPoint.Y+dx*-1000000);
			pLine2.PutCoords(point1,point2);
			IPointCollection pPtCollection;
			pPtCollection = new PolylineClass();
			object Index= System.Type.Missing;
			pPtCollection.AddPoint(pLine2.FromPoint,ref Index,ref Index);
			pPtCollection.AddPoint(pLine2.ToPoint,ref Index,ref Index);
			IPolyline pInfLine = pPtCollection as IPolyline;
			// The perpendicular line takes the river layer's spatial reference, so pRiverLayer
			// must be a geodataset.
			pInfLine.SpatialReference = ((IGeoDataset)pRiverLayer).SpatialReference;
			IPointCollection pRivInfPtCollection;
			pRivInfPtCollection = new PolylineClass();
			pRivInfPtCollection.AddPoint(pLine1.FromPoint,ref Index,ref Index);
			pRivInfPtCollection.AddPoint(pLine1.ToPoint,ref Index,ref Index);
			IPolyline pRivInfLine = pRivInfPtCollection as IPolyline;

			IFeatureCursor pFCur;
			IPoint pCutPoint = new PointClass();
			IPoint closestPointOnLine = null;
			double dMinDist = double.PositiveInfinity;
			pFCur = pBoundaryLayer.FeatureClass.Search(null, false);
			
			IFeature pFeat = pFCur.NextFeature();

			//Then, test overlaps of rivline and bnds
			//First, if there is a line segment or area where they 'touch'
			//use the 'touch' to calculate distance.
			ITopologicalOperator2 pTopOper;
			IProximityOperator pProxOp;
			IPoint pIntPoint = null;
			// First pass over all boundary features. Polygon boundaries are turned into their
			// outlines, and every outline is simplified before testing.
			while (pFeat != null)
			{
				pIntPoint = null;
				IPolyline pFeatPolyline;
				if ( pBoundaryLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon )
				{
					pTopOper = pFeat.ShapeCopy as ITopologicalOperator2;
					pFeatPolyline = pTopOper.Boundary as IPolyline;
				}
				else
				{
					pFeatPolyline = pFeat.ShapeCopy as IPolyline;
				}
				pTopOper = pFeatPolyline as ITopologicalOperator2;
				pTopOper.IsKnownSimple = false;
				pTopOper.Simplify();

				// Ray mode: each simple outline is intersected with the ray, and the crossing
				// nearest FromPoint over all features is kept.
				if (!chkUseShortestDist.Checked)
				{
					if (pTopOper.IsSimple)
					{
						IPointCollection pIntPoly = pTopOper.Intersect(pRivInfLine, esriGeometryDimension.esriGeometry0Dimension) as IPointCollection;
						if (pIntPoly != null && pIntPoly.PointCount > 0
							&& (pIntPoly as IProximityOperator).ReturnDistance(pRivLine.FromPoint) < dMinDist)
						{
							pProxOp = pIntPoly as IProximityOperator;
							// A boundary feature's nearest crossing is kept only when it is nearer
							// than the best so far, so the first boundary the ray meets wins.
							dMinDist = pProxOp.ReturnDistance(pRivLine.FromPoint);
							pIntPoint = pProxOp.ReturnNearestPoint(pRivLine.FromPoint, esriSegmentExtension.esriNoExtension);
							IClone pClone = pIntPoint as IClone;
							closestPointOnLine = pClone.Clone() as IPoint;
						}
					}
				}
				else
				{
					// Shortest mode: the nearest point on each feature counts only when it lies
					// across from the river line. When checked, the river must also not cross the
					// straight path to it.
					double resultDist = -1;
					double distAlong = -1;
					bool bRightSide = false;
					ICurve curve = pFeat.Shape as ICurve;
					pCutPoint = new PointClass();
					curve.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, pRivLine.FromPoint,
						true, pCutPoint, ref distAlong, ref resultDist, ref bRightSide);
					if ( resultDist < dMinDist
						&& !ArcGIS_utils.IsInSameHalfPlane(pRivLine, pCutPoint) )
					{
						IPoint retPt = null;
						if (chkRiverBetweenBoundary.Checked)
						{
							retPt = ArcGIS_utils.HasIntersection(Appl.Document as IMxDocument, pRivLine.FromPoint, pCutPoint, 
								pRiverLayer, 0, true);
						}
						if ( retPt == null )
						{
							dMinDist = resultDist;
							IClone pClone = pCutPoint as IClone;
							closestPointOnLine = pClone.Clone() as IPoint;
							if (displayGraphics)
							{
								ILine p1 = new LineClass();
								p1.FromPoint = pRivLine.FromPoint;
								p1.ToPoint = pCutPoint;
								ArcGIS_utils.PlaceGraphicLine( m_appl.Document as IMxDocument, p1, 255, 0, 0 );
								ArcGIS_utils.IsInSameHalfPlane(pRivLine, pCutPoint);
							}
						}
					}
				}
				pFeat = pFCur.NextFeature();
				System.GC.Collect();
			}
			// The segment-by-segment fallback runs only when the first pass found nothing.
			if ( closestPointOnLine == null )
			{
				pFCur = pBoundaryLayer.FeatureClass.Search(null, false);
				pFeat = pFCur.NextFeature();
				while (pFeat != null)
				{
					pIntPoint = null;
					IPolyline pFeatPolyline;
					if ( pBoundaryLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon )
					{
						pTopOper = pFeat.ShapeCopy as ITopologicalOperator2;
						pFeatPolyline = pTopOper.Boundary as IPolyline;
					}
					else
					{
						pFeatPolyline = pFeat.ShapeCopy as IPolyline;
					}
					pTopOper = pFeatPolyline as ITopologicalOperator2;
					pTopOper.IsKnownSimple = false;
					pTopOper.Simplify();
					IPointCollection pLine = pFeatPolyline as IPointCollection;
					// Each consecutive vertex pair of the outline is tested on its own;
					// TestNearestPoint reports a candidate distance in dLen and its point in
					// pIntPoint.
					for (int i = 0; i < pLine.PointCount - 1; i++)
					{
						//initial cut of river line is pRivLine.FromPoint and azimuth and the other point is
						//manufactured to be far away in the correct azimuth.
						//get the line closest along river line which intersects the boundary.
						//Test the intersection points using test lines along river line for the
						//closest one.
						IPointCollection pSegPC = new PolylineClass();
						pSegPC.AddPoint( pLine.get_Point(i), ref Index, ref Index);
						pSegPC.AddPoint( pLine.get_Point(i+1), ref Index, ref Index);
						ILine p1 = new LineClass();
						p1.PutCoords(pRivLine.FromPoint, pRivLine.ToPoint );
						IPolyline pSeg = pSegPC as IPolyline;
						// dLen is passed by ref, so its earlier value, the river line length, goes
						// into the first call and is then overwritten.
						if ( ArcGIS_utils.TestNearestPoint(pRivLine.FromPoint, p1, pInfLine, pSeg, 
							ref dLen, ref pIntPoint ) )
						{
							if (dLen < dMinDist )
							{
								IPoint retPt = null;
								if ( chkRiverBetweenBoundary.Checked )
								{
									retPt = ArcGIS_utils.HasIntersection(Appl.Document as IMxDocument, pRivLine.FromPoint, 
										pIntPoint, 
										pRiverLayer, 0, true);
								}
								if (retPt == null)
								{
									dMinDist = dLen;
									IClone pClone = pIntPoint as IClone;
									closestPointOnLine = pClone.Clone() as IPoint;
									if (displayGraphics)
									{
										ILine p2 = new LineClass();
										p2.FromPoint = pRivLine.FromPoint;
										p2.ToPoint = pCutPoint;
										ArcGIS_utils.PlaceGraphicLine( m_appl.Document as IMxDocument, p2, 255, 0, 0 );
									}
								}
							}
						}
					}
					pFeat = pFCur.NextFeature();
					System.GC.Collect();
				}
			}
			// The returned line starts at FromPoint, so callers can draw it or take its ToPoint as
			// the boundary hit.
			if ( closestPointOnLine != null )
			{
				pClosestLine = new PolylineClass();
				IPointCollection4 pPtcol = pClosestLine as IPointCollection4;
				pPtcol.AddPoint(pRivLine.FromPoint, ref Index, ref Index);
				pPtcol.AddPoint(closestPointOnLine, ref Index, ref Index);
			}
			else
			{
				pClosestLine = null;
				dMinDist = -1;
			}

			// The -1 "not found" value passes through Round unchanged.
			return System.Math.Round( dMinDist, 1 );
		}


		/// <summary>
		/// Turns a list of samples into the statistics indexed by enumTransCode. Positive values
		/// always count. Non-positive values count as the substitute value only when that option is
		/// chosen and the value is above 0; otherwise they are dropped. Example: samples 10, 0 and
		/// 40 with no substitute give mean 25 and harmonic 2/0.125 = 16.
		/// </summary>
		public double[] GetTransValues( List<double> transList )
		{
			// The array has one slot per enumTransCode member; the POINT slot is not filled here
			// and stays 0.
			double[] retVal = new double[System.Enum.GetValues(typeof(enumTransCode)).GetLength(0)];
			double dVal = 0;
			double dRecipVal = 0;
			double dMinSubVal = 0;
			int iCount = 0;

			// A substitute text that does not parse leaves dMinSubVal at 0, so the warning says 0
			// and non-positive samples are then dropped.
			if ( this.rbTransSubValue.Checked && !double.TryParse(this.txtTransSubVal.Text, out dMinSubVal))
			{
				MessageBox.Show("Illegal transmissivity value for zero value, defaulting to " + 
					dMinSubVal.ToString() + ".",
					"Illegal Transmissivity Value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			// An empty list gives 0 for every statistic.
			foreach (double dTrans in transList)
			{
				if(dTrans > 0)
				{
					dVal += dTrans;
					dRecipVal += 1.0/dTrans;
					iCount++;
				}
				else if ( dMinSubVal > 0 )
				{
					// A substitute of 0.0001 adds 10000 to the reciprocal sum, so one such sample
					// strongly lowers the harmonic mean.
					dRecipVal += 1.0/dMinSubVal;
					dVal += dMinSubVal;
					iCount++;
				}
			}
			retVal[(int)enumTransCode.HARMONIC] = 0;
			retVal[(int)enumTransCode.MEAN] = 0;
			// Means are rounded to one decimal; the raw sums in SUM and HARM_SUM stay unrounded.
			if ( dRecipVal > 0 )
			{
				retVal[(int)enumTransCode.HARMONIC] = System.Math.Round(iCount/dRecipVal,1);
			}
			if ( dVal > 0 && iCount > 0)
			{
				retVal[(int)enumTransCode.MEAN] = System.Math.Round(dVal/iCount,1);
			}
			retVal[(int)enumTransCode.HARM_SUM] = dRecipVal;
			retVal[(int)enumTransCode.SUM] = dVal;
			return retVal;
		}

		/// <summary>
		/// Multiplies river and boundary distances before they are stored; transmissivity values
		/// are not scaled.
		/// </summary>
		public double UnitConv
		{
			get
			{
				return unitConv;
			}
			set
			{
				unitConv = value;
			}
		}

		/// <summary>
		/// Runs the whole batch: saves settings, refreshes the water-table layer, ensures the
		/// output fields exist and processes each point. It writes the results into the chosen
		/// point layer and can open a CSV of the raw samples.
		/// </summary>
		public void ProcessWells()
		{
			SaveState();
			UpdateWaterTableLayer();

			// A missing point layer skips field creation, and the later cast to IFeatureSelection
			// then ends the run quietly.
			IFeatureLayer pWellLayer = ArcGIS_utils.GetLayer(this.Map, cmbWell.Text) as IFeatureLayer;
			if (pWellLayer != null)
				AddWellFields( pWellLayer );

			// Any distance unit other than meters uses the feet factor; meters use 1. Example: 100
			// map units become 328.1.
			if ( Map.DistanceUnits == esriUnits.esriFeet )
				UnitConv = 3.2808399;
			else if ( Map.DistanceUnits != esriUnits.esriMeters )
				UnitConv = 3.2808399;
			else
				UnitConv = 1;

			IFeatureSelection pFS = pWellLayer as IFeatureSelection;
			if ( pFS == null )
				return;
			ISelectionSet pSelSet;
			pSelSet = pFS.SelectionSet;

			ICursor pCur;
			pSelSet.Search(null, false, out pCur);
			IFeatureCursor pIn = pCur as IFeatureCursor;
			// Selected points are processed when there are any; otherwise every feature of the
			// layer is.
			IFeature pFeat = pIn.NextFeature();
			int numPts = pSelSet.Count;
			if ( pFeat == null )
			{
				pIn = pWellLayer.FeatureClass.Search(null, false);
				pFeat = pIn.NextFeature();
				numPts = pWellLayer.FeatureClass.FeatureCount(null);
			}
			
			string rdist_name, bdist_name, harmT_name = null, meanT_name = null;

			// Uses the same naming rules as AddWellFields, so the fields looked up below are the
			// ones just ensured.
			GetFieldNames(out rdist_name, out bdist_name, out harmT_name, out meanT_name);

			IPoint pPoint;
			IDictionary<string,object> r;
			Dictionary<long, List<double>> transPoints = new Dictionary<long, List<double>>();
			int count = 0;
			while (pFeat != null)
			{
				count++;
				// DoEvents keeps ArcMap repainting and the status bar updating during long runs.
				System.Windows.Forms.Application.DoEvents();
				Appl.StatusBar.set_Message(0, "Processing point " + count + " of " + numPts);
				pPoint = pFeat.ShapeCopy as IPoint;
				ArcGIS_utils.PlaceGraphicPoint(Appl.Document as IMxDocument, pPoint, 0,0,255);
				// A null result ends the loop at that point; earlier points stay stored and the
				// CSV step still runs.
				r = ProcessPoint(pPoint.X, pPoint.Y);
				if ( r == null )
				{
					break;
				}
				int iIndex;

				iIndex = pFeat.Fields.FindField(rdist_name);
				// Example: a river distance of 250.4 in a feet conversion becomes 821.5 in the R
				// field; a negative distance is stored as -1.
				pFeat.set_Value(iIndex, (double)r["rdist"] < 0 ? -1 : (double)r["rdist"]*UnitConv);
				iIndex = pFeat.Fields.FindField(bdist_name);
				// Only a positive boundary distance is scaled; 0 and -1 are both written as -1.
				// The optional totdist field is filled only when the layer already has it.
				if ((double)r["bdist"] > 0 )
				{
					pFeat.set_Value(iIndex, (double)r["bdist"]*UnitConv);
					iIndex = pFeat.Fields.FindField("totdist");
					if (iIndex > 0)
						pFeat.set_Value(iIndex, ((double)r["rdist"] + (double)r["bdist"]) * UnitConv);
				}
				else
				{
					pFeat.set_Value(iIndex, -1);
					iIndex = pFeat.Fields.FindField("totdist");
					if (iIndex > 0)
						pFeat.set_Value(iIndex, -1);
				}
				// T receives the transmissivity at the point itself, unscaled.
				iIndex = pFeat.Fields.FindField("T");
				pFeat.set_Value(iIndex, (double)r["trans"]);
				// A missing mean field stops the whole run before this point is stored and before
				// any CSV is written.
				if ( chkHarmonicMean.Checked )
				{
					iIndex = pFeat.Fields.FindField(harmT_name);
					if (iIndex >= 0)
					{
						pFeat.set_Value(iIndex, (double)r["harmT"]);
					}
					else
					{
						MessageBox.Show("Couldn't find field harmT in output layer.");
						return;
					}
				}
				if ( chkArithmeticMean.Checked )
				{
					iIndex = pFeat.Fields.FindField(meanT_name);
					if (iIndex > 0)
					{
						pFeat.set_Value(iIndex, (double)r["meanT"]);
					}
					else
					{
						MessageBox.Show("Couldn't find field meanT in output layer.");
						return;
					}
				}
				// transList is non-null only with "Display Calculations" checked; the lists are
				// keyed by the feature's FID value.
				if ( r.ContainsKey("transList") )
				{
					List<double> transVals;
					transVals = (List<double>)r["transList"];
					if (transVals != null )
					{
						iIndex = pFeat.Fields.FindField("FID");
						if (iIndex >= 0)
						{
							transPoints[(int)pFeat.get_Value(iIndex)] = transVals;
						}
					}
				}
				// Each point is stored as soon as its fields are set, so an early return keeps the
				// points already done.
				pFeat.Store();
				pFeat = pIn.NextFeature();
			}

			// Writes the samples column-wise to output.csv in the temp folder: a header row of
			// FIDs, then one row per sample index.
			if ( this.chkDisplayCalculations.Checked )
			{
				string tempPath = System.IO.Path.GetTempPath();
				string tempFile = tempPath + @"\output.csv";
				System.IO.StreamWriter sw = new System.IO.StreamWriter(tempFile);
				foreach (long key in transPoints.Keys)
				{
					sw.Write(key + ",");
				}
				sw.WriteLine();
				// Row i holds the i-th sample of each point, left blank where a list is shorter.
				// The loop stops after the first all-blank row, which is still written; lists of 3
				// and 1 samples give 3 data rows and one empty row.
				int i = 0;
				while (i >= 0)
				{
					string line = "";
					bool noData = true;
					foreach (long key in transPoints.Keys)
					{
						if (transPoints[key].Count > i)
						{
							line += transPoints[key][i];
							noData = false;
						}
						line += ",";
					}
					sw.WriteLine(line);
					if (noData == false)
					{
						i++;
					}
					else
					{
						i = -1;
					}
				}
				sw.Close();
				System.Diagnostics.Process procCalc = new System.Diagnostics.Process();
				procCalc.StartInfo = new System.Diagnostics.ProcessStartInfo();
				// The path is quoted so spaces in the temp folder survive. Shell execution then
				// starts the named program with the CSV.
				procCalc.StartInfo.Arguments = @"""" + tempFile + @"""";
				procCalc.StartInfo.FileName = @"excel.exe";
				procCalc.StartInfo.UseShellExecute = true;
				procCalc.Start();
				procCalc.Dispose();
			}
			MessageBox.Show("Finished.");
		}

		/// <summary>
		/// Builds the output field names from the current options, so different modes write to
		/// separate fields. For example, water table on, tributaries on and shortest distance off
		/// give R_wt_t, B_wt_t, Tharm_wt_t and Tmean_wt_t. With nothing on except the river and
		/// boundary, they are R, B_180, Tharm and Tmean.
		/// </summary>
		public void GetFieldNames(out string rdist_name, out string bdist_name, 
			out string harmT_name, out string meanT_name )
		{
			string tribFieldTag = "";
			if (HasValue(cmbTributaries))
			{
				tribFieldTag = "_t";
			}

			rdist_name = "R";
			if (HasValue(cmbWaterTable))
				rdist_name += @"_wt";
			rdist_name += tribFieldTag;
			
			bdist_name = "B";
			// The boundary name carries _wt or _180 only for ray-based measurement;
			// shortest-distance mode keeps plain B.
			if (HasValue(cmbWaterTable) && !chkUseShortestDist.Checked)
				bdist_name += @"_wt";
			else if (!chkUseShortestDist.Checked)
				bdist_name += @"_180";
			bdist_name += tribFieldTag;

			harmT_name = "Tharm";
			meanT_name = "Tmean";
			if (HasValue(cmbWaterTable))
			{
				harmT_name += @"_wt";
				meanT_name += @"_wt";
			}
			harmT_name += tribFieldTag;
			meanT_name += tribFieldTag;

		}

		/// <summary>
		/// Adds any missing output fields as doubles with precision 10 and scale 2. The two mean
		/// fields are added only when their check box is on, and totdist is never added here.
		/// </summary>
		public void AddWellFields(IFeatureLayer pWellLayer)
		{
			IFeatureClass pWellClass = pWellLayer.FeatureClass;
			IFieldEdit pField;

			string rdist_name;
			string bdist_name;
			string harmT_name;
			string meanT_name;
			GetFieldNames(out rdist_name, out bdist_name, out harmT_name, out meanT_name );

			if (pWellClass.Fields.FindField(rdist_name) == -1)
			{
				pField = new FieldClass() as IFieldEdit;
				pField.Name = rdist_name;
				pField.Type = esriFieldType.esriFieldTypeDouble;
				pField.Precision = 10;
				pField.Length = 11;
				pField.Scale = 2;
				pWellClass.AddField(pField);
			}
			if (pWellClass.Fields.FindField(bdist_name) == -1)
			{
				pField = new FieldClass() as IFieldEdit;
				pField.Name=bdist_name;
				pField.Type=esriFieldType.esriFieldTypeDouble;
				pField.Precision=10;
				pField.Length=11;
				pField.Scale=2;
				pWellClass.AddField(pField);			
			}
			if (pWellClass.Fields.FindField("T") == -1)
			{
				pField = new FieldClass() as IFieldEdit;
				pField.Name="T";
				pField.Type=esriFieldType.esriFieldTypeDouble;
				pField.Precision=10;
				pField.Length=11;
				pField.Scale=2;
				pWellClass.AddField(pField);			
			}
			if (this.chkHarmonicMean.Checked && pWellClass.Fields.FindField(harmT_name) == -1)
			{
				pField = new FieldClass() as IFieldEdit;
				pField.Name=harmT_name;
				pField.Type=esriFieldType.esriFieldTypeDouble;
				pField.Precision=10;
				pField.Length=11;
				pField.Scale=2;
				pWellClass.AddField(pField);			
			}
			if (this.chkArithmeticMean.Checked && pWellClass.Fields.FindField(meanT_name) == -1)
			{
				pField = new FieldClass() as IFieldEdit;
				pField.Name=meanT_name;
				pField.Type=esriFieldType.esriFieldTypeDouble;
				pField.Precision=10;
				pField.Length=11;
				pField.Scale=2;
				pWellClass.AddField(pField);			
			}
		}

        /// <summary>
        /// Indexes the array returned by GetTransValues, whose length equals the number of members
        /// here.
        /// </summary>
        public enum enumTransCode : int
        {
            MEAN = 0,
            HARMONIC,
            POINT,
            SUM,
            HARM_SUM
        }

        public enum enumFeatCode : int
        {
            NONE = -1,
            RIVER = 0,
            BOUNDARY
        }
		#region event handlers
		
		/// <summary>
		/// The Calculate button runs the full batch over the chosen point layer.
		/// </summary>
		private void cmdCalculate_Click(object sender, System.EventArgs e)
		{
			ProcessWells();	
		}
		#endregion

    }
}
