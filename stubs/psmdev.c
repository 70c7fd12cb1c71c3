/*
 * Stand-in for the native device library that PsmDeviceFuncBinding loads (BelravelPsmDev.dll).
 * No device can be attached here, so the devices are simulated from the folder named by the
 * environment variable PSMDEV_STUB_DIR:
 *
 *   devices.txt           one device a line, "GUID Vita|Android on|off DEVICEID", read again at
 *                         every call, so a device is plugged or unplugged by editing the file
 *   DEVICEID/apps/APPID   an installed package
 *   DEVICEID/console.log  the device's console log, one message a line
 *   DEVICEID/running      the running app: its id on the first line, its launch argument on the next
 *   DEVICEID/appexekeys   the keys set by SetAppExeKey, one "ACCOUNTID TITLE ENV" line each
 *   DEVICEID/lasterror    the message of the last call that failed
 *
 * Packages are an archive of this stand-in's own: "PSDPSTUB", then for every file the length of
 * its path (4 bytes), the path, its size (8 bytes) and its bytes, and a path length of 0 at the end.
 * Error numbers are those of PsmDeviceStatus in src/Types.cs.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define OK                0
#define E_NO_CONNECTION   ((int)0x80010001)
#define E_INVALID_PACKAGE ((int)0x80010002)
#define E_INVALID_PATH    ((int)0x80010004)
#define E_NO_TARGET       ((int)0x8001000b)
#define E_LAUNCHED        ((int)0x8001000f)
#define E_ERROR           ((int)0x80010010)
#define E_NOT_FOUND       ((int)0x80010013)

#define MAXDEV 8
#define MAXAPP 100
#define MAGIC "PSDPSTUB"

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } Guid;
typedef struct { Guid guid; int32_t type; int32_t online; char deviceID[128]; } Device;
typedef struct { char name[128]; int32_t size; } Application;
typedef void (*ConsoleProc)(const char *msg);
typedef struct { Guid guid; int used; volatile int stop; ConsoleProc proc; char path[1024]; pthread_t thread; } Console;

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static Guid connected[MAXDEV];
static Console consoles[MAXDEV];

static int read_devices(Device *out)
{
	char path[1024], line[512], g[64], type[32], on[8], id[128];
	unsigned a, b, c, e[8];
	int n = 0;
	snprintf(path, sizeof path, "%s/devices.txt", getenv("PSMDEV_STUB_DIR"));
	FILE *f = fopen(path, "r");
	if (!f)
		return 0;
	while (n < MAXDEV && fgets(line, sizeof line, f)) {
		if (sscanf(line, "%63s %31s %7s %127s", g, type, on, id) != 4 ||
		    sscanf(g, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &a, &b, &c,
		           &e[0], &e[1], &e[2], &e[3], &e[4], &e[5], &e[6], &e[7]) != 11)
			continue;
		Device *d = &out[n++];
		memset(d, 0, sizeof *d);
		d->guid.d1 = a; d->guid.d2 = b; d->guid.d3 = c;
		for (int i = 0; i < 8; i++)
			d->guid.d4[i] = e[i];
		d->type = strcmp(type, "Android") == 0;
		d->online = strcmp(on, "on") == 0;
		strcpy(d->deviceID, id);
	}
	fclose(f);
	return n;
}

static int find(const Guid *g, Device *d)
{
	Device list[MAXDEV];
	int n = read_devices(list);
	for (int i = 0; i < n; i++)
		if (memcmp(&list[i].guid, g, sizeof *g) == 0) {
			*d = list[i];
			return 1;
		}
	return 0;
}

/* The slot of g in connected[], or -1. */
static int connection(const Guid *g)
{
	for (int i = 0; i < MAXDEV; i++)
		if (memcmp(&connected[i], g, sizeof *g) == 0)
			return i;
	return -1;
}

/* A device can be used when it is listed, online and connected. */
static int ready(const Guid *g, Device *d)
{
	pthread_mutex_lock(&mutex);
	int rc = find(g, d) && d->online && connection(g) >= 0;
	pthread_mutex_unlock(&mutex);
	return rc;
}

static void device_path(char *out, const Device *d, const char *name)
{
	snprintf(out, 1024, "%s/%s/%s", getenv("PSMDEV_STUB_DIR"), d->deviceID, name);
}

static void app_path(char *out, const Device *d, const char *appId)
{
	char name[1024];
	snprintf(name, sizeof name, "apps/%s", appId);
	device_path(out, d, name);
}

static void append(const Device *d, const char *name, const char *fmt, ...)
{
	char path[1024];
	va_list ap;
	device_path(path, d, name);
	FILE *f = fopen(path, "a");
	if (!f)
		return;
	va_start(ap, fmt);
	vfprintf(f, fmt, ap);
	va_end(ap);
	fputc('\n', f);
	fclose(f);
}

