/*
 * Client side of the command-line tool: maps each option string to a handler and records whether
 * it runs in this process or through a server process. Local handlers run directly with a null
 * connection. For Remote ones, the client first finds the server, a process with the same name
 * running at High priority, or spawns one with -run_as_server and waits until its port accepts
 * connections. It then opens a TCP connection to localhost on PsmDeviceServer.ListenPort, passes
 * it to the handler and closes it. Server and Tcp are static and hold this state for the one call
 * that XMain makes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Diagnostics;
using PsmDeviceDll;
using System.Reflection;

namespace PsmDeviceExe
{
    class PsmDeviceClient
    {
        public const String ArgStartService = "-start_service";
        public const String ArgKillService = "-kill_service";
        public const String ArgRunAsService = "-run_as_server";
        public const String ArgCreatePackage = "-create_package";
        public const String ArgExtractPackage = "-extract_package";
        public const String ArgPickFile = "-pick_file";
        public const String ArgListDevices = "-list_devices";
        public const String ArgInstall = "-install";
        public const String ArgUninstall = "-uninstall";
        public const String ArgLaunch = "-launch";
        public const String ArgLaunchDev = "-launch_dev";
        public const String ArgKill = "-kill";
        public const String ArgListApplications = "-list_apps";
        public const String ArgGetDeviceSeed = "-get_device_seed";
        public const String ArgSetAppExeKey = "-set_appexekey";
        public const String ArgExistAppExeKey = "-exist_appexekey";
        public const String ArgGetPsmAppStatus = "-get_psmapp_status";
        public const String ArgRequestEndPsmApp = "-request_end_psmapp";
        public const String ArgResponseEndPsmApp = "-response_end_psmapp";
        public const String ArgGetLog = "-get_log";
        public const String ArgClearLog = "-clear_log";
        public const String ArgGetErrStr = "-get_errstr";
        public const String ArgSetAdbExe = "-set_adbexe_path";
        public const String ArgVersion = "-version";
        public const String ArgDebugFwd = "-debug_fwd";
        public const String ArgRunApp = "-run_app";

        /// <summary>
        /// InitializeCommandList fills this on each XMain call. Assigning through the indexer
        /// replaces entries, so repeated calls do not throw.
        /// </summary>
        public static Dictionary<String, ClientOp> CommandList = new Dictionary<String, ClientOp>();
		
        public enum OpType
        {
            Local,
            Remote
        }

        /// <summary>
        /// Pairs a handler delegate with where it runs. The handler receives the full argument
        /// array and either the connection or null.
        /// </summary>
        public struct ClientOp
        {
            public ClientCommand.Command cmd;
            public OpType type;
        }

        private static Process Server;
        private static TcpClient Tcp;
		
        /// <summary>
        /// Returns the handler's status, or the PSMDEVICE_ERROR status if anything throws.
        /// </summary>
        public static int XMain(string[] args)
        {
            int retval = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_ERROR;
            try
            {
                InitializeCommandList();

                // An option with no entry throws KeyNotFoundException. The catch prints the same
                // Unknown command message for that case and for any exception from finding the
                // server, connecting or the handler itself.
                ClientOp op = CommandList[args[0]];
                if (op.type == OpType.Local)
                {
                    retval = op.cmd(args, null);
                }else{
                    FindSpawnServer();
                    OpenConnection();
                    retval = op.cmd(args, Tcp);
                    CloseConnection();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.WriteLine("\nUnknown command : " + args[0]);
            }
            return retval;
        }

        private static int InitializeCommandList()
        {
            // Runs before the table is built, once per client call.
            PsmDeviceFuncBinding.Initialize();

            // Only start_service and the package and file options run locally; every other option
            // needs the server.
            CommandList[ArgStartService] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.StartService), type = OpType.Local };
            CommandList[ArgKillService] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.KillService), type = OpType.Remote };
            CommandList[ArgCreatePackage] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.CreatePackage), type = OpType.Local };
            CommandList[ArgExtractPackage] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.ExtractPackage), type = OpType.Local };
            CommandList[ArgPickFile] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.PickFile), type = OpType.Local };
            CommandList[ArgListDevices] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.ListDevices), type = OpType.Remote };
            CommandList[ArgInstall] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.Install), type = OpType.Remote };
            CommandList[ArgUninstall] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.Uninstall), type = OpType.Remote };
            CommandList[ArgLaunch] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.Launch), type = OpType.Remote };
            CommandList[ArgLaunchDev] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.LaunchDev), type = OpType.Remote };
            CommandList[ArgKill] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.Kill), type = OpType.Remote };
            CommandList[ArgListApplications] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.ListApps), type = OpType.Remote };
            CommandList[ArgGetDeviceSeed] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.GetDeviceSeed), type = OpType.Remote };
            CommandList[ArgSetAppExeKey] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.SetAppExeKey), type = OpType.Remote };
            CommandList[ArgExistAppExeKey] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.ExistAppExeKey), type = OpType.Remote };
            CommandList[ArgGetPsmAppStatus] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.GetPsmAppStatus), type = OpType.Remote };
            CommandList[ArgRequestEndPsmApp] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.RequestEndPsmApp), type = OpType.Remote };
            CommandList[ArgResponseEndPsmApp] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.ResponseEndPsmApp), type = OpType.Remote };
            CommandList[ArgGetErrStr] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.GetErrStr), type = OpType.Remote };
            CommandList[ArgSetAdbExe] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.SetAdbExe), type = OpType.Remote };
            CommandList[ArgGetLog] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.GetLog), type = OpType.Remote };
            CommandList[ArgClearLog] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.ClearLog), type = OpType.Remote };
            CommandList[ArgVersion] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.Version), type = OpType.Remote };
            CommandList[ArgDebugFwd] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.DebugFwd), type = OpType.Remote };
            CommandList[ArgRunApp] = new ClientOp { cmd = new ClientCommand.Command(ClientCommand.RunApp), type = OpType.Remote };

            return 0;
        }

        /// <summary>
        /// The server raises its own priority to High in PsmDeviceServer.XMain, so that priority
        /// marks it among processes with this executable's name; the client is not matched unless
        /// it also runs at High. The last match wins, and Server stays null when none is found. An
        /// exception from reading a process's PriorityClass is not caught here.
        /// </summary>
        private static int FindServer()
        {
            // '.vshost' is removed so that a run under that host name still searches for the plain
            // executable name.
            String exeName = (Process.GetCurrentProcess().ProcessName).Replace(".vshost", "");
            
            Process[] procs = Process.GetProcessesByName(exeName);
	    foreach (Process proc in procs)
	    {
		if ( proc.PriorityClass == ProcessPriorityClass.High)
		{
			Server = proc;
		}
	    }
	
		return 0;
	    }

		/// <summary>
		/// Starts this same module again with -run_as_server, hidden and with no window. The
		/// working directory is the module's folder. It waits until the new process listens, or
		/// has exited because another server already does, so that the caller can connect.
		/// </summary>
		private static int SpawnServer()
		{
			// 起動対象のアプリケーションの情報を格納する
   			Assembly thisExe;
    		thisExe = System.Reflection.Assembly.GetExecutingAssembly();

		    System.Reflection.Module thisModule = thisExe.GetModules()[0];
    		string filePath = System.IO.Path.GetDirectoryName(thisModule.FullyQualifiedName);

		    ProcessStartInfo procExe = new ProcessStartInfo();
		    procExe.FileName = thisModule.FullyQualifiedName;
		    procExe.Arguments = ArgRunAsService;
		    procExe.CreateNoWindow = true;
		    procExe.UseShellExecute = false;
	
		    procExe.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
		    procExe.WorkingDirectory = filePath;
	
		    // 外部アプリケーションを実行する
		    Process spawned = Process.Start(procExe);

		    // Each probe connection that succeeds is accepted by the server like any other client
		    // and handed to a Worker, which ends when the probe closes. The loop polls every 100
		    // ms with no timeout and also ends when the spawned process exits. Server is not set
		    // from the spawned process.
		    while (!spawned.HasExited)
		    {
		        try
		        {
		            new TcpClient("localhost", PsmDeviceServer.ListenPort).Close();
		            break;
		        }
		        catch (SocketException)
		        {
		            System.Threading.Thread.Sleep(100);
		        }
		    }

		    return 0;
	    }


	/// <summary>
	/// Server starts as null in each client process, so every Remote command searches first and
	/// spawns a server only when none is found.
	/// </summary>
	public static int FindSpawnServer()
	{
		FindServer();
        if (Server == null)
		    SpawnServer();
	
		return 0;
	}

	/// <summary>
	/// Searches only when no server is known yet, then kills the one found; if there is no server
	/// it does nothing.
	/// </summary>
	public static int KillServer()
	{
		if (Server == null)
		{
    			FindServer();
	    }

		if (Server != null)
		{
			Server.Kill();
		}

		return 0;
	}



	/// <summary>
	/// Throws SocketException when nothing listens on the port. XMain catches it, so the command
	/// returns the error status.
	/// </summary>
	private static int OpenConnection()
	{
        int Port = PsmDeviceServer.ListenPort;

        //TcpClientを作成し、サーバーと接続する  
        String server = "localhost";
        Tcp = new TcpClient(server, Port);
    
        return 0;
    }

    /// <summary>
    /// Closes the stream before the client. Any exception is swallowed, including one from a null
    /// Tcp.
    /// </summary>
    private static int CloseConnection()
	{
        try
        {
            Tcp.GetStream().Close();
            Tcp.Close();
        }
        catch (Exception ) { };
 
        return 0;
    }

    }
}
