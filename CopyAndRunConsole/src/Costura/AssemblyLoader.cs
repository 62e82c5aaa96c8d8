using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System;
using System.Diagnostics;

namespace Costura
{
    /// <summary>
    /// Serves assemblies embedded as resources in this executable through
    /// AppDomain.AssemblyResolve.
    /// </summary>
    static class AssemblyLoader
    {
        [DebuggerStepThrough]
        static string CultureToString(CultureInfo culture)
        {
            // A null culture maps to "", so a neutral assembly matches one whose culture name is
            // empty.
            return culture == null ? "" : culture.Name;
        }
        [DebuggerStepThrough]
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }


        [DebuggerStepThrough]
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        [DebuggerStepThrough]
        static Stream LoadStream(string fullName)
        {
            var current = Assembly.GetExecutingAssembly();

            // ".compressed" resources are deflate data. They are fully inflated into memory and
            // rewound to 0 so the caller reads from the start. Only the resource and deflate
            // streams are disposed here; memStream is returned open.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = current.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return current.GetManifestResourceStream(fullName);
        }
        [DebuggerStepThrough]
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        [DebuggerStepThrough]
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        [DebuggerStepThrough]
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // The key is the lower-case simple name, prefixed by culture for satellite assemblies.
            // Name "App.resources" with culture "de" gives "de.app.resources".
            var embeddedResourceKey = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                embeddedResourceKey = requestedAssemblyName.CultureInfo.Name + "." + embeddedResourceKey;
            }

            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, embeddedResourceKey))
            {
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(assemblyStream);
            }

            // Symbols are optional. When a symbols resource exists under the same key, it is
            // loaded together with the assembly.
            using (var symbolsStream = LoadStream(symbolNames, embeddedResourceKey))
            {
                if (symbolsStream != null)
                {
                    var symbolData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// nullCache records requested names that found nothing, so repeat requests return null at
        /// once. Resolve can run on several threads, so access goes through nullCacheLock. The two
        /// name maps are filled only in the static constructor.
        /// </summary>
        static object nullCacheLock = new object();
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            // Keys are lower-case simple names and values are manifest resource names.
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
        }

        /// <summary>
        /// Attaches the assembly loader to use embedded resources.
        /// </summary>
        public static void Attach()
        {
            // Prevent multiple assembly resolves.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        /// A 0/1 flag swapped by Interlocked, so concurrent Attach calls add the handler only once.
        /// </summary>
        static int isAttached;

        [DebuggerStepThrough]
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // A cached miss returns null without parsing the name or reading resources.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            // Already loaded assemblies are checked before embedded ones, so a loaded assembly
            // wins even if its version differs.
            var requestedAssemblyName = new AssemblyName(e.Name);

            // Try to find existing assembly by loose version/culture/publicKeyToken comparison
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The cache is keyed by the full requested name string, so a request with
                    // another version of the same name is tried again.
                    nullCache[e.Name] = true;
                }

                // That is okay. Not every referenced assembly needs to be embedded into
                // the executable. They might as well be just shared libraries between
                // one or more executables (managed or native or whatever).
                //
                // There are various checks within the CLR that lead to ResolveAssembly
                // being called. Such checks are just here, to see wether the assembly needs
                // any special treatment (like context configuration) or not.
                //
                // If the assembly could not be found, we should just return null. In the
                // case of failure within the CLR the error handling will be left up to
                // the CLR. In the case of the assembly being actually used by our code,
                // the error handling will be left up to our code.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // The CLR somewhat gracefully handles this case. Thus we do not need to
                    // handle this case here.
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }
    }
}
