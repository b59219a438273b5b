using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;

namespace Zaldevik
{
    /// <summary>
    /// Class to control your process autorun
    /// </summary>
    class AutorunControls
    {
        static string pathregistrykey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        static (bool, RegistryKey) _State;

        /// <summary>
        /// return or changed your autorun process
        /// </summary>
        public static bool? State
        {
            get
            {
                _State.Item2?.Dispose();
                _State = IsExistKey();
                return _State.Item1;
            }
            set
            {
                ChangeState(value == null || value == false ? true : false);
            }
        }

        /// <summary>
        /// change your state (add or delete registry key)
        /// state = true -> delete key
        /// state = false -> add key
        /// </summary>
        /// <param name="state"></param>
        static void ChangeState(bool state)
        {
            if (state) //delete key
                DeleteKeyRegistry(_State.Item2);
            else 
                AddKeyRegistry(_State.Item2);//add key
        }

        /// <summary>
        /// add your registry autorun key
        /// </summary>
        /// <param name="key"></param>
        static void AddKeyRegistry(RegistryKey key)
        {
            key.SetValue(Assembly.GetEntryAssembly().GetName().Name, Application.ExecutablePath.ToString());
        }

        /// <summary>
        /// delete your registry key
        /// </summary>
        /// <param name="key"></param>
        static void DeleteKeyRegistry(RegistryKey key)
        {
            key.DeleteValue(Assembly.GetEntryAssembly().GetName().Name, false);
        }

        /// <summary>
        /// return is exist your key and returned your key
        /// </summary>
        /// <returns></returns>
        static (bool, RegistryKey) IsExistKey()
        {
            var rkey = Registry.CurrentUser.OpenSubKey(pathregistrykey, true);
            return (rkey.GetValue(Assembly.GetEntryAssembly().GetName().Name)==null?false:true, rkey);
        }
    }
}
