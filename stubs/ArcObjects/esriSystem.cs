// Stand-in of ArcObjects (ESRI.ArcGIS.esriSystem) for running the AWAS add-in off ArcMap.
namespace ESRI.ArcGIS.esriSystem
{
    public interface IClone
    {
        object Clone();
    }

    public interface UID
    {
        object Value { get; set; }
    }

    public class UIDClass : UID
    {
        public object Value { get; set; }
    }
}