static int fail(const Device *d, int rc, const char *what, const char *name)
{
	char path[1024];
	device_path(path, d, "lasterror");
	FILE *f = fopen(path, "w");
	if (f) {
		fprintf(f, "%s: %s (0x%08X)", what, name, (unsigned)rc);
		fclose(f);
	}
	return rc;
}

static int copy_file(const char *from, const char *to)
{
	char buf[65536];
	size_t n;
	FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
	if (!out) {
		if (in)
			fclose(in);
		return -1;
	}
	while ((n = fread(buf, 1, sizeof buf, in)) > 0)
		fwrite(buf, 1, n, out);
	fclose(in);
	fclose(out);
	return 0;
}

int belravelPsmDevConnect(const Guid *g)
{
	Device d;
	char path[1024];
	int rc = E_NO_CONNECTION;
	pthread_mutex_lock(&mutex);
	if (find(g, &d) && d.online) {
		device_path(path, &d, "");
		mkdir(path, 0755);
		device_path(path, &d, "apps");
		mkdir(path, 0755);
		if (connection(g) < 0)
			connected[connection(&(Guid){0})] = *g;
		rc = OK;
	}
	pthread_mutex_unlock(&mutex);
	return rc;
}

int belravelPsmDevDisconnect(const Guid *g)
{
	pthread_mutex_lock(&mutex);
	int i = connection(g);
	if (i >= 0)
		memset(&connected[i], 0, sizeof connected[i]);
	pthread_mutex_unlock(&mutex);
	return OK;
}

int belravelPsmDevListDevices(Device *devices)
{
	memset(devices, 0, sizeof(Device) * MAXDEV);
	return read_devices(devices);
}

int belravelPsmDevListApplications(const Guid *g, Application *apps)
{
	Device d;
	char path[1024];
	struct stat st;
	struct dirent *e;
	int n = 0;
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	device_path(path, &d, "apps");
	DIR *dir = opendir(path);
	while (dir && n < MAXAPP && (e = readdir(dir))) {
		char file[2048];
		snprintf(file, sizeof file, "%s/%s", path, e->d_name);
		if (stat(file, &st) != 0 || !S_ISREG(st.st_mode))
			continue;
		memset(&apps[n], 0, sizeof apps[n]);
		strncpy(apps[n].name, e->d_name, sizeof apps[n].name - 1);
		apps[n++].size = (int32_t)st.st_size;
	}
	if (dir)
		closedir(dir);
	return n;
}

int belravelPsmDevInstall(const Guid *g, const char *package, const char *appId)
{
	Device d;
	char path[1024], magic[8];
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	FILE *f = fopen(package, "rb");
	if (!f)
		return fail(&d, E_NOT_FOUND, "package not found", package);
	int valid = fread(magic, 1, 8, f) == 8 && memcmp(magic, MAGIC, 8) == 0;
	fclose(f);
	if (!valid)
		return fail(&d, E_INVALID_PACKAGE, "not a package", package);
	app_path(path, &d, appId);
	if (copy_file(package, path) != 0)
		return fail(&d, E_ERROR, "cannot install", appId);
	append(&d, "console.log", "%s installed", appId);
	return OK;
}

int belravelPsmDevUninstall(const Guid *g, const char *appId)
{
	Device d;
	char path[1024];
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	app_path(path, &d, appId);
	if (unlink(path) != 0)
		return fail(&d, E_NOT_FOUND, "not installed", appId);
	append(&d, "console.log", "%s uninstalled", appId);
	return OK;
}

int belravelPsmDevLaunch(const Guid *g, const char *appId, int debug, int profile, int keepnet, int logwaiting, const char *arg)
{
	Device d;
	char path[1024];
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	app_path(path, &d, appId);
	if (access(path, F_OK) != 0)
		return fail(&d, E_NO_TARGET, "not installed", appId);
	device_path(path, &d, "running");
	if (access(path, F_OK) == 0)
		return fail(&d, E_LAUNCHED, "an app is running already", appId);
	append(&d, "running", "%s\n%s", appId, arg ? arg : "");
	append(&d, "console.log", "%s started (debug %d, profile %d, keepnet %d, logwaiting %d)", appId, debug, profile, keepnet, logwaiting);
	return OK;
}

/* Ends the running app; its launch argument, where it has one, is its last log line. */
static int end_app(const Guid *g, const char *msg)
{
	Device d;
	char path[1024], app[256] = "", arg[1024] = "";
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	device_path(path, &d, "running");
	FILE *f = fopen(path, "r");
	if (!f)
		return fail(&d, E_NO_TARGET, "no app is running", d.deviceID);
	if (fgets(app, sizeof app, f))
		app[strcspn(app, "\n")] = 0;
	if (fgets(arg, sizeof arg, f))
		arg[strcspn(arg, "\n")] = 0;
	fclose(f);
	unlink(path);
	append(&d, "console.log", "%s ended%s%s", app, msg ? ": " : "", msg ? msg : "");
	if (arg[0])
		append(&d, "console.log", "%s", arg);
	return OK;
}

