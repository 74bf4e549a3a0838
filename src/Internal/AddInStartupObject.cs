/*
 * Records the hook objects the add-in framework passes in at initialization, so other add-in code
 * can find the host application by type. The first instance to initialize becomes the shared
 * manager and owns the hook list. Later instances only add hooks that are not already in that
 * list, and they report false. Shutdown drops the shared manager, after which every lookup returns
 * null until initialization runs again.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using ESRI.ArcGIS.Desktop.AddIns;

namespace AWAS.Internal
{
    [ESRI.ArcGIS.Desktop.AddIns.StartupObject]
    [DebuggerNonUserCode]
    public sealed class AddInStartupObject : AddInEntryPoint
    {
        private static AddInStartupObject _sAddInHostManager;

        private List<Object> m_addinHooks;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public AddInStartupObject()
        {}

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override bool Initialize(object hook)
        {
            // Only the first initialization creates the list, and the return value tells the
            // framework whether this instance became the manager.
            var initializedHost = _sAddInHostManager == null;

            if (initializedHost)
            {
                _sAddInHostManager = this;
                m_addinHooks = new List<Object>();
                m_addinHooks.Add(hook);
            }
            else if (!_sAddInHostManager.m_addinHooks.Contains(hook))
                _sAddInHostManager.m_addinHooks.Add(hook);

            return initializedHost;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override void Shutdown()
        {
            _sAddInHostManager = null;
            m_addinHooks = null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        internal static T GetHook<T>() where T : class
        {
            if (_sAddInHostManager != null)
            {
                foreach (Object obj in _sAddInHostManager.m_addinHooks)
                {
                    // Returns the first hook of the requested type, in order of registration. With
                    // no manager or no match the result is null, since T is a reference type.
                    if (obj is T)
                        return obj as T;
                }
            }

            return default(T);
        }

        public static AddInStartupObject GetThis()
        {
            return _sAddInHostManager;
        }
    }
}
