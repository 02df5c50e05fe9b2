/* Stand-in for the native engine's SyslogLogger_* functions (SyslogLogger.cs): each line goes to
 * the system log through syslog(3) at the priority it is given (0 emergency to 7 debug). */
#include <stdlib.h>
#include <syslog.h>

typedef struct { int priority_mask; } syslog_logger;

syslog_logger *SyslogLogger_Construct(void)
{
	openlog("ixtarex", LOG_PID, LOG_USER);
	return calloc(1, sizeof(syslog_logger));
}

void SyslogLogger_Destruct(syslog_logger *self) { free(self); }

void SyslogLogger_Syslog(syslog_logger *self, int priority, const char *log)
{
	syslog(priority & 7, "%s", log ? log : "");
}
