/*
 * Holds fixed descriptive values for the add-in, such as its name, identifier and description, as
 * static properties. It also provides an extension method that turns a string into a COM UID.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.esriSystem;

namespace AWAS
{
    internal static class ThisAddIn
    {
        internal static string Name
        {
            get { return "AWAS"; }
        }

        internal static string AddInID
        {
            get { return "{8a46de2d-bf12-4a2c-8e2f-9d0dc578b3eb}"; }
        }

        internal static string Company
        {
            get { return "Sample Groundwater Lab"; }
        }

        internal static string Version
        {
            get { return "3.24"; }
        }

        internal static string Description
        {
            get { return "Calculates transmissivity and distances to river and boundary segments."; }
        }

        internal static string Author
        {
            get { return "Sample Author"; }
        }

        internal static string Date
        {
            get { return "6/18/2013"; }
        }

        /// <summary>
        /// Wraps a string in a COM UID, e.g. "BeldeRo_AWAS_AWAS".ToUID() for lookups by id.
        /// </summary>
        internal static UID ToUID(this String id)
        {
            // Each call builds a new UID object, so repeated lookups with the same string do not
            // share one instance.
            UID uid = new UIDClass();
            uid.Value = id;
            return uid;
        }

        internal class PelriMex
        {
            /// <summary>
            /// Returns the same id string shown in the ToUID example, so it can be passed straight
            /// to ToUID for a lookup.
            /// </summary>
            internal static string AWAS
            { get { return "BeldeRo_AWAS_AWAS"; } }
        }
    }
}
