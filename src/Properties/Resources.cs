/*
 * Reads two files embedded in the assembly under the "Zaldevik.Properties." prefix, returning one
 * as text and the other as raw bytes. Each property read opens the resource again and caches
 * nothing.
 */
using System.IO;
using System.Reflection;

namespace Zaldevik.Properties
{
    /// <summary>
    /// Files embedded in the program (Properties\EULA.txt, Properties\rootCA.cer)
    /// </summary>
    internal class Resources
    {
        internal static string EULA
        {
            get
            {
                // Disposing the reader also closes the resource stream.
                using (var reader = new StreamReader(Read("EULA.txt")))
                    return reader.ReadToEnd();
            }
        }

        internal static byte[] rootCA
        {
            get
            {
                using (var stream = Read("rootCA.cer"))
                using (var memory = new MemoryStream())
                {
                    // The whole resource is copied into a memory buffer, because the bytes are
                    // returned as an array.
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// The name must match the embedded resource exactly. If it does not,
        /// GetManifestResourceStream returns null, and the StreamReader or CopyTo in the callers
        /// then throws.
        /// </summary>
        private static Stream Read(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream("Zaldevik.Properties." + name);
    }
}
