using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.SpatialAnalyst;

//Point of entry to compute transmissivities and directional distances.
namespace AWAS
{
    /// <summary>
    /// ArcMap tool that runs one point query per left click and shows the options window only while
    /// the tool is active.
    /// </summary>
    public class AWAS : ESRI.ArcGIS.Desktop.AddIns.Tool
    {
        private CP m_pCP;

        public AWAS()
        {

        }

        protected override void OnUpdate()
        {
            Enabled = ArcMap.Application != null;
        }

        //We initialize the CP class each time the tool is activated.
        //This allow the user to check or change options after a first point has been found.
        protected override void OnActivate()
        {
            try
            {
                // A fresh CP is built on every activation so options changed between clicks take
                // effect; if construction throws, m_pCP keeps the previous instance, or stays null
                // on first activation.
                m_pCP = new CP(ArcMap.Application);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            if (m_pCP != null)
                m_pCP.Show();
            base.OnActivate();
        }

        //Needed to close down child windows.
        protected override bool OnDeactivate()
        {
            // Hides rather than disposes, so the window object survives until the next activation
            // replaces it.
            if (m_pCP != null)
                m_pCP.Hide();
            return base.OnDeactivate();
        }

        //Handles a map click.
        protected override void OnMouseDown(ESRI.ArcGIS.Desktop.AddIns.Tool.MouseEventArgs arg)
        {
            IMxDocument mxDocument = ArcMap.Document;
            IActiveView activeView = mxDocument.FocusMap as IActiveView;

            // Right and middle clicks, and every click while no options window could be built, only
            // pass through to the base handler.
            if (arg.Button == MouseButtons.Left && m_pCP != null)
            {
                //Get the map point from the click origin.
                IPoint hitPoint = activeView.ScreenDisplay.DisplayTransformation.ToMapPoint(arg.X, arg.Y);

                //Save current state in case of crash.
                m_pCP.SaveState();
                try
                {
                    //This makes sure the water table is upto date when the mouse is clicked.
                    m_pCP.UpdateWaterTableLayer();

                    //Passes query to the main library.
                    IDictionary<string,object> results = m_pCP.ProcessPoint(hitPoint.X, hitPoint.Y);
                    if (results != null)
                    {
                        // A missing or null "transList" means no file is written and nothing is
                        // opened.
                        if (results.ContainsKey("transList"))
                        {
                            List<double> transmissivities = (List<double>)results["transList"];
                            if (transmissivities != null)
                            {
                                string tmppath = Path.GetTempPath();
                                // GetTempPath already ends with a separator, so this yields a
                                // doubled backslash, which Windows path parsing accepts; every
                                // click overwrites the same file.
                                string filename = tmppath + @"\output.csv";
                                StreamWriter SW = null;
                                try
                                {
                                    // Only IOException is handled here, so a locked file shows its
                                    // message and skips the spreadsheet step; other failures reach
                                    // the outer handler.
                                    SW = new StreamWriter(filename);
                                }
                                catch (IOException ex)
                                {
                                    MessageBox.Show(ex.Message);
                                }
                                if (SW != null)
                                {
                                    float temp;
                                    foreach (double t in transmissivities)
                                    {
                                        // Values are narrowed to float, so each line holds about
                                        // seven significant digits, e.g. 123.456789012 is written
                                        // as 123.4568.
                                        temp = (float)t;
                                        SW.WriteLine(temp);
                                    }
                                    SW.Close();
                                    Process excel = new Process();
                                    excel.StartInfo = new ProcessStartInfo();
                                    excel.StartInfo.Arguments = "\"" + filename + "\"";
                                    excel.StartInfo.FileName = "excel.exe";
                                    // Shell execution lets Windows resolve excel.exe through its
                                    // registered application path instead of the working
                                    // directory.
                                    excel.StartInfo.UseShellExecute = true;
                                    excel.Start();
                                    excel.Dispose();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the update, query or file steps ends up here as two dialogs,
                    // the message and then the stack trace.
                    MessageBox.Show(ex.Message, "Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    MessageBox.Show(ex.StackTrace);
                }
            }
            base.OnMouseDown(arg);
        }
    }
}
