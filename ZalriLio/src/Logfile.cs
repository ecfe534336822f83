/*
 * Appends a timestamped entry to log.txt in the install directory. The entry is written only when
 * the registry errlevel is at least the caller's level. A named system mutex serializes writers
 * across processes.
 */
using System;


using System.IO;


namespace ZalriLio
{
    public class Logfile
    {
        public static void Log(string logMessage, long lv)
        {
            // A missing value defaults to Int64.MinValue, so nothing is logged. With errlevel 2,
            // levels 1 and 2 are logged and level 3 is not.
            if ((System.Convert.ToInt64(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "errlevel", Int64.MinValue)) >= lv))
            {
                bool isCreateByMutex;
                // A named mutex is shared by every process that opens the same name, so concurrent
                // callers queue here.
                using (System.Threading.Mutex newSMutex = new System.Threading.Mutex(false, @"myUniqueName", out isCreateByMutex))
                {
                    newSMutex.WaitOne();
                    System.GC.Collect();
                    // Once WaitOne returns this call owns the mutex, whoever created it.
                    try
                    {
                        // AppendText creates log.txt if it does not exist, and otherwise appends
                        // to it.
                        using (StreamWriter w = File.AppendText(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA") + "\\log.txt"))
                        {
                            w.Write("\r\nLog Entry : ");
                            w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                                DateTime.Now.ToLongDateString());
                            w.WriteLine("  :");
                            w.WriteLine("  :{0}", logMessage);
                            w.WriteLine("-------------------------------");
                        }
                    }
                    finally
                    {
                        // Releasing in finally frees the mutex even when writing throws.
                        newSMutex.ReleaseMutex();
                    }
                }
            }
        }
    }

}
