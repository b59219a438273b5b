using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace Zaldevik.Classes
{
    class UAC
    {
        /// <summary>
        /// Without administrator rights the program starts itself again with them (runas) and ends;
        /// if that start is declined, it goes on as it is.
        /// </summary>
        public static void CheckUAC()
        {
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return;
            try
            {
                Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = true, Verb = "runas" });
                Environment.Exit(0);
            }
            catch (Win32Exception) { }
        }
    }
}
