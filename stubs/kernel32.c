/*
 * Stand-in for the two kernel32.dll functions PsmDeviceFuncBinding calls, for Mono on Linux:
 * LoadLibrary opens a shared library with dlopen and GetProcAddress looks a symbol up with dlsym.
 * PsmDevice.exe.config maps kernel32.dll to this library.
 */
#include <dlfcn.h>

void *LoadLibraryA(const char *fileName)
{
	return dlopen(fileName, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
	return dlsym(module, procName);
}
