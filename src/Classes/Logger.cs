/*
 * Appends timestamped text to one log file per category in a Logs folder under the application
 * base directory, and can open a category's file or the whole folder with the shell. Write creates
 * the folder when needed and deletes a file that has grown past the size limit before it appends.
 * When Write fails for any category other than MAIN, it logs the exception to MAIN, and Open sends
 * its own failures there too.
 */
using System;
using System.IO;

namespace Zaldevik.Classes
{
    class Logger
    {
        public enum TypeLogs 
        {
            MAIN,
            TBC,
            IRKKT,
            PROVERKACHEKA,
            PYATEROCHKA,
            MAGNIT,
            UPDATER,
            HEALTH,
            CIPHER
        }
        /// <summary>
        /// Joined directly onto BaseDirectory, which normally ends with a separator.
        /// </summary>
        static private string root = AppDomain.CurrentDomain.BaseDirectory + "Logs";
        static private string extenstion = ".log";

        public static void Write(TypeLogs type, string text)
        {
            try
            {
                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                // The file name is the enum member name, so CIPHER writes to Logs\CIPHER.log.
                string path = root + "\\" + type.ToString() + extenstion;
                // The size check runs before appending, so an oversized file is removed and this
                // entry starts a new one.
                CheckLimitSizeLog(path);

                string output = "";
                // HEALTH entries get a dashed header holding the time, with the text on the next
                // line. Other types get single "[time]: text" lines.
                if(type == TypeLogs.HEALTH)
                {
                    output = string.Format("--------------------{0}--------------------\n{1}\n", DateTime.Now, text);
                }else
                output = string.Format("[{0}]: {1}\n", DateTime.Now, text);


                File.AppendAllText(path, output);
            }
            catch (Exception ex)
            {
                // Failures while writing to MAIN are swallowed, which stops the fallback from
                // recursing forever.
                if (type != TypeLogs.MAIN)
                    Write(TypeLogs.MAIN, ex.ToString());
            }
        }
        public static void Open(TypeLogs type)
        {
            try
            {
                if (!Directory.Exists(root))
                    return;

                System.Diagnostics.Process.Start(root + "\\" + type.ToString() + extenstion);
            }
            catch (Exception ex)
            {
                Write(TypeLogs.MAIN, ex.ToString());
            }
        }
        static private void CheckLimitSizeLog(string path) //проверяет на превышение размера лога в мб
        {
            try
            {
                if (File.Exists(path))
                {
                    FileInfo info = new FileInfo(path);
                    // Megabytes are decimal here: 1,000,001 bytes gives 1.000001 and is deleted,
                    // while exactly 1,000,000 bytes is kept.
                    double mb = info.Length / 1000000.0; // > 1 mb
                    if (mb > 1)
                    {
                        File.Delete(path);
                    }
                }
            }catch { }
        }
        static public void OpenDirectory()
        {
            // Nothing is caught here, so an exception from Process.Start reaches the caller.
            if (!Directory.Exists(root))
                return;

            System.Diagnostics.Process.Start(root + "\\");
        }

    }
}
