using System.Linq;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using Microsoft.Win32;
using Xunit;

namespace AWAS.Tests
{
    /// <summary>One test for each job: start, options window, point query, Calculate, saved options.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_EnablesTheToolOnceTheHostHandsInItsApplication()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                // Before Start the host has handed in no application, so Update must leave the
                // tool disabled.
                s.Tool.Update();
                Assert.False(s.Tool.Enabled);
                // Activated before the host hands in its application, the tool only says why.
                Assert.Single(Session.CloseMessageBoxes(() => s.Tool.Activate()));
                s.Tool.Deactivate();
                CP cp = s.Start();
                Assert.True(s.Tool.Enabled);
                Assert.True(cp.Visible);
                Assert.Equal("AWAS Transmissivity Tools V3.24", cp.Text);
                // Deactivating the tool hides the options window that Start showed.
                s.Tool.Deactivate();
                Assert.False(cp.Visible);
            }
        }

        [Fact]
        public void OptionsWindow_FillsTheCombosByLayerKindAndRestoresTheSavedChoice()
        {
            // The extra tributary line shows up in the boundary, river and tributary combos. The
            // "boundary" layer appears only among the boundary choices, and the trans grid appears
            // in both grid combos.
            using (Session s = new Session(Session.StandardMap("tributary.geojson", Layers.Line(900, 700, 400, 700))))
            {
                // The value saved for Boundary before Start is what cmbBoundary shows afterwards.
                // The river combo, which has no value written here, stays at "<ignore>".
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\PELRIMEX\AWAS_ARCGIS", "Boundary", "river");
                s.Start();
                string[] lines = { "<ignore>", "river", "tributary" };
                Assert.Equal(new[] { "<ignore>", "wells" }, Items(s, "cmbWell"));
                Assert.Equal(new[] { "<ignore>", "boundary", "river", "tributary" }, Items(s, "cmbBoundary"));
                Assert.Equal(lines, Items(s, "cmbRiver"));
                Assert.Equal(lines, Items(s, "cmbTributaries"));
                Assert.Equal(new[] { "<ignore>", "trans" }, Items(s, "cmbTransGrid"));
                Assert.Equal(new[] { "<ignore>", "trans" }, Items(s, "cmbWaterTable"));
                Assert.Equal("river", s.Control<ComboBox>("cmbBoundary").Text);
                Assert.Equal("<ignore>", s.Control<ComboBox>("cmbRiver").Text);
                // The means can be chosen once there is a grid, the substitute once it is to be used.
                Assert.False(s.Control<CheckBox>("chkArithmeticMean").Enabled);
                s.Choose("cmbTransGrid", "trans");
                Assert.True(s.Control<CheckBox>("chkArithmeticMean").Enabled);
                s.Control<RadioButton>("rbTransSubValue").Checked = true;
                Assert.True(s.Control<TextBox>("txtTransSubVal").Enabled);
            }
            // In layout view the combos still come from the document's map.
            using (Session s = new Session(Session.StandardMap()))
            {
                // LayoutDocument's active view is itself, not the map, so the well combo can only
                // have been filled from FocusMap.
                s.Startup.Load(new MxApplicationClass(new LayoutDocument(s.Map)));
                s.Tool.Activate();
                Assert.Equal(new[] { "<ignore>", "wells" }, Items(s, "cmbWell"));
            }
        }

        [Fact]
        public void PointQuery_LeftClickShowsTheDistancesAndMeansInABalloon()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                s.StartWithRiverAndBoundary();
                s.Click(600, 500);
                // The balloon holds three lines separated by "\n": the means, the river distance
                // and the boundary distance, in that order.
                Assert.Equal("Mean T: 55 / Harmonic T:52.7\nRiver Distance: 300 m\nBoundary Distance: 300 m", s.Balloon());
                // After the click's black marker: the well, its river point and the line between them in yellow.
                Assert.All(s.Graphics().Skip(1).Take(3), g => Assert.Equal("rgb(255,255,0)",
                    ((g as MarkerElementClass)?.Symbol.Color ?? (g as LineElementClass)?.Symbol.Color).ToString()));
                // The first four text elements among the graphics must read 1 to 4, in drawing
                // order.
                Assert.Equal(new[] { "1", "2", "3", "4" }, s.Graphics().OfType<TextElementClass>()
                    .Select(t => t.Text).Take(4));
            }
        }

        [Fact]
        public void Calculate_StoresTheResultFieldsInEveryWell()
        {
            // Appends a wells layer with two points, given as a file name and its content, to the
            // standard map's name and content pairs.
            using (Session s = new Session(Session.StandardMap().Concat(new[] { "wells.geojson", Layers.Points(600, 500, 600, 200) }).ToArray()))
            {
                s.StartWithRiverAndBoundary();
                s.Choose("cmbWell", "wells");
                s.Control<CheckBox>("chkArithmeticMean").Checked = true;
                s.Control<CheckBox>("chkHarmonicMean").Checked = true;
                // Calculate must end with exactly one message box, reading "Finished.".
                Assert.Equal(new[] { "Finished." }, Session.CloseMessageBoxes(() => s.Control<Button>("cmdCalculate").PerformClick()));
                // Each array holds one value per well, in the order of the layer's features.
                Assert.Equal(new object[] { 300.0, 300.0 }, s.Stored("wells.geojson", "R"));
                Assert.Equal(new object[] { 300.0, 300.0 }, s.Stored("wells.geojson", "B_180"));
                Assert.Equal(new object[] { 70.0, 70.0 }, s.Stored("wells.geojson", "T"));
                Assert.Equal(new object[] { 52.7, 52.7 }, s.Stored("wells.geojson", "Tharm"));
                Assert.Equal(new object[] { 55.0, 55.0 }, s.Stored("wells.geojson", "Tmean"));
            }
        }

        [Fact]
        public void SavedOptions_ComeBackWhenTheToolIsActivatedAgain()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                s.StartWithRiverAndBoundary();
                // rbTransUseZero is checked before anything is changed, so the later check on
                // rbTransSubValue tests a change that was saved.
                Assert.True(s.Control<RadioButton>("rbTransUseZero").Checked);
                s.Control<CheckBox>("chkUseShortestDist").Checked = true;
                s.Control<CheckBox>("chkHarmonicMean").Checked = true;
                s.Control<RadioButton>("rbTransSubValue").Checked = true;
                // SaveState saves the choices, and activating the tool again must load them back
                // into the controls.
                s.CP.SaveState();
                s.Tool.Activate();
                Assert.Equal("river", s.Control<ComboBox>("cmbRiver").Text);
                Assert.Equal("trans", s.Control<ComboBox>("cmbTransGrid").Text);
                Assert.True(s.Control<CheckBox>("chkUseShortestDist").Checked);
                Assert.True(s.Control<CheckBox>("chkHarmonicMean").Checked);
                // The arithmetic mean was never checked in this test, so it must come back
                // unchecked.
                Assert.False(s.Control<CheckBox>("chkArithmeticMean").Checked);
                Assert.True(s.Control<RadioButton>("rbTransSubValue").Checked);
                Assert.True(s.Control<TextBox>("txtTransSubVal").Enabled);
            }
        }

        private static string[] Items(Session s, string combo)
        {
            // The cast assumes every combo item is a string.
            return s.Control<ComboBox>(combo).Items.Cast<string>().ToArray();
        }

        /// <summary>A document whose active view is its page layout, not its map.</summary>
        private class LayoutDocument : IMxDocument, IActiveView
        {
            public LayoutDocument(IMap map) { FocusMap = map; }
            public IMap FocusMap { get; private set; }
            public IActiveView ActiveView { get { return this; } }
            public IScreenDisplay ScreenDisplay { get { return null; } }
            public IGraphicsContainer GraphicsContainer { get { return null; } }
        }
    }
}
