// Stand-in of ArcObjects (ESRI.ArcGIS.Display) for running the AWAS add-in off ArcMap.
using System;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display
{
    public interface IColor { }

    public interface IRgbColor : IColor
    {
        int Red { get; set; }
        int Green { get; set; }
        int Blue { get; set; }
    }

    public class RgbColorClass : IRgbColor
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public override string ToString() { return "rgb(" + Red + "," + Green + "," + Blue + ")"; }
    }

    public interface IMarkerSymbol
    {
        IColor Color { get; set; }
        double Size { get; set; }
    }

    public interface ISimpleMarkerSymbol : IMarkerSymbol { }

    public class SimpleMarkerSymbolClass : ISimpleMarkerSymbol
    {
        public IColor Color { get; set; }
        public double Size { get; set; }
    }

    public interface ILineSymbol
    {
        IColor Color { get; set; }
        double Width { get; set; }
    }

    public interface ISimpleLineSymbol : ILineSymbol { }

    public class SimpleLineSymbolClass : ISimpleLineSymbol
    {
        public IColor Color { get; set; }
        public double Width { get; set; }
    }

    public interface IFillSymbol
    {
        IColor Color { get; set; }
    }

    public interface ISimpleFillSymbol : IFillSymbol { }

    public class SimpleFillSymbolClass : ISimpleFillSymbol
    {
        public IColor Color { get; set; }
    }

    public interface ITextBackground { }

    public interface IBalloonCallout : ITextBackground
    {
        IFillSymbol Symbol { get; set; }
    }

    public class BalloonCalloutClass : IBalloonCallout
    {
        public IFillSymbol Symbol { get; set; }
    }

    public interface ITextSymbol
    {
        IColor Color { get; set; }
    }

    public interface IFormattedTextSymbol : ITextSymbol
    {
        ITextBackground Background { get; set; }
    }

    public class TextSymbolClass : IFormattedTextSymbol
    {
        public IColor Color { get; set; }
        public ITextBackground Background { get; set; }
    }

    public interface IDisplayTransformation
    {
        IPoint ToMapPoint(int x, int y);
    }

    /// <summary>Maps the map window's pixels (y down) onto the map's full extent.</summary>
    public class DisplayTransformationClass : IDisplayTransformation
    {
        private readonly Func<IEnvelope> m_bounds;

        public DisplayTransformationClass(Func<IEnvelope> bounds) { m_bounds = bounds; }

        /// <summary>The map window's size in pixels, set by the host.</summary>
        public System.Drawing.Size DeviceFrame { get; set; }

        /// <summary>
        /// Pixels are matched to the full extent of all layers at every call, so this stub has no
        /// zoom or pan; ArcMap uses the view's visible bounds. DeviceFrame is a Size here rather
        /// than ArcObjects' rectangle.
        /// </summary>
        public IPoint ToMapPoint(int x, int y)
        {
            IEnvelope e = m_bounds();
            IPoint p = new PointClass();
            p.PutCoords(e.XMin + x * (e.XMax - e.XMin) / DeviceFrame.Width,
                e.YMax - y * (e.YMax - e.YMin) / DeviceFrame.Height);
            return p;
        }

        public void FromMapPoint(IPoint p, out int x, out int y)
        {
            IEnvelope e = m_bounds();
            x = (int)Math.Round((p.X - e.XMin) * DeviceFrame.Width / (e.XMax - e.XMin));
            y = (int)Math.Round((e.YMax - p.Y) * DeviceFrame.Height / (e.YMax - e.YMin));
        }
    }

    public interface IScreenDisplay
    {
        IDisplayTransformation DisplayTransformation { get; }
    }

    public class ScreenDisplayClass : IScreenDisplay
    {
        public ScreenDisplayClass(IDisplayTransformation transformation) { DisplayTransformation = transformation; }
        public IDisplayTransformation DisplayTransformation { get; private set; }
    }
}
