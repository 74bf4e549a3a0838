// Stand-in of ArcObjects (ESRI.ArcGIS.Geometry) for running the AWAS add-in off ArcMap.
// The geometry work is handed to NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using NetTopologySuite.Geometries;
using NetTopologySuite.LinearReferencing;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.Union;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace ESRI.ArcGIS.Geometry
{
    public enum esriGeometryType { esriGeometryPoint = 1, esriGeometryPolyline = 3, esriGeometryPolygon = 4 }
    public enum esriSegmentExtension { esriNoExtension = 0 }
    public enum esriGeometryDimension { esriGeometry0Dimension = 1 }
    public enum esriUnits { esriFeet = 3, esriMeters = 9 }

    public interface ISpatialReference { }

    public interface IGeometry
    {
        bool IsEmpty { get; }
        ISpatialReference SpatialReference { get; set; }
    }

    public interface IPoint : IGeometry
    {
        double X { get; }
        double Y { get; }
        void PutCoords(double x, double y);
    }

    public interface IProximityOperator
    {
        double ReturnDistance(IGeometry other);
        IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension);
    }

    public interface ITopologicalOperator2
    {
        IGeometry Boundary { get; }
        bool IsKnownSimple { get; set; }
        bool IsSimple { get; }
        void Simplify();
        IGeometry Intersect(IGeometry other, esriGeometryDimension dimension);
    }

    public interface ICurve : IGeometry
    {
        double Length { get; }
        IPoint FromPoint { get; }
        IPoint ToPoint { get; }
        void QueryToPoint(IPoint to);
        void QueryPoint(esriSegmentExtension extension, double distanceAlong, bool asRatio, IPoint outPoint);
        void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint,
            ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide);
        void ReverseOrientation();
    }

    public interface IPolyline : ICurve { }
    public interface IPolygon : ICurve { }

    public interface IPointCollection
    {
        int PointCount { get; }
        IPoint get_Point(int i);
        void AddPoint(IPoint p, ref object before, ref object after);
    }

    public interface IPointCollection4 : IPointCollection { }

    public interface ILine
    {
        IPoint FromPoint { get; set; }
        IPoint ToPoint { get; set; }
        double Angle { get; }
        void PutCoords(IPoint from, IPoint to);
    }

    public interface Line : ILine { }

    public class LineClass : Line
    {
        public IPoint FromPoint { get; set; }
        public IPoint ToPoint { get; set; }
        // Radians counter-clockwise from the x axis, in (-pi, pi].
        public double Angle { get { return Math.Atan2(ToPoint.Y - FromPoint.Y, ToPoint.X - FromPoint.X); } }

        public void PutCoords(IPoint from, IPoint to)
        {
            FromPoint = from;
            ToPoint = to;
        }
    }

    public interface IEnvelope
    {
        double XMin { get; }
        double XMax { get; }
        double YMin { get; }
        double YMax { get; }
    }

    public class EnvelopeClass : IEnvelope
    {
        public EnvelopeClass(double xmin, double ymin, double xmax, double ymax)
        {
            XMin = xmin; YMin = ymin; XMax = xmax; YMax = ymax;
        }
        public double XMin { get; private set; }
        public double XMax { get; private set; }
        public double YMin { get; private set; }
        public double YMax { get; private set; }
    }

    /// <summary>Common part of the geometries: each can give itself as a NetTopologySuite geometry.</summary>
    public abstract class GeometryBase : IGeometry, IProximityOperator, IClone
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();

        internal abstract NtsGeometry ToNts();
        public virtual bool IsEmpty { get { return ToNts().IsEmpty; } }
        public ISpatialReference SpatialReference { get; set; }

        public double ReturnDistance(IGeometry other)
        {
            return ToNts().Distance(((GeometryBase)other).ToNts());
        }

        public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension)
        {
            Coordinate c = DistanceOp.NearestPoints(ToNts(), ((GeometryBase)p).ToNts())[0];
            return new PointClass(c.X, c.Y);
        }

        public object Clone()
        {
            return Wrap(ToNts().Copy());
        }

        internal static IGeometry Wrap(NtsGeometry g)
        {
            if (g is NetTopologySuite.Geometries.Point)
                return new PointClass(((NetTopologySuite.Geometries.Point)g).X, ((NetTopologySuite.Geometries.Point)g).Y);
            if (g is IPolygonal)
                return new PolygonClass(g);
            if (g is ILineal)
                return new PolylineClass(g);
            return new MultipointClass(g.Coordinates);
        }
    }

    public class PointClass : GeometryBase, IPoint
    {
        private bool m_empty = true;
        private double m_x, m_y;

        public PointClass() { }
        internal PointClass(double x, double y) { PutCoords(x, y); }

        public double X { get { return m_x; } }
        public double Y { get { return m_y; } }
        public override bool IsEmpty { get { return m_empty; } }

        public void PutCoords(double x, double y)
        {
            m_x = x;
            m_y = y;
            m_empty = false;
        }

        internal Coordinate Coordinate { get { return new Coordinate(m_x, m_y); } }

        internal override NtsGeometry ToNts()
        {
            return m_empty ? Factory.CreatePoint() : Factory.CreatePoint(Coordinate);
        }
    }

    public class MultipointClass : GeometryBase, IPointCollection
    {
        private readonly List<Coordinate> m_points;

        internal MultipointClass(IEnumerable<Coordinate> points) { m_points = points.ToList(); }

        public int PointCount { get { return m_points.Count; } }
        public IPoint get_Point(int i) { return new PointClass(m_points[i].X, m_points[i].Y); }
        /// <summary>
        /// The before and after arguments are ignored and the point always goes last, whereas
        /// ArcObjects inserts it at the given index when one is passed.
        /// </summary>
        public void AddPoint(IPoint p, ref object before, ref object after) { m_points.Add(((PointClass)p).Coordinate); }

        internal override NtsGeometry ToNts()
        {
            return Factory.CreateMultiPointFromCoords(m_points.ToArray());
        }
    }

    /// <summary>A polyline or polygon boundary, measured along its parts in order.</summary>
    public abstract class CurveBase : GeometryBase, ICurve, ITopologicalOperator2
    {
        // The lines that the curve is measured along: the polyline itself, a polygon's rings.
        internal abstract NtsGeometry Lineal { get; }

        public double Length { get { return Lineal.Length; } }
        public IPoint FromPoint { get { return NewPoint(Lineal.Coordinates.First()); } }
        public IPoint ToPoint { get { return NewPoint(Lineal.Coordinates.Last()); } }
        public bool IsKnownSimple { get; set; }
        public bool IsSimple { get { return ToNts().IsSimple; } }

        public void QueryToPoint(IPoint to)
        {
            IPoint p = ToPoint;
            to.PutCoords(p.X, p.Y);
        }

        public void QueryPoint(esriSegmentExtension extension, double distanceAlong, bool asRatio, IPoint outPoint)
        {
            double length = asRatio ? distanceAlong * Length : distanceAlong;
            Coordinate c = new LengthIndexedLine(Lineal).ExtractPoint(Math.Max(0, Math.Min(Length, length)));
            outPoint.PutCoords(c.X, c.Y);
        }

        public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint,
            ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide)
        {
            Coordinate c = ((PointClass)inPoint).Coordinate;
            NtsGeometry lineal = Lineal;
            LinearLocation location = new LocationIndexedLine(lineal).Project(c);
            Coordinate nearest = location.GetCoordinate(lineal);
            LineSegment segment = location.GetSegment(lineal);
            outPoint.PutCoords(nearest.X, nearest.Y);
            distanceAlongCurve = new LengthIndexedLine(lineal).IndexOf(nearest);
            if (asRatio)
                distanceAlongCurve /= lineal.Length;
            distanceFromCurve = nearest.Distance(c);
            bRightSide = segment.OrientationIndex(c) == -1;
        }

        public abstract void ReverseOrientation();

        public IGeometry Boundary { get { return Wrap(ToNts().Boundary); } }

        public abstract void Simplify();

        public IGeometry Intersect(IGeometry other, esriGeometryDimension dimension)
        {
            NtsGeometry cut = ToNts().Intersection(((GeometryBase)other).ToNts());
            return new MultipointClass(cut.Coordinates.Distinct());
        }

        private static IPoint NewPoint(Coordinate c)
        {
            return new PointClass(c.X, c.Y);
        }
    }

    public class PolylineClass : CurveBase, IPolyline, IPointCollection4
    {
        private readonly List<List<Coordinate>> m_parts = new List<List<Coordinate>>();

        public PolylineClass() { }

        internal PolylineClass(NtsGeometry lines)
        {
            SetParts(lines);
        }

        private void SetParts(NtsGeometry lines)
        {
            m_parts.Clear();
            for (int i = 0; i < lines.NumGeometries; i++)
                m_parts.Add(lines.GetGeometryN(i).Coordinates.ToList());
        }

        internal override NtsGeometry Lineal { get { return ToNts(); } }

        internal override NtsGeometry ToNts()
        {
            LineString[] lines = m_parts.Where(p => p.Count > 1).Select(p => Factory.CreateLineString(p.ToArray())).ToArray();
            return lines.Length == 1 ? (NtsGeometry)lines[0] : Factory.CreateMultiLineString(lines);
        }

        public int PointCount { get { return m_parts.Sum(p => p.Count); } }

        public IPoint get_Point(int i)
        {
            Coordinate c = m_parts.SelectMany(p => p).ElementAt(i);
            return new PointClass(c.X, c.Y);
        }

        /// <summary>
        /// The before and after arguments are ignored and the point is appended to the last part,
        /// whereas ArcObjects inserts it at the given index when one is passed.
        /// </summary>
        public void AddPoint(IPoint p, ref object before, ref object after)
        {
            if (m_parts.Count == 0)
                m_parts.Add(new List<Coordinate>());
            m_parts[m_parts.Count - 1].Add(((PointClass)p).Coordinate);
        }

        public override void ReverseOrientation()
        {
            m_parts.Reverse();
            foreach (List<Coordinate> part in m_parts)
                part.Reverse();
        }

        // Nodes self-crossing lines so that each part is simple.
        public override void Simplify()
        {
            NtsGeometry lines = ToNts();
            if (lines.IsSimple)
                return;
            SetParts(UnaryUnionOp.Union(lines));
        }
    }

    /// <summary>
    /// Unlike an ArcObjects polygon, this class is not a point collection, so casting it to
    /// IPointCollection fails.
    /// </summary>
    public class PolygonClass : CurveBase, IPolygon
    {
        private NtsGeometry m_polygon;

        internal PolygonClass(NtsGeometry polygon) { m_polygon = polygon; }

        internal override NtsGeometry ToNts() { return m_polygon; }
        internal override NtsGeometry Lineal { get { return m_polygon.Boundary; } }

        public override void ReverseOrientation() { m_polygon = m_polygon.Reverse(); }

        public override void Simplify()
        {
            if (!m_polygon.IsValid)
                m_polygon = m_polygon.Buffer(0);
        }
    }
}
