// Stand-in for the Android API (Android.Runtime.ResourceIdManager), not Android: once per process, calls the
// static UpdateIdValues() of each loaded application's Resource class, which hands the application's resource ids
// to the libraries' Resource classes.
using System;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        private static readonly object _lock = new object();
        private static bool _updated;

        public static void UpdateIdValues()
        {
            lock (_lock)
            {
                if (_updated)
                {
                    return;
                }
                _updated = true;
            }

            var standIn = typeof(ResourceIdManager).Assembly.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == standIn))
                {
                    continue;
                }

                foreach (var type in assembly.GetExportedTypes().Where(t => t.Name == "Resource"))
                {
                    type.GetMethod("UpdateIdValues", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
                }
            }
        }
    }
}
