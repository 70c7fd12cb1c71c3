/*
 * Entry point that picks the mode from the first argument: -run_as_server starts server mode, any
 * other argument goes to client dispatch after the running-process check, and no arguments print
 * usage text.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace PsmDeviceExe
{
    class PsmDevice
    {
        static int Main(string[] args)
        { 
            if (args.Length >= 1)
            {
                // The spawned server skips ProcessCheck, so starting it never shows the dialog. A
                // declined check ends the client with exit code 1.
                if (args[0] == PsmDeviceClient.ArgRunAsService)
                {
                    return PsmDeviceServer.XMain(args);
                }
                else
                {
                    if (!ProcessCheck.CheckProcess(true))
                        Environment.Exit(1);

                    return PsmDeviceClient.XMain(args);
                }
            }     

            Assembly a = Assembly.GetEntryAssembly();
            string file = a.Location;

            // The usage line shows the executable's file name.
            String me = Path.GetFileName(file);

            string[,] Tail = {
                {"-create_package [OutputPackage] [InputDirectory]",       "Create development package ( .psdp ) from the specified directory."},
                {"-list_devices", "Display the list of the devices. First line shows number of the devices.\n        The first column shows the GUID which represent the device.\n        GUID .ex) ABCDEFGH-IJKL-MNOP-QRST-UVWXYZ012345\n        Use this for the following commands."},
                {"-install [GUID] [PackageFile] [ApplicationID]",          "Install the package ( .psdp or .psmp ) to the target device ( GUID ) ."},
                {"-uninstall [GUID] [ApplicationID]",                      "Uninstall the application from the target device ( GUID ) ."},
                {"-launch [GUID] [ApplicationID] False False True [LogWaiting ( True | False )] [EndLog]", "Launch specified application on the target device ( GUID ) ."},
                {"-kill [GUID]", "Terminate the running application on the target device ( GUID ) ."},
                {null,null}};
	
            String msg = "\n Usage : \n"+
                         String.Format("  {0} [Option] \n", me) + "\n";

            msg += 	 " Option : \n" ;
            // The {null,null} row marks the end of Tail; the loop stops at the first null option.
            for(int i=0; Tail[i,0] != null; i++){
                msg += String.Format("  {0}\n", Tail[i,0]);
                msg += "\n";
                msg += String.Format("        {0}\n", Tail[i,1]);
                msg += "\n";
            }
	
            Console.WriteLine(msg);

            return 0;
        }
    }
}
