/* Stand-in for the native engine's DeviceLogger_Log (DeviceLogger.cs): the device log is the
 * console, one line a call. */
#include <stdio.h>

void DeviceLogger_Log(const char *log)
{
	printf("%s\n", log ? log : "");
	fflush(stdout);
}