int belravelPsmDevKill(const Guid *g)
{
	return end_app(g, NULL);
}

int belravelPsmDevRequestEndPsmApp(const Guid *g, const char *msg)
{
	return end_app(g, msg);
}

int belravelPsmDevGetPsmAppStatus(const Guid *g)
{
	Device d;
	char path[1024];
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	device_path(path, &d, "running");
	return access(path, F_OK) == 0;
}

int belravelPsmDevResponseEndPsmApp(const Guid *g, int response, const char *option)
{
	Device d;
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	append(&d, "console.log", "end request answered %d (%s)", response, option ? option : "");
	return OK;
}

/* The seed is a hash of the device's GUID and ID, 32 bytes. */
int belravelPsmDevGetDeviceSeed(const Guid *g, const char *filename)
{
	Device d;
	uint64_t h = 1469598103934665603ULL;
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	FILE *f = fopen(filename, "wb");
	if (!f)
		return fail(&d, E_INVALID_PATH, "cannot write", filename);
	for (int i = 0; i < 32; i++) {
		const unsigned char *p = (const unsigned char *)&d;
		for (size_t j = 0; j < sizeof d.guid + strlen(d.deviceID); j++)
			h = (h ^ (j < sizeof d.guid ? p[j] : (unsigned char)d.deviceID[j - sizeof d.guid])) * 1099511628211ULL;
		h ^= (uint64_t)i;
		fputc((int)(h >> 56), f);
	}
	fclose(f);
	return OK;
}

/* A key file holds "ACCOUNTID TITLE ENV" on its first line. */
int belravelPsmDevSetAppExeKey(const Guid *g, const char *filename)
{
	Device d;
	char line[512], title[128], env[128];
	long long account;
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	FILE *f = fopen(filename, "r");
	if (!f)
		return fail(&d, E_INVALID_PATH, "cannot read", filename);
	int valid = fgets(line, sizeof line, f) && sscanf(line, "%lld %127s %127s", &account, title, env) == 3;
	fclose(f);
	if (!valid)
		return fail(&d, E_ERROR, "not a key file", filename);
	append(&d, "appexekeys", "%lld %s %s", account, title, env);
	return OK;
}

/* 1 when a key for the account, title and environment was set, else 0. */
int belravelPsmDevExistAppExeKey(const Guid *g, long long accountId, const char *titleIdentifier, const char *env)
{
	Device d;
	char path[1024], line[512], want[512];
	int found = 0;
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	device_path(path, &d, "appexekeys");
	snprintf(want, sizeof want, "%lld %s %s\n", accountId, titleIdentifier, env);
	FILE *f = fopen(path, "r");
	while (f && !found && fgets(line, sizeof line, f))
		found = strcmp(line, want) == 0;
	if (f)
		fclose(f);
	return found;
}

/* Hands every line added to the console log after the start to the callback, until stopped. */
static void *console_main(void *arg)
{
	Console *c = arg;
	struct stat st;
	long pos = stat(c->path, &st) == 0 ? st.st_size : 0;
	while (!c->stop) {
		FILE *f = fopen(c->path, "r");
		if (f) {
			char *line = NULL;
			size_t cap = 0;
			ssize_t n;
			fseek(f, 0, SEEK_END);
			if (ftell(f) < pos)
				pos = 0;
			fseek(f, pos, SEEK_SET);
			while (!c->stop && (n = getline(&line, &cap, f)) > 0 && line[n - 1] == '\n') {
				pos += n;
				line[n - 1] = 0;
				c->proc(line);
			}
			free(line);
			fclose(f);
		}
		usleep(100000);
	}
	return NULL;
}

int belravelPsmDevSetConsoleWrite(const Guid *g, ConsoleProc proc)
{
	Device d;
	Console *c = NULL;
	pthread_mutex_lock(&mutex);
	for (int i = 0; i < MAXDEV && !c; i++)
		if (consoles[i].used && memcmp(&consoles[i].guid, g, sizeof *g) == 0) {
			c = &consoles[i];
			c->stop = 1;
			pthread_join(c->thread, NULL);
			c->used = 0;
		}
	pthread_mutex_unlock(&mutex);
	if (!proc)
		return OK;
	if (!ready(g, &d))
		return E_NO_CONNECTION;
	pthread_mutex_lock(&mutex);
	for (int i = 0; i < MAXDEV && (!c || c->used); i++)
		c = &consoles[i];
	c->guid = *g;
	c->used = 1;
	c->stop = 0;
	c->proc = proc;
	device_path(c->path, &d, "console.log");
	pthread_create(&c->thread, NULL, console_main, c);
	pthread_mutex_unlock(&mutex);
	return OK;
}

