/*
 * Reads an AES-encrypted device list from the install directory named in the registry and decrypts
 * it into memory. Each line is parsed as semicolon-separated IP, user and password into an
 * SSM_Device. The devices are written to the pipeline one object at a time. If the file is absent,
 * nothing is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;

using ZalriLio;

using System.Security.Cryptography;



namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "SSM_Devices")]
    public class Get_SSM_Devices : PSCmdlet
    {

        protected override void ProcessRecord()
        {
            // When the value is absent the "NA" default is returned, so the path becomes
            // "NA\cfgfile.txt" and the Exists check fails.
            string Install_Dir = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA");
            // The leading backslash is needed because Install_Dir is concatenated directly,
            // without a separator.
            string targetdevicefile = @"\cfgfile.txt";

            System.Collections.Generic.List<SSM_Device> mylist = new System.Collections.Generic.List<SSM_Device>();

            try
            {
            if (System.IO.File.Exists(Install_Dir+targetdevicefile)== true)
            {
                MemoryStream MS;
                EldetoUtility.AEScrypto.LoadFileAndDecrypt(Install_Dir + targetdevicefile, out MS);
                StreamReader file2 = new StreamReader(MS);
                try
                {
            mylist.Clear();
            while (file2.Peek() >= 0)
            {
                    String[] fields = (file2.ReadLine()).Split(';');

                    SSM_Device device = new SSM_Device();
                    device.IP = fields[0];
                    device.User = fields[1];
                    device.Password = fields[2];

                    mylist.Add(device);
            }
                }
                finally
                {
                    file2.Close();
                }
                // Passing true enumerates the list, so each device reaches the pipeline as its own
                // object rather than as one list.
                WriteObject(mylist, true);

            }
            }
            catch (WebException)
            {
                string str_rtn = "NG";
                WriteObject(str_rtn, true);


            }
        }
    }
    
}
