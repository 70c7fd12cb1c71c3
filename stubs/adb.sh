#!/bin/sh
# Stand-in for Android's adb, laid where Utility.CmdStart looks for it (<exe folder>/../adb/adb.exe).
# It serves the two calls the server makes, from the device stand-in's folder ($PSMDEV_STUB_DIR):
#   -s DEVICEID logcat [options]  prints that device's console log and follows it until killed
#                                 (the options are accepted and not applied)
#   -s DEVICEID logcat -c         empties that log
[ "$1" = "-s" ] && [ "$3" = "logcat" ] || { echo "adb stand-in: only '-s DEVICEID logcat' is served" >&2; exit 1; }
log="$PSMDEV_STUB_DIR/$2/console.log"
if [ "$4" = "-c" ]; then
	: > "$log"
	exit 0
fi
exec tail -n +1 -F "$log" 2>/dev/null