int belravelPsmDevGetErrStr(const Guid *g, char *errstr)
{
	Device d;
	char path[1024];
	strcpy(errstr, "No error");
	if (!find(g, &d))
		return E_NO_CONNECTION;
	device_path(path, &d, "lasterror");
	FILE *f = fopen(path, "r");
	if (f) {
		size_t n = fread(errstr, 1, 1023, f);
		errstr[n] = 0;
		fclose(f);
	}
	return OK;
}

int belravelPsmDevSetAdbExePath(const char *path)
{
	/* No device here is reached through adb, so the path is only checked. */
	return access(path, F_OK) == 0 ? OK : E_INVALID_PATH;
}

int belravelPsmDevVersion(const Guid *g)
{
	Device d;
	return ready(g, &d) ? OK : E_NO_CONNECTION;
}

static void pack_dir(FILE *out, const char *base, const char *rel)
{
	char path[2048], name[2048], buf[65536];
	struct stat st;
	struct dirent *e;
	snprintf(path, sizeof path, "%s/%s", base, rel);
	DIR *dir = opendir(path);
	while (dir && (e = readdir(dir))) {
		if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
			continue;
		snprintf(name, sizeof name, "%s%s%s", rel, rel[0] ? "/" : "", e->d_name);
		snprintf(path, sizeof path, "%s/%s", base, name);
		if (stat(path, &st) != 0)
			continue;
		if (S_ISDIR(st.st_mode)) {
			pack_dir(out, base, name);
			continue;
		}
		FILE *in = fopen(path, "rb");
		if (!in)
			continue;
		uint32_t len = strlen(name);
		uint64_t size = st.st_size;
		size_t n;
		fwrite(&len, 4, 1, out);
		fwrite(name, 1, len, out);
		fwrite(&size, 8, 1, out);
		while ((n = fread(buf, 1, sizeof buf, in)) > 0)
			fwrite(buf, 1, n, out);
		fclose(in);
	}
	if (dir)
		closedir(dir);
}

int belravelPsmDevCreatePackage(const char *packageFile, const char *dirForPack)
{
	struct stat st;
	uint32_t end = 0;
	if (stat(dirForPack, &st) != 0 || !S_ISDIR(st.st_mode))
		return E_INVALID_PATH;
	FILE *out = fopen(packageFile, "wb");
	if (!out)
		return E_INVALID_PATH;
	fwrite(MAGIC, 1, 8, out);
	pack_dir(out, dirForPack, "");
	fwrite(&end, 4, 1, out);
	fclose(out);
	return OK;
}

static void make_parents(char *path)
{
	for (char *p = path + 1; *p; p++)
		if (*p == '/') {
			*p = 0;
			mkdir(path, 0755);
			*p = '/';
		}
}

/* Writes every file of the package under dir, or, where only is given, that one file to outName. */
static int unpack(const char *packageFile, const char *dir, const char *only, const char *outName)
{
	char magic[8], name[1024], path[2048], buf[65536];
	uint32_t len;
	uint64_t size;
	int rc = only ? E_NOT_FOUND : OK;
	FILE *in = fopen(packageFile, "rb");
	if (!in)
		return E_NOT_FOUND;
	if (fread(magic, 1, 8, in) != 8 || memcmp(magic, MAGIC, 8) != 0) {
		fclose(in);
		return E_INVALID_PACKAGE;
	}
	while (fread(&len, 4, 1, in) == 1 && len > 0 && len < sizeof name &&
	       fread(name, 1, len, in) == len && fread(&size, 8, 1, in) == 1) {
		name[len] = 0;
		FILE *out = NULL;
		if (!only) {
			snprintf(path, sizeof path, "%s/%s", dir, name);
			make_parents(path);
			out = fopen(path, "wb");
		}
		else if (strcmp(name, only) == 0) {
			out = fopen(outName, "wb");
			rc = out ? OK : E_INVALID_PATH;
		}
		while (size > 0) {
			size_t n = fread(buf, 1, size < sizeof buf ? size : sizeof buf, in);
			if (n == 0)
				break;
			if (out)
				fwrite(buf, 1, n, out);
			size -= n;
		}
		if (out)
			fclose(out);
	}
	fclose(in);
	return rc;
}

int belravelPsmDevExtractPackage(const char *dirExtract, const char *packageFile)
{
	char dir[2048];
	snprintf(dir, sizeof dir, "%s/", dirExtract);
	make_parents(dir);
	return unpack(packageFile, dirExtract, NULL, NULL);
}

int belravelPsmDevPickFileFromPackage(const char *outName, const char *packageFile, const char *inName)
{
	return unpack(packageFile, NULL, inName, outName);
}
