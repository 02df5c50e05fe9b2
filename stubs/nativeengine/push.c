/* Stand-in for the native side of the device's push-notification receiver (one per process): it
 * keeps its callbacks and the device token, and a registration for remote notifications hands a
 * device token (made once per process) back through the token callback. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "nativeengine.h"

typedef void (*receiver_token_func)(const char *deviceToken);
typedef void (*receiver_notification_func)(void *notification);
typedef void (*receiver_dismissed_func)(int tag);

static struct {
	receiver_token_func on_token;
	receiver_notification_func on_notification;
	receiver_dismissed_func on_dismissed;
	char *token;
} receiver;

void *NotificationReceiver_GetInstancePtr(void) { return &receiver; }
void NotificationReceiver_SetDeviceTokenReceivedCallback(void *self, receiver_token_func callback) { (void)self; receiver.on_token = callback; }
void NotificationReceiver_SetNotificationReceivedCallback(void *self, receiver_notification_func callback) { (void)self; receiver.on_notification = callback; }
void NotificationReceiver_SetAlertWasDismissedCallback(void *self, receiver_dismissed_func callback) { (void)self; receiver.on_dismissed = callback; }
const char *NotificationReceiver_GetDeviceToken(void *self) { (void)self; return receiver.token; }

void NotificationReceiver_SetDeviceToken(void *self, const char *str)
{
	(void)self;
	free(receiver.token);
	receiver.token = str ? strdup(str) : NULL;
}

void NotificationReceiver_RegisterForRemoteNotifications(void *self)
{
	char token[64];
	if (!receiver.token)
	{
		snprintf(token, sizeof token, "push-token-%d", (int)getpid());
		NotificationReceiver_SetDeviceToken(self, token);
	}
	if (receiver.on_token)
		receiver.on_token(receiver.token);
}
