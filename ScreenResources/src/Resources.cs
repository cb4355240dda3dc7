/*
 * Serves files embedded in this assembly as manifest resources under the assembly-name
 * ".Resources." prefix, looking them up by relative paths that may use slashes or backslashes. The
 * resource name list is built once, lazily, with the prefix stripped. Lookups turn the path into
 * dotted form and compare it against that list ignoring case. The string and byte readers all go
 * through GetStream and dispose the stream they get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ScreenResources
{
    public static class Resources
    {
        #region Statics

        private static readonly Assembly Assembly = typeof(Resources).GetTypeInfo().Assembly;

        private static readonly string AssemblyName = Assembly.GetName().Name;

        /// <summary>
        /// Stripped from names when listing and put back when opening a stream, so both sides must
        /// use this same value.
        /// </summary>
        private static string EmbeddedPrefix = AssemblyName + ".Resources.";

        #endregion

        #region Static Properties

        public static string[] ContainedResources
        {
            get { return _containedResources.Value; }
        }

        /// <summary>
        /// Built on first access to the list, then reused by every lookup.
        /// </summary>
        private static Lazy<string[]> _containedResources = new Lazy<string[]>(GetResourceList);

        #endregion

        #region Static Methods

        private static string[] GetResourceList()
        {
            // Replace removes the prefix wherever it occurs in a name, and names without it stay
            // unchanged.
            return Assembly.GetManifestResourceNames()
                // change to path
                .Select(r => r.Replace(EmbeddedPrefix, ""))
                // convert to array
                .ToArray();
        }

        public static IEnumerable<string> GetResourceEntries(string path)
        {
            // For example, "\Images\Logo.png" becomes "images/logo.png" and then
            // "images.logo.png".
            path = path.ToLowerInvariant().Replace('\\', '/').Trim('/').Replace('/', '.');
            foreach (var r in _containedResources.Value) {
                // A prefix test, so this yields every entry whose name starts with the dotted
                // path.
                if (r.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                    yield return r;
            }
        }

        public static Stream GetStream(string path, bool throwIfNotFound = true)
        {
            path = path.ToLowerInvariant().Replace('\\', '/').Trim('/').Replace('/', '.');
            foreach (var r in _containedResources.Value) {
                // The match must be exact apart from case, and the first matching entry wins.
                if (path.Equals(r, StringComparison.OrdinalIgnoreCase)) {
                    // we have a match, return this resource Stream
                    var stream = Assembly.GetManifestResourceStream(EmbeddedPrefix + r);
                    if (stream == null && throwIfNotFound)
                        throw new Exception("Resource not found for: " + path);
                    return stream;
                }
            }
            // not found
            if (throwIfNotFound)
                throw new Exception("Resource not found for: " + path);
            return null;
        }


        public static string GetString(string path, bool throwIfNotFound = true)
        {
            // With throwIfNotFound false this may be null, which the using statement tolerates.
            using (var s = GetStream(path, throwIfNotFound)) {
                if (s == null)
                    return null;
                using (var sr = new StreamReader(s))
                    return sr.ReadToEnd();
            }
        }

        public static async Task<string> GetStringAsync(string path, bool throwIfNotFound = true)
        {
            using (var s = GetStream(path, throwIfNotFound)) {
                if (s == null)
                    return null;
                using (var sr = new StreamReader(s))
                    return await sr.ReadToEndAsync();
            }
        }

        public static byte[] GetBytes(string path, bool throwIfNotFound = true)
        {
            using (var s = GetStream(path, throwIfNotFound)) {
                if (s == null)
                    return null;
                using (var br = new BinaryReader(s))
                    return br.ReadBytes((int)s.Length);
            }
        }

        #endregion
    }
}
