/*
 * Console entry point that installs or removes a management pack based on its single command-line
 * argument, passing the work to OMCF.
 */
using System;
using Microsoft.Win32;
using System.Management.Automation;
using System.IO;

namespace InstallMP
{
    class Program
    {

        private static void importMP()
        {
            // Both values fall back to "NA" when missing (the value or the whole key), which gives
            // a path that does not point at the pack.
            string install_dir = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA") ?? "NA";
            string filename = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "MPFileName", "NA") ?? "NA";
            Console.WriteLine("Importing mp:" + Path.Combine(install_dir, filename));

            Console.WriteLine("Please wait! Do not close this window!");
            // The import runs as PowerShell, and its output goes to the log file, not this
            // console.
            OMCF.ImportMPIfNeed(Path.Combine(install_dir, filename));
            Console.WriteLine("Done");

        }

        private static void removeMP()
        {
            Console.WriteLine("Removing mp");
            Console.WriteLine("Please wait! Do not close this window!");
            // Connects to the local management group and removes nothing unless exactly one
            // matching pack is found.
            OMCF.RemoveMPIfNeed();
            Console.WriteLine("Done");
        }

        static void Main(string[] args)
        {
            // Any other argument count, or any word but exactly lowercase install or remove, exits
            // silently.
            if (args.Length == 1)
            {
                if(args[0].Equals("install"))
                    importMP();
                else if(args[0].Equals("remove"))
                    removeMP();
 
            }
        }
    }
}
