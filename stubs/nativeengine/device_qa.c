/* Stand-in for the native side of the device's event dispatcher (DeviceEventDispatcherComponent.cs)
 * and of the QA automation manager (QAAutomationComponent.cs). The dispatcher keeps its callbacks:
 * an e-mail alert stays shown until a test's own call types its text (DeviceEventDispatcherStandIn_
 * EnterText), and a test's own call shows or hides the device keyboard (DeviceEventDispatcherStandIn_
 * Keyboard). The QA manager keeps what the game hands it (method data, sections, downloads, log);
 * a question a test's own call puts (QAAutomationStandIn_Ask) is asked of the game, through its
 * callback, at the next update of a started manager. Nothing is shown or sent. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef void (*keyboard_func)(int screenWidth, int screenHeight, int keyboardX, int keyboardY, int keyboardWidth, int keyboardHeight);
typedef void (*text_alert_func)(const char *text);

typedef struct { keyboard_func on_show, on_hide; text_alert_func on_text; bool8 alert_shown; } dispatcher;

static dispatcher *last_dispatcher;

void *DeviceEventDispatcherComponent_Construct(keyboard_func keyboardWillShow, keyboard_func keyboardWillHide, text_alert_func showTextAlert)
{
	dispatcher *self = calloc(1, sizeof *self);
	self->on_show = keyboardWillShow;
	self->on_hide = keyboardWillHide;
	self->on_text = showTextAlert;
	return last_dispatcher = self;
}

void DeviceEventDispatcherComponent_Destruct(dispatcher *self)
{
	if (last_dispatcher == self)
		last_dispatcher = NULL;
	free(self);
}

void DeviceEventDispatcherComponent_ShowEmailAlert_private(dispatcher *self) { self->alert_shown = 1; }

/* A test's own call: the user types the text into the alert shown; false when none is shown. */
bool8 DeviceEventDispatcherStandIn_EnterText(const char *text)
{
	dispatcher *self = last_dispatcher;
	if (!self || !self->alert_shown)
		return 0;
	self->alert_shown = 0;
	self->on_text(text);
	return 1;
}

/* A test's own call: the device keyboard shows (at the rectangle given) or hides. */
void DeviceEventDispatcherStandIn_Keyboard(bool8 show, int screenWidth, int screenHeight, int x, int y, int width, int height)
{
	if (last_dispatcher)
		(show ? last_dispatcher->on_show : last_dispatcher->on_hide)(screenWidth, screenHeight, x, y, width, height);
}

typedef void (*ask_func)(int instance, const char *methodName);

typedef struct qa {
	int instance, shop_updates, downloads_paused;
	ask_func ask;
	bool8 started, first_load_time_set, download_success;
	char *method_info, *section, *download, *log, *question;
	struct qa *next;
} qa;

static pthread_mutex_t qa_lock = PTHREAD_MUTEX_INITIALIZER;
static qa *qas;

static void keep(char **slot, const char *value)
{
	free(*slot);
	*slot = value ? strdup(value) : NULL;
}

void *QAAutomationComponent_Construct(int instance, ask_func askForInfo)
{
	qa *self = calloc(1, sizeof *self);
	self->instance = instance;
	self->ask = askForInfo;
	pthread_mutex_lock(&qa_lock);
	self->next = qas;
	qas = self;
	pthread_mutex_unlock(&qa_lock);
	return self;
}

void QAAutomationComponent_Destruct(qa *self)
{
	pthread_mutex_lock(&qa_lock);
	for (qa **at = &qas; *at; at = &(*at)->next)
		if (*at == self)
		{
			*at = self->next;
			break;
		}
	pthread_mutex_unlock(&qa_lock);
	free(self->method_info);
	free(self->section);
	free(self->download);
	free(self->log);
	free(self->question);
	free(self);
}

void QAAutomationComponent_StartManager_private(qa *self) { self->started = 1; }

void QAAutomationComponent_UpdateQAAutomation_private(qa *self)
{
	pthread_mutex_lock(&qa_lock);
	char *question = self->started ? self->question : NULL;
	if (question)
		self->question = NULL;
	pthread_mutex_unlock(&qa_lock);
	if (question)
	{
		self->ask(self->instance, question);
		free(question);
	}
}

void QAAutomationComponent_SetMethodInfoData(qa *self, const char *jsonData) { keep(&self->method_info, jsonData); }
void QAAutomationComponent_OnShopUpdated(qa *self) { self->shop_updates++; }
void QAAutomationComponent_SetFirstLoadTime(qa *self) { self->first_load_time_set = 1; }
void QAAutomationComponent_DownloadStarted(qa *self, const char *dlcName, int sizeType, int dlcType) { (void)sizeType; (void)dlcType; keep(&self->download, dlcName); }
void QAAutomationComponent_DownloadEnded(qa *self, const char *dlcName, bool8 success) { keep(&self->download, dlcName); self->download_success = success; }
void QAAutomationComponent_DownloadsPaused(qa *self) { self->downloads_paused = 1; }
void QAAutomationComponent_DownloadsResumed(qa *self) { self->downloads_paused = 0; }
void QAAutomationComponent_EnterSection(qa *self, const char *location) { keep(&self->section, location); }
void QAAutomationComponent_ExitSection(qa *self, const char *location)
{
	if (self->section && location && strcmp(self->section, location) == 0)
		keep(&self->section, NULL);
}
void QAAutomationComponent_AddLogMsg(qa *self, const char *msg) { keep(&self->log, msg); }

/* A test's own calls: the QA tool asks the newest manager for the information a method of the
 * game gives, and reads what the game handed back. */
void QAAutomationStandIn_Ask(const char *methodName)
{
	pthread_mutex_lock(&qa_lock);
	if (qas)
		keep(&qas->question, methodName);
	pthread_mutex_unlock(&qa_lock);
}

const char *QAAutomationStandIn_GetMethodInfoData(void) { return qas ? qas->method_info : NULL; }
