// Stand-in of ArcObjects (ESRI.ArcGIS.Geodatabase) for running the AWAS add-in off ArcMap.
// A feature class is a GeoJSON FeatureCollection file, a raster an ESRI ASCII grid file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.Features;
using NetTopologySuite.IO;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriFieldType { esriFieldTypeInteger = 1, esriFieldTypeDouble = 3, esriFieldTypeString = 4 }

    public interface IQueryFilter { }

    public interface IFieldEdit
    {
        string Name { get; set; }
        esriFieldType Type { get; set; }
        int Precision { get; set; }
        int Length { get; set; }
        int Scale { get; set; }
    }

    public class FieldClass : IFieldEdit
    {
        public string Name { get; set; }
        public esriFieldType Type { get; set; }
        public int Precision { get; set; }
        public int Length { get; set; }
        public int Scale { get; set; }
    }

    public interface IFields
    {
        int FindField(string name);
    }

    public interface IFeature
    {
        IGeometry Shape { get; }
        IGeometry ShapeCopy { get; }
        IFields Fields { get; }
        object get_Value(int index);
        void set_Value(int index, object value);
        void Store();
    }

    public interface ICursor { }

    public interface IFeatureCursor : ICursor
    {
        IFeature NextFeature();
    }

    public interface IFeatureClass
    {
        esriGeometryType ShapeType { get; }
        IFields Fields { get; }
        void AddField(IFieldEdit field);
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        int FeatureCount(IQueryFilter filter);
    }

    public interface ISelectionSet
    {
        int Count { get; }
        void Search(IQueryFilter filter, bool recycling, out ICursor cursor);
    }

    public interface IGeoDataset
    {
        ISpatialReference SpatialReference { get; }
    }

    internal class FeatureCursor : IFeatureCursor
    {
        private readonly IEnumerator<IFeature> m_features;
        /// <summary>
        /// Recycling is ignored: each NextFeature gives the feature object held by the class,
        /// whereas ArcObjects with recycling true reuses one feature object between calls.
        /// </summary>
        internal FeatureCursor(IEnumerable<IFeature> features) { m_features = features.ToList().GetEnumerator(); }
        public IFeature NextFeature() { return m_features.MoveNext() ? m_features.Current : null; }
    }

    /// <summary>The features of one GeoJSON file; field 0 is FID, numbering the features from 0.</summary>
    public class FeatureClass : IFeatureClass, IFields
    {
        private readonly string m_path;
        internal readonly List<FieldClass> FieldList = new List<FieldClass>();
        internal readonly List<Feature> Features = new List<Feature>();

        public FeatureClass(string path)
        {
            m_path = path;
            FeatureCollection collection = new GeoJsonReader().Read<FeatureCollection>(File.ReadAllText(path));
            // The field list is FID followed by the GeoJSON properties, with no Shape field. An
            // ArcObjects shapefile class lists its geometry field after FID, so attribute indexes
            // here are one lower.
            FieldList.Add(new FieldClass { Name = "FID", Type = esriFieldType.esriFieldTypeInteger });
            foreach (IFeature feature in collection.Select((f, fid) => new Feature(this, fid, f)))
                Features.Add((Feature)feature);
            NetTopologySuite.Geometries.Geometry first = collection.First().Geometry;
            ShapeType = first is NetTopologySuite.Geometries.IPuntal ? esriGeometryType.esriGeometryPoint
                : first is NetTopologySuite.Geometries.ILineal ? esriGeometryType.esriGeometryPolyline
                : esriGeometryType.esriGeometryPolygon;
        }

        /// <summary>Adds a field for a GeoJSON property that has none yet, typed after its value.</summary>
        internal void AddPropertyField(string name, object sample)
        {
            if (FindField(name) >= 0)
                return;
            bool isDouble = sample is double || sample is float;
            AddField(new FieldClass { Name = name, Type = isDouble ? esriFieldType.esriFieldTypeDouble
                : sample is string ? esriFieldType.esriFieldTypeString : esriFieldType.esriFieldTypeInteger });
        }

        public esriGeometryType ShapeType { get; private set; }
        public IFields Fields { get { return this; } }

        public int FindField(string name)
        {
            return FieldList.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void AddField(IFieldEdit field)
        {
            // A name already present is not checked, so it adds a second field, where ArcObjects
            // rejects it with an error. The new field reads null for every feature, where
            // ArcObjects gives DBNull.
            FieldList.Add((FieldClass)field);
            foreach (Feature feature in Features)
                feature.Values.Add(null);
        }

        /// <summary>
        /// The query filter is ignored, so Search and FeatureCount cover every feature, whereas
        /// ArcObjects applies the filter's where clause.
        /// </summary>
        public IFeatureCursor Search(IQueryFilter filter, bool recycling) { return new FeatureCursor(Features); }
        public int FeatureCount(IQueryFilter filter) { return Features.Count; }

        /// <summary>Writes every feature back to the file, with all fields but FID.</summary>
        internal void Save()
        {
            FeatureCollection collection = new FeatureCollection();
            foreach (Feature feature in Features)
            {
                AttributesTable attributes = new AttributesTable();
                for (int i = 1; i < FieldList.Count; i++)
                    attributes.Add(FieldList[i].Name, feature.Values[i]);
                collection.Add(new NetTopologySuite.Features.Feature(((GeometryBase)feature.Shape).ToNts(), attributes));
            }
            File.WriteAllText(m_path, new GeoJsonWriter().Write(collection));
        }
    }

    public class Feature : IFeature
    {
        private readonly FeatureClass m_class;
        internal readonly List<object> Values = new List<object>();

        internal Feature(FeatureClass featureClass, int fid, NetTopologySuite.Features.IFeature source)
        {
            m_class = featureClass;
            Shape = (IGeometry)GeometryBase.Wrap(source.Geometry);
            foreach (string name in source.Attributes.GetNames().Where(n => n != "FID"))
                featureClass.AddPropertyField(name, source.Attributes[name]);
            // One value a field; AddField extends every feature of the class from then on.
            Values.Add(fid);
            Values.AddRange(featureClass.FieldList.Skip(1).Select(f => source.Attributes.GetOptionalValue(f.Name)));
        }

        internal int OID { get { return (int)Values[0]; } }
        public IGeometry Shape { get; private set; }
        public IGeometry ShapeCopy { get { return (IGeometry)((GeometryBase)Shape).Clone(); } }
        public IFields Fields { get { return m_class; } }
        public object get_Value(int index) { return Values[index]; }
        public void set_Value(int index, object value) { Values[index] = value; }

        /// <summary>
        /// Rewrites the whole GeoJSON file with every feature of the class, not just this row.
        /// </summary>
        public void Store() { m_class.Save(); }
    }

    /// <summary>The selected features of a layer, by FID; empty unless a caller adds one.</summary>
    public class SelectionSetClass : ISelectionSet
    {
        private readonly FeatureClass m_class;
        private readonly List<int> m_oids = new List<int>();

        internal SelectionSetClass(FeatureClass featureClass) { m_class = featureClass; }

        public void Add(int oid) { m_oids.Add(oid); }
        public int Count { get { return m_oids.Count; } }

        public void Search(IQueryFilter filter, bool recycling, out ICursor cursor)
        {
            // The filter is ignored, so every selected FID is returned, unlike ArcObjects, which
            // applies the filter's where clause.
            cursor = new FeatureCursor(m_class.Features.Where(f => m_oids.Contains(f.OID)));
        }
    }

    public interface IPnt
    {
        double X { get; set; }
        double Y { get; set; }
        void SetCoords(double x, double y);
    }

    public class DblPntClass : IPnt
    {
        public double X { get; set; }
        public double Y { get; set; }
        public void SetCoords(double x, double y) { X = x; Y = y; }
    }

    public interface IPixelBlock
    {
        object GetVal(int plane, int x, int y);
    }

    public interface IRawPixels
    {
        IPixelBlock CreatePixelBlock(IPnt size);
    }

    public interface IRasterBand { }

    public interface IRasterBandCollection
    {
        IRasterBand Item(int index);
    }

    public interface IRasterProps
    {
        IEnvelope Extent { get; }
        int Width { get; }
        int Height { get; }
    }

    public interface IRaster
    {
        void Read(IPnt topLeft, IPixelBlock block);
    }

    public class PixelBlockClass : IPixelBlock
    {
        internal readonly double?[,] Values;
        internal PixelBlockClass(int width, int height) { Values = new double?[width, height]; }
        /// <summary>
        /// The plane argument is ignored, since the grid has one band.
        /// </summary>
        public object GetVal(int plane, int x, int y) { return Values[x, y]; }
    }

    /// <summary>An ESRI ASCII grid: one band, rows from the top.</summary>
    public class RasterClass : IRaster, IRasterProps, IRasterBandCollection, IRasterBand, IRawPixels
    {
        private readonly double?[,] m_cells;
        private readonly double m_xll, m_yll, m_cellSize;

        public RasterClass(string path)
        {
            string[] words = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, double> header = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            for (; i + 1 < words.Length && char.IsLetter(words[i][0]); i += 2)
                header[words[i]] = double.Parse(words[i + 1], CultureInfo.InvariantCulture);
            Width = (int)header["ncols"];
            Height = (int)header["nrows"];
            m_cellSize = header["cellsize"];
            m_xll = header.ContainsKey("xllcorner") ? header["xllcorner"] : header["xllcenter"] - m_cellSize / 2;
            m_yll = header.ContainsKey("yllcorner") ? header["yllcorner"] : header["yllcenter"] - m_cellSize / 2;
            double? noData = header.ContainsKey("NODATA_value") ? header["NODATA_value"] : (double?)null;
            m_cells = new double?[Width, Height];
            for (int row = 0; row < Height; row++)
                for (int col = 0; col < Width; col++, i++)
                {
                    double value = double.Parse(words[i], CultureInfo.InvariantCulture);
                    m_cells[col, row] = value == noData ? (double?)null : value;
                }
        }

        public IEnvelope Extent
        {
            get { return new EnvelopeClass(m_xll, m_yll, m_xll + Width * m_cellSize, m_yll + Height * m_cellSize); }
        }
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// Any index gives this single band.
        /// </summary>
        public IRasterBand Item(int index) { return this; }

        public IPixelBlock CreatePixelBlock(IPnt size) { return new PixelBlockClass((int)size.X, (int)size.Y); }

        /// <summary>Fills the block from the pixel at topLeft (counted from the top-left); null outside or NoData.</summary>
        public void Read(IPnt topLeft, IPixelBlock block)
        {
            double?[,] values = ((PixelBlockClass)block).Values;
            for (int x = 0; x < values.GetLength(0); x++)
                for (int y = 0; y < values.GetLength(1); y++)
                {
                    int col = (int)Math.Floor(topLeft.X) + x, row = (int)Math.Floor(topLeft.Y) + y;
                    bool inside = col >= 0 && row >= 0 && col < Width && row < Height;
                    values[x, y] = inside ? m_cells[col, row] : null;
                }
        }
    }
}
