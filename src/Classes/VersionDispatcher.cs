using System.Reflection;

namespace Zaldevik.Classes
{
    class VersionDispatcher
    {
        /// <summary>
        /// Version of the program (from its assembly)
        /// </summary>
        public static string GetVersionApplication() => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
