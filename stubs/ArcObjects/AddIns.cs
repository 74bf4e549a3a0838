// Stand-in of ArcMap's add-in framework (ESRI.ArcGIS.Desktop.AddIns) for running the AWAS add-in
// off ArcMap. The public entries without "On" are the ones a host calls.
using System;
using System.Windows.Forms;

namespace ESRI.ArcGIS.Desktop.AddIns
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute { }

    public abstract class AddInEntryPoint
    {
        protected virtual bool Initialize(object hook) { return true; }
        protected virtual void Shutdown() { }

        public bool Load(object hook) { return Initialize(hook); }
        public void Unload() { Shutdown(); }
    }

    public abstract class Tool
    {
        public bool Enabled { get; protected set; }

        protected virtual void OnUpdate() { }
        protected virtual void OnActivate() { }
        protected virtual bool OnDeactivate() { return true; }
        protected virtual void OnMouseDown(MouseEventArgs arg) { }

        public void Update() { OnUpdate(); }
        public void Activate() { OnActivate(); }
        public bool Deactivate() { return OnDeactivate(); }
        public void MouseDown(MouseEventArgs arg) { OnMouseDown(arg); }

        /// <summary>
        /// The stub's mouse arguments carry only the button and pixel position; the add-in
        /// framework's Tool.MouseEventArgs also reports the Shift state.
        /// </summary>
        public class MouseEventArgs
        {
            public MouseEventArgs(MouseButtons button, int x, int y)
            {
                Button = button;
                X = x;
                Y = y;
            }
            public MouseButtons Button { get; private set; }
            public int X { get; private set; }
            public int Y { get; private set; }
        }
    }
}
