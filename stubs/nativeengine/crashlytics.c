/* Stand-in for the native crash reporter behind Crashlytics_* (Crashlytics.cs): it keeps the last
 * lines of the crash log and the exceptions recorded, in memory, for a report that no server
 * receives. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

#define CRASH_LOG_LINES 64

static pthread_mutex_t crash_lock = PTHREAD_MUTEX_INITIALIZER;
static char *crash_log[CRASH_LOG_LINES];
static int crash_log_next;
static int crash_exceptions;

static void keep(char *line)
{
	pthread_mutex_lock(&crash_lock);
	free(crash_log[crash_log_next]);
	crash_log[crash_log_next] = line;
	crash_log_next = (crash_log_next + 1) % CRASH_LOG_LINES;
	pthread_mutex_unlock(&crash_lock);
}

void Crashlytics_Log(const char *message)
{
	keep(strdup(message ? message : ""));
}

/* The stack trace is the managed CrashlyticsStackTrace's handle; the report keeps name and reason. */
void Crashlytics_RecordCustomException(const char *name, const char *reason, void *stackTrace)
{
	size_t size = strlen(name ? name : "") + strlen(reason ? reason : "") + 3;
	char *line = malloc(size);
	strcpy(line, name ? name : "");
	strcat(line, ": ");
	strcat(line, reason ? reason : "");
	__sync_fetch_and_add(&crash_exceptions, 1);
	keep(line);
}
