/*
 * Opens an embedded resource from the assembly that defines SimulatorInfo, found by the end of its
 * name, and requires exactly one match.
 */
using System;
using System.Reflection;
using System.IO;

namespace ZalviRen.Redbox.Application
{
    public static class SimulatorUtilities
    {
        public static Stream GetEmbeddedResourceStream(string resourceFileName)
        {
            var assembly = typeof(SimulatorInfo).GetTypeInfo().Assembly;

            var resourceNames = assembly.GetManifestResourceNames();

            // The suffix match ignores case under the current culture, so "site.json" also matches
            // "mysite.json"; this is why more than one match is rejected below.
            var matchingResouceNames = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(resourceNames, x =>
                    x.EndsWith(resourceFileName, StringComparison.CurrentCultureIgnoreCase)));

            if (!System.Linq.Enumerable.Any(matchingResouceNames))
            {
                throw new Exception(string.Format("Resource ending with {0} not found.", resourceFileName));
            }

            if (System.Linq.Enumerable.Count(matchingResouceNames) > 1)
            {
                throw new Exception(string.Format(
                    "Multiple resources ending with {0} found: {1}{2}", resourceFileName, Environment.NewLine,
                    string.Join(Environment.NewLine, matchingResouceNames)));
            }
            
            var matchedResourceName = System.Linq.Enumerable.Single(matchingResouceNames);
            // The caller owns the returned stream and must dispose it.
            return assembly.GetManifestResourceStream(matchedResourceName);
        }
    }
}
