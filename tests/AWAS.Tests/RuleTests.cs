/*
 * Runs the add-in's distance, field-name and transmissivity rules, and the geometry helpers under
 * them, on small synthetic maps. Each test opens a Session and starts the tool. It picks options
 * by setting the CP form's private controls, then calls a CP method or clicks the map. It then
 * checks distances, field names, message box texts, graphics or stored field values. The
 * ArcGIS_utils tests run on bare points and polylines built by the private helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ArcGIS_Utils;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace AWAS.Tests
{
    /// <summary>The rules and branches that the point query and Calculate rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void GetTransValues_DisregardsOrSubstitutesNonPositiveSamples()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                CP cp = s.Start();
                // The samples include one zero. Disregarding it leaves 2 and 4: the mean is (2 +
                // 4) / 2 = 3 and the harmonic mean is 2 / (1/2 + 1/4) ≈ 2.67, expected as 2.7.
                List<double> samples = new List<double> { 2, 4, 0 };
                double[] disregarded = cp.GetTransValues(samples);
                // The expected mean of 2 = (2 + 4 + 0) / 3 and harmonic mean of 0 fit the zero
                // sample being kept with a value of 0.
                s.Control<RadioButton>("rbTransSubValue").Checked = true;
                double[] substituted = cp.GetTransValues(samples);
                // A substitute text that is no number makes GetTransValues show one message box.
                // CloseMessageBoxes closes it so that the call can return.
                s.Control<TextBox>("txtTransSubVal").Text = "none";
                double[] illegal = null;
                List<string> boxes = Session.CloseMessageBoxes(() => illegal = cp.GetTransValues(samples));

                Assert.Equal(new[] { 3.0, 2.7 }, Means(disregarded));
                Assert.Equal(new[] { 2.0, 0.0 }, Means(substituted));
                Assert.Equal(new[] { "Illegal transmissivity value for zero value, defaulting to 0." }, boxes);
                // With the unreadable substitute, the means come out the same as when the zero is
                // disregarded.
                Assert.Equal(Means(disregarded), Means(illegal));
            }
        }

        [Fact]
        public void GetFieldNames_FollowTheWaterTableTributaryAndShortestDistanceOptions()
        {
            using (Session s = new Session(Session.StandardMap("tributary.geojson", Layers.Line(900, 700, 400, 700))))
            {
                CP cp = s.Start();
                // With default options no name has a suffix, and the boundary field is B_180.
                Assert.Equal("R B_180 Tharm Tmean", FieldNames(cp));
                s.Choose("cmbWaterTable", "trans");
                s.Choose("cmbTributaries", "tributary");
                // A water table together with a tributary adds _wt_t to every one of the four
                // names.
                Assert.Equal("R_wt_t B_wt_t Tharm_wt_t Tmean_wt_t", FieldNames(cp));
                s.Control<CheckBox>("chkUseShortestDist").Checked = true;
                // Shortest distance takes _wt off the boundary field only; the river and both
                // transmissivity names keep it.
                Assert.Equal("R_wt_t B_t Tharm_wt_t Tmean_wt_t", FieldNames(cp));
            }
        }

        [Fact]
        public void CalcRiverDist_GivesMinusOneWhenABoundaryLiesBetweenWellAndRiver()
        {
            // The dam is a vertical line at x=450, between the well at (600, 500) and the river at
            // x=300.
            using (Session s = new Session(Session.StandardMap("dam.geojson", Layers.Line(450, 0, 450, 1000))))
            {
                CP cp = s.Start();
                IPolyline line;
                // No edge of the square boundary lies between well and river, so the result is the
                // straight 600 - 300 = 300.
                Assert.Equal(300, cp.CalcRiverDist(600, 500, s.Layer("river"), s.Layer("boundary"), out line));
                // Here the dam is passed as the boundary layer, and it lies across the path.
                Assert.Equal(-1, cp.CalcRiverDist(600, 500, s.Layer("river"), s.Layer("dam"), out line));
                Assert.Null(line);
            }
        }

        [Fact]
        public void CalcBoundaryDist_TakesTheRayAwayFromTheRiverOrTheShortestDistancePastNoRiver()
        {
            // The square's edges are x=0, x=1000, y=0 and y=700. The creek runs along y=600 from
            // x=500 to 700. Two vertical boundary lines stand at x=700 and x=900.
            using (Session s = new Session(
                "boundary.geojson", Layers.Polygon(0, 0, 1000, 0, 1000, 700, 0, 700),
                "creek.geojson", Layers.Line(500, 600, 700, 600),
                "bounds.geojson", Layers.Lines(new double[] { 700, 0, 700, 1000 }, new double[] { 900, 0, 900, 1000 })))
            {
                CP cp = s.Start();
                // toRiver runs west from the well, so the ray away from the river runs east.
                IPolyline toRiver = Polyline(600, 500, 300, 500);
                IPolyline line;
                // East from (600, 500), the right edge x=1000 is 400 away.
                Assert.Equal(400, cp.CalcBoundaryDist(toRiver, s.Layer("boundary"), s.Layer("creek"), out line, false));
                // Of two boundary lines that the ray crosses, the nearer one, listed first, is taken.
                Assert.Equal(100, cp.CalcBoundaryDist(toRiver, s.Layer("bounds"), s.Layer("creek"), out line, false));
                Assert.Equal(700, line.ToPoint.X);
                s.Control<CheckBox>("chkUseShortestDist").Checked = true;
                // Shortest distance takes the nearest edge, the top at y=700, which is 200 away.
                Assert.Equal(200, cp.CalcBoundaryDist(toRiver, s.Layer("boundary"), s.Layer("creek"), out line, false));
                // The creek lies between the well and the top edge: the bottom edge is taken.
                s.Control<CheckBox>("chkRiverBetweenBoundary").Checked = true;
                Assert.Equal(500, cp.CalcBoundaryDist(toRiver, s.Layer("boundary"), s.Layer("creek"), out line, false));
                // The bottom edge is reached at y=0, which is 500 below the well.
                Assert.Equal(0, line.ToPoint.Y);
            }
        }

        [Fact]
        public void TributaryPath_AddsTheTributaryAndTheLegFromItsEndToTheRiver()
        {
            // The tributary runs along y=700 from x=900 to x=400, ending 100 east of the river.
            // The water table grid rises by 10 for each column eastward.
            using (Session s = new Session(Session.StandardMap("tributary.geojson", Layers.Line(900, 700, 400, 700),
                "wt.asc", Layers.Grid(100, (col, row) => 10 * col))))
            {
                CP cp = s.StartWithRiverAndBoundary();
                s.Choose("cmbTributaries", "tributary");
                IDictionary<string, object> result = cp.ProcessPoint(600, 500);
                // 200 to the tributary, 200 along it and 100 on to the river; the boundary away from the tributary.
                Assert.Equal(500.0, result["rdist"]);
                Assert.Equal(500.0, result["bdist"]);
                // With the water table the last leg runs (400, 700), (350, 650), the river at (300, 650).
                s.Choose("cmbWaterTable", "wt");
                // The test calls UpdateWaterTableLayer after choosing the grid and before the next
                // ProcessPoint.
                cp.UpdateWaterTableLayer();
                // The distance is 200 + 200 to the tributary's end, then 50√2 ≈ 70.7 diagonally,
                // then 50 to the river: 520.7.
                Assert.Equal(520.7, Math.Round((double)cp.ProcessPoint(600, 500)["rdist"], 1));
            }
            // A water table sloping away from the river: the trace from the tributary's end never meets it.
            using (Session s = new Session(Session.StandardMap("tributary.geojson", Layers.Line(900, 700, 400, 700),
                "wt.asc", Layers.Grid(100, (col, row) => -10 * col))))
            {
                CP cp = s.StartWithRiverAndBoundary();
                s.Choose("cmbTributaries", "tributary");
                s.Choose("cmbWaterTable", "wt");
                cp.UpdateWaterTableLayer();
                IDictionary<string, object> result = new Dictionary<string, object>();
                Assert.Equal(new[] { "Unable to calculate the line from the end of the tributary line to the river." },
                    Session.CloseMessageBoxes(() => result = cp.ProcessPoint(600, 500)));
                // On this failure ProcessPoint returns null, not partial values.
                Assert.Null(result);
            }
        }

        [Fact]
        public void WaterTablePath_FollowsTheSlopeToTheRiverAndGivesNoResultsOffTheGrid()
        {
            // The water table rises eastward, so from the well the slope falls toward the river at
            // x=300. The first click runs without a water table.
            using (Session s = new Session(Session.StandardMap("wt.asc", Layers.Grid(100, (col, row) => 10 * col))))
            {
                s.StartWithRiverAndBoundary();
                s.Click(600, 500);
                s.Choose("cmbWaterTable", "wt");
                s.Click(600, 500);
                // Down the slope: (550, 450), (450, 450), (350, 450), the river at (300, 450); up it to x=900.
                Assert.EndsWith("River Distance: 320.7 m\nBoundary Distance: 308.1 m", s.Balloon());
                // Without a transmissivity grid the trace is measured all the same.
                s.Choose("cmbTransGrid", "<ignore>");
                s.Click(600, 500);
                Assert.EndsWith("River Distance: 320.7 m\nBoundary Distance: 308.1 m", s.Balloon());
            }
            // Up the slope off the grid, and no boundary on past its end.
            using (Session s = new Session(Session.StandardMap("wt.asc", Layers.Grid(100, (col, row) => 10 * col),
                "boundary.geojson", Layers.Line(0, 950, 100, 950))))
            {
                s.StartWithRiverAndBoundary();
                s.Choose("cmbWaterTable", "wt");
                s.Click(600, 500);
                // The only boundary is a short line near the top-left corner, clear of the
                // up-slope trace, so the boundary distance is -1.
                Assert.EndsWith("River Distance: 320.7 m\nBoundary Distance: -1 m", s.Balloon());
            }
            // This grid falls with each row, not toward the river.
            using (Session s = new Session(Session.StandardMap("wt.asc", Layers.Grid(100, (col, row) => -10 * row))))
            {
                s.StartWithRiverAndBoundary();
                s.Choose("cmbWaterTable", "wt");
                s.Click(600, 500);
                // The balloon then holds only "No Results", with no distances.
                Assert.Equal("No Results", s.Balloon());
            }
        }

        [Fact]
        public void PointQuery_DeleteOldGraphicsClearsThePreviousQuery()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                s.StartWithRiverAndBoundary();
                s.Click(600, 500);
                // The number of graphics that a single query adds.
                int count = s.Graphics().Count;
                s.Click(600, 500);
                // Without the option, each query adds its graphics to those already drawn.
                Assert.Equal(2 * count, s.Graphics().Count);
                s.Control<CheckBox>("chkDeleteGraphics").Checked = true;
                s.Click(600, 500);
                // With the option, the earlier query's graphics are removed before the new ones
                // are drawn.
                Assert.Equal(count, s.Graphics().Count);
            }
        }

        [Fact]
        public void PointQuery_DisplayCalculationsWritesTheSamplesForExcel()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                s.StartWithRiverAndBoundary();
                s.Control<CheckBox>("chkDisplayCalculations").Checked = true;
                s.Click(600, 500);
                // The transmissivity grid is 10 * (column + 1). The 100-wide cells from x=600 back
                // to the river at x=300 therefore give 70, 60, 50 and 40, in that order.
                Assert.Equal(new[] { "70", "60", "50", "40" }, File.ReadAllLines(Path.Combine(Path.GetTempPath(), "output.csv")));
            }
        }

        [Fact]
        public void ProcessWells_TakesOnlyTheSelectedWellsAndWritesMinusOneWithoutBoundary()
        {
            // Three wells, at (600, 500), (600, 200) and (700, 800).
            using (Session s = new Session(Session.StandardMap().Concat(new[] { "wells.geojson", Layers.Points(600, 500, 600, 200, 700, 800) }).ToArray()))
            {
                s.StartWithRiverAndBoundary();
                s.Choose("cmbBoundary", "<ignore>");
                s.Choose("cmbWell", "wells");
                ((SelectionSetClass)((IFeatureSelection)s.Layer("wells")).SelectionSet).Add(1);
                Assert.Equal(new[] { "Finished." }, Session.CloseMessageBoxes(() => s.CP.ProcessWells()));
                List<object> rivers = s.Stored("wells.geojson", "R");
                // The distance from x=600 to the river at x=300 is 300. Unselected wells keep
                // null.
                Assert.Equal(new object[] { null, 300.0, null }, rivers);
                // With the boundary set to "<ignore>", the boundary field gets -1.
                Assert.Equal(-1.0, Convert.ToDouble(s.Stored("wells.geojson", "B_180")[1]));
            }
        }

        [Fact]
        public void GetFlowDirFromAngle_CountsD8CodesCounterClockwiseFromEast()
        {
            // 10 falls nearest east, and 360 wraps round to east as well.
            double[] angles = { 0, -45, -90, 225, 180, 135, 90, 45, 360, 10 };
            int[] codes = { 1, 2, 4, 8, 16, 32, 64, 128, 1, 1 };
            Assert.Equal(codes, angles.Select(ArcGIS_utils.GetFlowDirFromAngle));
        }

        [Fact]
        public void IsInSameHalfPlane_SplitsAtThePerpendicularThroughTheStart()
        {
            IPolyline line = Polyline(0, 0, 10, 0);
            // The perpendicular through the start (0, 0) is x=0. A point at x=5 lies on the
            // segment's side; one at x=-5 does not.
            Assert.True(ArcGIS_utils.IsInSameHalfPlane(line, Point(5, 50)));
            Assert.False(ArcGIS_utils.IsInSameHalfPlane(line, Point(-5, 50)));
        }

        [Fact]
        public void HasIntersection_GivesTheCrossingNearestTheStartOrNull()
        {
            using (Session s = new Session(Session.StandardMap()))
            {
                // From (450, -100) going up, the bottom edge of the boundary square at y=0 is
                // crossed first.
                IPoint crossing = ArcGIS_utils.HasIntersection(null, Point(450, -100), Point(450, 1000), s.Layer("boundary"), 0, true);
                Assert.Equal(new[] { 450.0, 0.0 }, new[] { crossing.X, crossing.Y });
                // The segment stops at x=400 and never reaches the river at x=300.
                Assert.Null(ArcGIS_utils.HasIntersection(null, Point(600, 500), Point(400, 500), s.Layer("river"), 0, true));
                // A segment that ends on the river crosses it only when its ends count.
                Assert.Null(ArcGIS_utils.HasIntersection(null, Point(600, 500), Point(300, 500), s.Layer("river"), 0, true));
                Assert.NotNull(ArcGIS_utils.HasIntersection(null, Point(600, 500), Point(300, 500), s.Layer("river"), 0, false));
            }
        }

        /// <summary>
        /// Picks the arithmetic and harmonic means out of the GetTransValues array by their enum
        /// positions.
        /// </summary>
        private static double[] Means(double[] values)
        {
            return new[] { values[(int)CP.enumTransCode.MEAN], values[(int)CP.enumTransCode.HARMONIC] };
        }

        /// <summary>
        /// Joins the four out values with spaces so that a test can compare them as one string.
        /// </summary>
        private static string FieldNames(CP cp)
        {
            string r, b, harmT, meanT;
            cp.GetFieldNames(out r, out b, out harmT, out meanT);
            return string.Join(" ", r, b, harmT, meanT);
        }

        private static IPoint Point(double x, double y)
        {
            IPoint p = new PointClass();
            p.PutCoords(x, y);
            return p;
        }

        private static IPolyline Polyline(double x1, double y1, double x2, double y2)
        {
            // Type.Missing for both the before and after arguments appends each point, so the line
            // runs from (x1, y1) to (x2, y2).
            object missing = Type.Missing;
            IPointCollection points = new PolylineClass();
            points.AddPoint(Point(x1, y1), ref missing, ref missing);
            points.AddPoint(Point(x2, y2), ref missing, ref missing);
            return (IPolyline)points;
        }
    }
}
