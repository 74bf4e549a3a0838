/*
 * Gives the add-in static access to the running ArcMap application and its current document. The
 * application is looked up from the startup object's hook list on first use and then cached, and
 * the other properties are cast from it.
 */
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.ArcMapUI;
using AWAS.Internal;

namespace AWAS
{
    internal static class ArcMap
    {
        private static IApplication s_app = null;
        private static IDocumentEvents_Event s_docEvent;

        // ESRI ArcMap variables
        public static IApplication Application
        {
            get
            {
                // The cache stays null until the startup object holds a hook that is an
                // IMxApplication, so early calls return null and the lookup is retried on the next
                // access.
                if (s_app == null)
                    s_app = AddInStartupObject.GetHook<IMxApplication>() as IApplication;

                return s_app;
            }
        }

        public static IMxDocument Document
        {
            get
            {
                // Returns null rather than throwing when no application is available yet.
                return Application == null ? null : Application.Document as IMxDocument;
            }
        }

        public static IMxApplication ThisApplication
        {
            get { return Application as IMxApplication; }
        }

        public static IDockableWindowManager DockableWindowManager
        {
            get
            {
                return Application as IDockableWindowManager;
            }
        }

        public static IDocumentEvents_Event Events
        {
            get
            {
                // Read again on every access, so it follows whichever document is currently open;
                // the field keeps only the last result.
                s_docEvent = Document as IDocumentEvents_Event;
                return s_docEvent;
            }
        }
    }
}
