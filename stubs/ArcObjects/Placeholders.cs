// Stand-in of ArcObjects for running the AWAS add-in off ArcMap: namespaces that the add-in
// imports and never calls into, one placeholder type each.
namespace ESRI.ArcGIS.DataSourcesRaster
{
    public interface IRasterWorkspace { }
}

namespace ESRI.ArcGIS.SpatialAnalyst
{
    public interface IHydrologyOp { }
}
