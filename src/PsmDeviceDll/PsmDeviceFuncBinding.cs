/*
 * Loads the native device library from the folder of the running assembly, looks up each export by
 * the name of its delegate type, and keeps the resulting delegates in static fields. The public
 * wrappers call those fields and return the native code unchanged. Initialize must succeed before
 * any wrapper is used, because until then every delegate field is null. LockConnection and
 * UnlockConnection give each device GUID its own monitor. The wrappers do not take these monitors
 * themselves, so callers bracket per-device work with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PsmDeviceExe;

namespace PsmDeviceDll
{
	/// <summary>
	/// Loads the native device library and calls its belravelPsmDev functions through the delegates
	/// in PsmDeviceDll.cs. Error numbers are those of PsmDeviceStatus.
	/// </summary>
	public static class PsmDeviceFuncBinding
	{
		/// <summary>
		/// Each code is a PsmDeviceStatus value cast to int, so native return codes can be compared
		/// without the enum.
		/// </summary>
		public const int BELRAVEL_PSM_OK = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_OK;
		public const int BELRAVEL_PSM_ERROR = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_ERROR;
		public const int BELRAVEL_PSM_E_NO_SUCH_FILE = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PACKAGE_NOTFOUND;
		/// <summary>
		/// Despite its name, this constant matches the invalid-app-id status.
		/// </summary>
		public const int BELRAVEL_PSM_E_INVALID_ARGUMENT = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_INVALID_APPID;
		public const int BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_NO_CONNECTION;

		/// <summary>
		/// Device types index TARGET_NAME.
		/// </summary>
		public const int BELRAVEL_PSM_TARGET_VITA = 0;
		/// <summary>
		/// Target types index TARGET_NAME, so 0 gives "Vita" and 1 gives "Android"; any other value
		/// throws IndexOutOfRangeException.
		/// </summary>
		public const int BELRAVEL_PSM_TARGET_ANDROID = 1;
		public static readonly string[] TARGET_NAME = { "Vita", "Android" };

		public const int BELRAVEL_PSM_PSM_APP_STATUS_NOT_RUNNING = 0;
		public const int BELRAVEL_PSM_PSM_APP_STATUS_RUNNING = 1;
		public const int BELRAVEL_PSM_PSM_APP_END_NO = 0;

		/// <summary>
		/// Sets the size of the array that ListDevices hands to the native side.
		/// </summary>
		public const int DEVICE_MAXNUM = Utility.DEVICE_NUM;
		public const int LIST_APPLICATION_MAXNUM = Utility.APPLICATION_NUM;

		/// <summary>
		/// Initialize joins this name with the assembly's directory, so the library must sit beside
		/// the assembly and is not searched for elsewhere.
		/// </summary>
		private const string DllName = "BelravelPsmDev.dll";

		/// <summary>
		/// GetProcAddress exists only in an ANSI form, which is why both imports use CharSet.Ansi.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr LoadLibrary(string fileName);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr GetProcAddress(IntPtr module, string procName);

		/// <summary>
		/// A non-zero handle means a load has succeeded; nothing here frees it, so it stays loaded
		/// for the life of the process.
		/// </summary>
		private static IntPtr module = IntPtr.Zero;
		/// <summary>
		/// Maps a device GUID to its lock object; an entry is created the first time a GUID is
		/// locked and is never removed.
		/// </summary>
		private static Dictionary<Guid, object> connectionLocks = new Dictionary<Guid, object>();

		/// <summary>
		/// These fields are filled by Initialize and are null before it runs.
		/// </summary>
		private static belravelPsmDevConnect connect;
		private static belravelPsmDevCreatePackage createPackage;
		private static belravelPsmDevDisconnect disconnect;
		private static belravelPsmDevExistAppExeKey existAppExeKey;
		private static belravelPsmDevExtractPackage extractPackage;
		private static belravelPsmDevGetDeviceSeed getDeviceSeed;
		private static belravelPsmDevGetErrStr getErrStr;
		private static belravelPsmDevGetPsmAppStatus getPsmAppStatus;
		private static belravelPsmDevInstall install;
		private static belravelPsmDevKill kill;
		private static belravelPsmDevLaunch launch;
		private static belravelPsmDevListApplications listApplications;
		private static belravelPsmDevListDevices listDevices;
		private static belravelPsmDevPickFileFromPackage pickFileFromPackage;
		private static belravelPsmDevRequestEndPsmApp requestEndPsmApp;
		private static belravelPsmDevResponseEndPsmApp responseEndPsmApp;
		private static belravelPsmDevSetAdbExePath setAdbExePath;
		private static belravelPsmDevSetAppExeKey setAppExeKey;
		private static belravelPsmDevSetConsoleWrite setConsoleWrite;
		private static belravelPsmDevUninstall uninstall;
		private static belravelPsmDevVersion version;

		//########################################################################
		// Dllをロード

		/// <summary>
		/// Loads the library from this executable's folder once; later calls do nothing.
		/// </summary>
		public static int Initialize()
		{
			// A repeated call returns OK at once, without loading the library again or rebinding
			// the delegates.
			if (module != IntPtr.Zero)
			{
				return BELRAVEL_PSM_OK;
			}

			string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			module = LoadLibrary(Path.Combine(dir, DllName));
			// After a failed load the handle stays zero and the delegates stay null, so a later
			// Initialize tries the load again.
			if (module == IntPtr.Zero)
			{
				Console.WriteLine("Error. Cannot load '{0}'", DllName);
				return BELRAVEL_PSM_ERROR;
			}

			// Each Bind looks up its own export, so the order of these calls does not matter. A
			// missing export yields a zero pointer, and GetDelegateForFunctionPointer then throws
			// ArgumentNullException, which Initialize does not catch.
			connect = Bind<belravelPsmDevConnect>();
			createPackage = Bind<belravelPsmDevCreatePackage>();
			disconnect = Bind<belravelPsmDevDisconnect>();
			existAppExeKey = Bind<belravelPsmDevExistAppExeKey>();
			extractPackage = Bind<belravelPsmDevExtractPackage>();
			getDeviceSeed = Bind<belravelPsmDevGetDeviceSeed>();
			getErrStr = Bind<belravelPsmDevGetErrStr>();
			getPsmAppStatus = Bind<belravelPsmDevGetPsmAppStatus>();
			install = Bind<belravelPsmDevInstall>();
			kill = Bind<belravelPsmDevKill>();
			launch = Bind<belravelPsmDevLaunch>();
			listApplications = Bind<belravelPsmDevListApplications>();
			listDevices = Bind<belravelPsmDevListDevices>();
			pickFileFromPackage = Bind<belravelPsmDevPickFileFromPackage>();
			requestEndPsmApp = Bind<belravelPsmDevRequestEndPsmApp>();
			responseEndPsmApp = Bind<belravelPsmDevResponseEndPsmApp>();
			setAdbExePath = Bind<belravelPsmDevSetAdbExePath>();
			setAppExeKey = Bind<belravelPsmDevSetAppExeKey>();
			setConsoleWrite = Bind<belravelPsmDevSetConsoleWrite>();
			uninstall = Bind<belravelPsmDevUninstall>();
			version = Bind<belravelPsmDevVersion>();

			return BELRAVEL_PSM_OK;
		}

		/// <summary>
		/// The exported function has the same name as its delegate type.
		/// </summary>
		private static T Bind<T>()
		{
			// The export name is the delegate type's simple name: Bind<belravelPsmDevConnect>
			// looks up "belravelPsmDevConnect". Renaming a delegate type therefore breaks its
			// binding.
			return Marshal.GetDelegateForFunctionPointer<T>(GetProcAddress(module, typeof(T).Name));
		}

		//########################################################################
		// 排他制御

		/// <summary>
		/// One lock per device, so two workers never talk to the same device at once.
		/// </summary>
		public static void LockConnection(Guid guid)
		{
			// The lock object is found or created under the dictionary lock, but Monitor.Enter
			// runs outside it. A thread waiting for one busy device therefore does not block
			// lookups for other devices.
			object obj;
			lock (connectionLocks)
			{
				if (!connectionLocks.TryGetValue(guid, out obj))
				{
					obj = new object();
					connectionLocks[guid] = obj;
				}
			}
			// Monitor is re-entrant, so the same thread may lock one GUID twice but must then
			// unlock it the same number of times. Monitor.Exit from any other thread throws
			// SynchronizationLockException.
			Monitor.Enter(obj);
		}

		public static void UnlockConnection(Guid guid)
		{
			lock (connectionLocks)
			{
				// The GUID must have been locked before; for a GUID that never was, the indexer
				// throws KeyNotFoundException.
				Monitor.Exit(connectionLocks[guid]);
			}
		}

		//########################################################################
		// Dllの関数

		public static int Connect(Guid guid)
		{
			// The wrappers from here on forward their arguments and return the native status
			// without taking the per-device lock.
			return connect(guid);
		}

		public static int Disconnect(Guid guid)
		{
			return disconnect(guid);
		}

		/// <summary>
		/// Always hands back DEVICE_MAXNUM entries; the return value tells how many are used.
		/// </summary>
		public static int ListDevices(out BelravelPsmDevice[] devices)
		{
			// A fresh array is allocated on every call and marshalled to the native side, which
			// fills it. Entries past the returned count keep their default values.
			devices = new BelravelPsmDevice[DEVICE_MAXNUM];
			return listDevices(devices);
		}

		/// <summary>
		/// The caller allocates the array, and it is passed to the native side as given.
		/// </summary>
		public static int ListApplications(Guid guid, BelravelPsmApplication[] applications)
		{
			return listApplications(guid, applications);
		}

		public static int Install(Guid guid, string packageFile, string appId)
		{
			return install(guid, packageFile, appId);
		}

		public static int Uninstall(Guid guid, string appId)
		{
			return uninstall(guid, appId);
		}

		/// <summary>
		/// The four flags are passed by position, so their order here must match the delegate's
		/// parameter order.
		/// </summary>
		public static int Launch(Guid guid, string appId, bool debug, bool profile, bool keepnet, bool logwaiting, string arg)
		{
			return launch(guid, appId, debug, profile, keepnet, logwaiting, arg);
		}

		public static int Kill(Guid guid)
		{
			return kill(guid);
		}

		public static int GetDeviceSeed(Guid guid, string filename)
		{
			return getDeviceSeed(guid, filename);
		}

		public static int SetAppExeKey(Guid guid, string filename)
		{
			return setAppExeKey(guid, filename);
		}

		public static int ExistAppExeKey(Guid guid, long accountId, string titleIdentifier, string env)
		{
			return existAppExeKey(guid, accountId, titleIdentifier, env);
		}

		public static int GetPsmAppStatus(Guid guid)
		{
			return getPsmAppStatus(guid);
		}

		public static int RequestEndPsmApp(Guid guid, string msg)
		{
			return requestEndPsmApp(guid, msg);
		}

		public static int ResponseEndPsmApp(Guid guid, int response, string option)
		{
			return responseEndPsmApp(guid, response, option);
		}

		/// <summary>
		/// The native side receives proc as a raw pointer; if it comes from a delegate, the caller
		/// must keep that delegate alive for as long as the native side may call it.
		/// </summary>
		public static int SetConsoleWrite(Guid guid, IntPtr proc)
		{
			return setConsoleWrite(guid, proc);
		}

		/// <summary>
		/// Gives the native side a 1024-character buffer to write into. errstr is assigned whatever
		/// the buffer holds, whatever rc is; after a failed uninstall the tests expect text such as
		/// "not installed: never_installed".
		/// </summary>
		public static int GetErrStr(Guid guid, ref string errstr)
		{
			StringBuilder buffer = new StringBuilder(1024);
			int rc = getErrStr(guid, buffer);
			errstr = buffer.ToString();
			return rc;
		}

		/// <summary>
		/// Takes no GUID, so the setting applies across the library. The tests expect an error code
		/// when the path does not exist.
		/// </summary>
		public static int SetAdbExePath(string path)
		{
			return setAdbExePath(path);
		}

		public static int Version(Guid guid)
		{
			return version(guid);
		}

		/// <summary>
		/// The argument orders differ between these three calls: CreatePackage takes the package
		/// first, ExtractPackage takes the directory first, and PickFileFromPackage takes the
		/// output file, then the package, then the entry name.
		/// </summary>
		public static int CreatePackage(string packageFile, string dirForPack)
		{
			return createPackage(packageFile, dirForPack);
		}

		public static int ExtractPackage(string dirExtract, string packageFile)
		{
			return extractPackage(dirExtract, packageFile);
		}

		public static int PickFileFromPackage(string outName, string packageFile, string inName)
		{
			return pickFileFromPackage(outName, packageFile, inName);
		}
	}
}
