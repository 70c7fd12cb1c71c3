/*
 * Holds the status codes and request type numbers shared by the program. PsmDeviceStatus uses 0
 * for success, and every failure code has its top bit set, so failures are negative as an int.
 * Type numbers start at 1 and rise by one.
 */
namespace PsmDeviceExe
{
	//########################################################################
	// エラー
	public enum PsmDeviceStatus : int
	{
		BELRAVEL_PSM_DEVICE_OK  = 0x00000000,
		/// <summary>
		/// unchecked is needed because 0x80010001 exceeds int.MaxValue; it wraps to -2147418111.
		/// </summary>
		BELRAVEL_PSM_DEVICE_NO_CONNECTION = unchecked((int)0x80010001),
		BELRAVEL_PSM_DEVICE_INVALID_PACKAGE = unchecked((int)0x80010002),
		BELRAVEL_PSM_DEVICE_INVALID_APPID = unchecked((int)0x80010003),
		BELRAVEL_PSM_DEVICE_INVALID_FILEPATH = unchecked((int)0x80010004),
		BELRAVEL_PSM_DEVICE_CANNOT_ACCESS_STORAGE = unchecked((int)0x80010005),
		BELRAVEL_PSM_DEVICE_STORAGE_FULL = unchecked((int)0x80010006),
		BELRAVEL_PSM_DEVICE_CONNECT_ERROR = unchecked((int)0x80010007),
		BELRAVEL_PSM_DEVICE_CREATE_PACKAGE = unchecked((int)0x80010008),
		BELRAVEL_PSM_DEVICE_CONNECTED_DEVICE = unchecked((int)0x80010009),
		BELRAVEL_PSM_DEVICE_TIMEOUT = unchecked((int)0x8001000a),
		BELRAVEL_PSM_DEVICE_NO_LAUNCH_TARGET = unchecked((int)0x8001000b),
		BELRAVEL_PSM_DEVICE_VERSION_HOST = unchecked((int)0x8001000c),
		BELRAVEL_PSM_DEVICE_VERSION_TARGET = unchecked((int)0x8001000d),
		BELRAVEL_PSM_DEVICE_INVALID_PACKET = unchecked((int)0x8001000e),
		BELRAVEL_PSM_DEVICE_TARGET_LAUNCHED = unchecked((int)0x8001000f),
		BELRAVEL_PSM_DEVICE_PSMDEVICE_ERROR = unchecked((int)0x80010010),
		BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION = unchecked((int)0x80010011),
		BELRAVEL_PSM_DEVICE_INSTALL_ASSISTANT = unchecked((int)0x80010012),
		BELRAVEL_PSM_DEVICE_PACKAGE_NOTFOUND = unchecked((int)0x80010013),
		/// <summary>
		/// This group uses 0x808F in the upper 16 bits, while the codes above use 0x8001.
		/// </summary>
		BELRAVEL_PSM_DRM_KDBG_ERROR_V1_LOAD = unchecked((int)0x808F1131),
		BELRAVEL_PSM_DRM_KDBG_ERROR_DELETE_INTERNAL_DATA = unchecked((int)0x808F1139),
		BELRAVEL_PSM_DRM_KDBG_ERROR_INTERNAL_DATA_REMOVE = unchecked((int)0x808F113A),
	}

    public enum Type
    {
		/// <summary>
		/// Starting at 1 leaves 0 outside the enum; ListDevices is 4 and DebugFwd is 24, and adding
		/// a member in between shifts every later value.
		/// </summary>
		CreatePackage = 1,
		ExtractPackage,
		PickFileFromPackage,
		ListDevices,
		Install,
		Uninstall,
		Launch,
		LaunchDev,
		Kill,
		ListApplications,
		GetDeviceSeed,
		SetAppExeKey,
		ExistAppExeKey,
		GetPsmAppStatus,
		RequestEndPsmApp,
		ResponseEndPsmApp,
		SetConsoleWrite,
		GetLog,
		ClearLog,
		GetErrStr,
		SetAdbExePath,
		Version,
		KillService,
		DebugFwd
	};
}
