/* Stand-in for the native crash reporter behind Crashlytics_* (Crashlytics.cs): it keeps the last
 * lines of the crash log and the exceptions recorded with their stack traces (the frames the
 * managed CrashlyticsStackTrace stand-in puts into CrashlyticsStackTrace_*), in memory, for a
 * report that no server receives. A test's own calls (CrashlyticsStandIn_*) read them back. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

#define CRASH_LOG_LINES 64

static pthread_mutex_t crash_lock = PTHREAD_MUTEX_INITIALIZER;
static char *crash_log[CRASH_LOG_LINES];
static int crash_log_next;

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

typedef struct { char *type, *function, *file; int line; } frame;
typedef struct { int count; frame *frames; } stack_trace;

static char **exceptions;
static int exception_count;

void *CrashlyticsStackTrace_Construct(int count)
{
	stack_trace *self = calloc(1, sizeof *self);
	self->count = count;
	self->frames = calloc(count, sizeof(frame));
	return self;
}

void CrashlyticsStackTrace_SetEntry(stack_trace *self, int index, const char *typeName, const char *functionName, const char *fileName, int lineNumber)
{
	frame *f = &self->frames[index];
	f->type = strdup(typeName ? typeName : "");
	f->function = strdup(functionName ? functionName : "");
	f->file = strdup(fileName ? fileName : "");
	f->line = lineNumber;
}

/* The report takes the stack trace: "name: reason", then "  at type.function in file:line" a frame. */
void Crashlytics_RecordCustomException(const char *name, const char *reason, stack_trace *stackTrace)
{
	char *report = NULL;
	size_t size = 0;
	FILE *out = open_memstream(&report, &size);
	fprintf(out, "%s: %s", name ? name : "", reason ? reason : "");
	for (int i = 0; stackTrace && i < stackTrace->count; i++)
	{
		frame *f = &stackTrace->frames[i];
		fprintf(out, "\n  at %s.%s in %s:%d", f->type ? f->type : "", f->function ? f->function : "", f->file ? f->file : "", f->line);
		free(f->type);
		free(f->function);
		free(f->file);
	}
	fclose(out);
	if (stackTrace)
	{
		free(stackTrace->frames);
		free(stackTrace);
	}
	keep(strdup(report));
	pthread_mutex_lock(&crash_lock);
	exceptions = realloc(exceptions, (exception_count + 1) * sizeof *exceptions);
	exceptions[exception_count++] = report;
	pthread_mutex_unlock(&crash_lock);
}

/* A test's own calls: how many exceptions were recorded, and the report of each. */
int CrashlyticsStandIn_GetExceptionCount(void) { return exception_count; }

const char *CrashlyticsStandIn_GetException(int index)
{
	pthread_mutex_lock(&crash_lock);
	const char *report = index >= 0 && index < exception_count ? exceptions[index] : NULL;
	pthread_mutex_unlock(&crash_lock);
	return report;
}
