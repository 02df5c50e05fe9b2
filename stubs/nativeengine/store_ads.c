/* Stand-in for the native side of the store and the ad network: it keeps what it is given and
 * calls back when the code expects. The store answers unpaid (a purchase comes back cancelled)
 * and calls the receipt check back at once; only a test's own call to IapStoreStandIn_SetPaid
 * makes it answer paid. The ad network has no ad: every show comes back as an error. The pop-up
 * host, which the store waits for, keeps what it is given and reports each pop-up shown; a test's
 * own call (PopUpsStandIn_Redirect) follows a link of the pop-up shown last. The push service hands a device token
 * on registration and delivers each local notification when its delay is over, unless it was
 * cancelled first; the badge number is kept. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "nativeengine.h"

enum { purchase_ok = 0, purchase_canceled = 2 };
enum { ad_error = 6, ad_check_available = 8 };
enum { ad_banner = 0, ad_interstitial = 1, ad_incentivized = 3 };

typedef void (*purchase_result_func)(int result, const char *additionalData);
typedef void (*app_receipt_check_func)(void);
typedef void (*ad_event_callback)(int instance, int eventType, const char *eventData);

typedef struct { purchase_result_func on_result; char *datacenter, *ecomm_url, *crm_iap_url; } iap_store;
typedef struct { int instance; ad_event_callback on_event; int age; char *gender, *language; } ads;

static iap_store *store;
static bool8 store_paid;
static char *server_time;

static void keep(char **slot, const char *value)
{
	free(*slot);
	*slot = strdup(value ? value : "");
}

void IapStoreStandIn_SetPaid(bool8 paid) { store_paid = paid; }

void *IapStoreComponent_Construct(purchase_result_func onPurchaseResult)
{
	iap_store *self = calloc(1, sizeof *self);
	self->on_result = onPurchaseResult;
	store = self;
	return self;
}

void IapStoreComponent_Destruct(iap_store *self)
{
	if (store == self)
		store = NULL;
	free(self->datacenter);
	free(self->ecomm_url);
	free(self->crm_iap_url);
	free(self);
}

void IapStoreComponent_Init_private(iap_store *self, const char *datacenter, const char *ecommUrl, const char *crmIapUrl)
{
	keep(&self->datacenter, datacenter);
	keep(&self->ecomm_url, ecommUrl);
	keep(&self->crm_iap_url, crmIapUrl);
}

void IapStoreComponent_BuyItem_private(const char *itemId, const char *accessToken)
{
	char data[512];
	(void)accessToken;
	if (!store)
		return;
	snprintf(data, sizeof data, "{\"id\":\"%s\"}", itemId);
	store->on_result(store_paid ? purchase_ok : purchase_canceled, data);
}

void IapStoreComponent_RefreshStore_private(void *iapConfig, const char *accessToken) { (void)iapConfig; (void)accessToken; }
void IapStoreComponent_SetServerTime_private(const char *serverTime) { keep(&server_time, serverTime); }
bool8 IapStoreComponent_HasPendingTransactions_private(void) { return 0; }
bool8 IapStoreComponent_GetLimitationsActive(iap_store *self) { (void)self; return 0; }
bool8 IapStoreComponent_IsInitialized_private(void) { return 1; }

void IapStoreComponent_CheckAppReceipt_private(app_receipt_check_func appReceiptCheck, const char *accessToken)
{
	(void)accessToken;
	appReceiptCheck();
}

void IapStoreComponent_ClearSignatures_private(void) {}
void IapStoreComponent_AddSignature_private(const char *json) { (void)json; }
void IapStoreComponent_SetKey_private(unsigned k0, unsigned k1, unsigned k2, unsigned k3) { (void)k0; (void)k1; (void)k2; (void)k3; }
void IapStoreComponent_ClearIAPGameObject_private(void) {}
void IapStoreComponent_AddIAPGameObject_private(const char *json) { (void)json; }

void *AdsComponent_Construct(int instanceId, ad_event_callback adEventCallback)
{
	ads *self = calloc(1, sizeof *self);
	self->instance = instanceId;
	self->on_event = adEventCallback;
	return self;
}

void AdsComponent_Destruct(ads *self)
{
	free(self->gender);
	free(self->language);
	free(self);
}

static void no_ad(ads *self, int adType, const char *adLocation)
{
	char data[512];
	snprintf(data, sizeof data, "{\"adType\":%d,\"location\":\"%s\",\"errorCode\":1}", adType, adLocation ? adLocation : "");
	self->on_event(self->instance, ad_error, data);
}

void AdsComponent_HideAd(ads *self, int type) { (void)self; (void)type; }
void AdsComponent_Init_private(ads *self, const char *anonymous, const char *datacenter, const char *lang, const char *serviceUrl)
{
	(void)anonymous; (void)datacenter; (void)serviceUrl;
	keep(&self->language, lang);
}
void AdsComponent_InitAdsManager_private(ads *self, const char *priorityOrder, const char *placementId, int age)
{
	(void)priorityOrder; (void)placementId;
	self->age = age;
}
void AdsComponent_Pause_private(ads *self) { (void)self; }
void AdsComponent_Resume_private(ads *self) { (void)self; }
void AdsComponent_SetAge_private(ads *self, int age) { self->age = age; }
void AdsComponent_SetGender_private(ads *self, const char *gender) { keep(&self->gender, gender); }
void AdsComponent_UpdateLanguage_private(ads *self, const char *language) { keep(&self->language, language); }
void AdsComponent_ShowBanner_private(ads *self, const char *adLocation, float xPos, float yPos, int anchor) { (void)xPos; (void)yPos; (void)anchor; no_ad(self, ad_banner, adLocation); }
void AdsComponent_ShowIncentivized_private(ads *self, const char *adLocation) { no_ad(self, ad_incentivized, adLocation); }
void AdsComponent_ShowInterstitial_private(ads *self, const char *adLocation) { no_ad(self, ad_interstitial, adLocation); }

void AdsComponent_CheckAdAvailable_private(ads *self, int type, const char *adLocation)
{
	char data[512];
	(void)type;
	snprintf(data, sizeof data, "{\"location\":\"%s\",\"status\":0}", adLocation ? adLocation : "");
	self->on_event(self->instance, ad_check_available, data);
}

typedef struct { int instance; void *on_redirection, *on_shown, *on_closed, *on_will_not_show; char *language, *popup_id, *popup_json; } popups;

static popups *shown_popup;

void *PopUpsComponent_Construct(int instanceId, void *redirectionCallback, void *shownCallback, void *closedCallback, void *willNotShowCallback)
{
	popups *self = calloc(1, sizeof *self);
	self->instance = instanceId;
	self->on_redirection = redirectionCallback;
	self->on_shown = shownCallback;
	self->on_closed = closedCallback;
	self->on_will_not_show = willNotShowCallback;
	return self;
}

void PopUpsComponent_Destruct(popups *self)
{
	if (shown_popup == self)
		shown_popup = NULL;
	free(self->language);
	free(self->popup_id);
	free(self->popup_json);
	free(self);
}

void PopUpsComponent_Init_private(popups *self, const char *language) { keep(&self->language, language); }
void PopUpsComponent_Update_private(popups *self) { (void)self; }
void PopUpsComponent_SetLanguage_private(popups *self, const char *language) { keep(&self->language, language); }
void PopUpsComponent_HidePopup(popups *self) { keep(&self->popup_id, NULL); }

typedef void (*popup_shown_func)(int instance, bool8 animated);
void PopUpsComponent_ShowPopup_private(popups *self, const char *popupId, const char *json, const char *accessToken)
{
	(void)accessToken;
	keep(&self->popup_id, popupId);
	keep(&self->popup_json, json);
	shown_popup = self;
	((popup_shown_func)self->on_shown)(self->instance, 0);
}

/* A test's own call: the player follows a link of the pop-up shown last. */
typedef void (*popup_redirection_func)(int instance, const char *redirection);
void PopUpsStandIn_Redirect(const char *redirection)
{
	if (shown_popup)
		((popup_redirection_func)shown_popup->on_redirection)(shown_popup->instance, redirection);
}

enum { notification_local = 1 };

typedef void (*device_token_func)(int instance, const char *deviceToken);
typedef void (*notification_received_func)(int instance, void *notification);
typedef void (*alert_dismissed_func)(int instance, int tag);

typedef struct { int type; char *text, *user_data; bool8 was_app_launched, was_in_background; } marshalled_notification;

typedef struct {
	int instance, badge;
	device_token_func on_token;
	notification_received_func on_notification;
	alert_dismissed_func on_dismissed;
} notifications;

/* A local notification waiting for its delay, until delivered or cancelled. */
typedef struct scheduled {
	notifications *owner;
	int delay_seconds;
	bool8 cancelled;
	char *type, *message, *user_data;
	struct scheduled *next;
} scheduled;

static pthread_mutex_t notifications_lock = PTHREAD_MUTEX_INITIALIZER;
static scheduled *pending;

void *MarshalledNotification_NewNative(void) { return calloc(1, sizeof(marshalled_notification)); }
void *MarshalledNotification_Construct(void) { return MarshalledNotification_NewNative(); }
void *MarshalledNotification_GetNativePtr(marshalled_notification *self) { return self; }

void MarshalledNotification_DestroyNative(marshalled_notification *self)
{
	free(self->text);
	free(self->user_data);
	free(self);
}

void MarshalledNotification_Destruct(marshalled_notification *self) { MarshalledNotification_DestroyNative(self); }
int MarshalledNotification_GetType(marshalled_notification *self) { return self->type; }
void MarshalledNotification_SetType(marshalled_notification *self, int value) { self->type = value; }
const char *MarshalledNotification_GetText(marshalled_notification *self) { return self->text; }
void MarshalledNotification_SetText(marshalled_notification *self, const char *value) { keep(&self->text, value); }
const char *MarshalledNotification_GetUserData(marshalled_notification *self) { return self->user_data; }
void MarshalledNotification_SetUserData(marshalled_notification *self, const char *value) { keep(&self->user_data, value); }
bool8 MarshalledNotification_GetWasAppLaunchedFromNotification(marshalled_notification *self) { return self->was_app_launched; }
void MarshalledNotification_SetWasAppLaunchedFromNotification(marshalled_notification *self, bool8 value) { self->was_app_launched = value; }
bool8 MarshalledNotification_GetWasInBackground(marshalled_notification *self) { return self->was_in_background; }
void MarshalledNotification_SetWasInBackground(marshalled_notification *self, bool8 value) { self->was_in_background = value; }

static void free_scheduled(scheduled *entry)
{
	free(entry->type);
	free(entry->message);
	free(entry->user_data);
	free(entry);
}

/* Cancels the owner's entries of that type (all of them when type is NULL); the thread waiting
 * for each entry's delay frees it. */
static void unschedule(notifications *owner, const char *type)
{
	scheduled **link = &pending;
	while (*link)
	{
		scheduled *entry = *link;
		if (entry->owner == owner && (!type || !strcmp(entry->type, type)))
		{
			*link = entry->next;
			entry->cancelled = 1;
		}
		else
			link = &entry->next;
	}
}

static void *deliver(void *arg)
{
	scheduled *entry = arg, **link;
	bool8 due;
	sleep(entry->delay_seconds);
	pthread_mutex_lock(&notifications_lock);
	due = !entry->cancelled;
	for (link = &pending; due && *link; link = &(*link)->next)
		if (*link == entry)
		{
			*link = entry->next;
			break;
		}
	pthread_mutex_unlock(&notifications_lock);
	if (due)
	{
		marshalled_notification *notification = MarshalledNotification_NewNative();
		notification->type = notification_local;
		keep(&notification->text, entry->message);
		keep(&notification->user_data, entry->user_data);
		entry->owner->on_notification(entry->owner->instance, notification);
		MarshalledNotification_DestroyNative(notification);
	}
	free_scheduled(entry);
	return NULL;
}

void *NotificationComponent_Construct(int instance_ID, device_token_func deviceTokenReceived, notification_received_func notificationReceived, alert_dismissed_func alertWasDismissedFunc)
{
	notifications *self = calloc(1, sizeof *self);
	self->instance = instance_ID;
	self->on_token = deviceTokenReceived;
	self->on_notification = notificationReceived;
	self->on_dismissed = alertWasDismissedFunc;
	return self;
}

void NotificationComponent_Destruct(notifications *self)
{
	pthread_mutex_lock(&notifications_lock);
	unschedule(self, NULL);
	pthread_mutex_unlock(&notifications_lock);
	free(self);
}

void NotificationComponent_Init_private(notifications *self) { (void)self; }
void NotificationComponent_SetNotificationIconBadgeNumber(notifications *self, int iconBadgeNumber) { self->badge = iconBadgeNumber; }

void NotificationComponent_ScheduleLocalNotification_private(notifications *self, int delaySeconds, const char *type, const char *message, const char *action, int iconBadgeNumber, const char *soundFileName, const char *userData)
{
	pthread_t thread;
	scheduled *entry = calloc(1, sizeof *entry);
	(void)action; (void)iconBadgeNumber; (void)soundFileName;
	entry->owner = self;
	entry->delay_seconds = delaySeconds > 0 ? delaySeconds : 0;
	keep(&entry->type, type);
	keep(&entry->message, message);
	keep(&entry->user_data, userData);
	pthread_mutex_lock(&notifications_lock);
	entry->next = pending;
	pending = entry;
	pthread_mutex_unlock(&notifications_lock);
	pthread_create(&thread, NULL, deliver, entry);
	pthread_detach(thread);
}

void NotificationComponent_CancellAllLocalNotifications(notifications *self)
{
	pthread_mutex_lock(&notifications_lock);
	unschedule(self, NULL);
	pthread_mutex_unlock(&notifications_lock);
}

void NotificationComponent_CancelLocalNotification(notifications *self, const char *type)
{
	pthread_mutex_lock(&notifications_lock);
	unschedule(self, type ? type : "");
	pthread_mutex_unlock(&notifications_lock);
}

void NotificationComponent_RegisterForRemoteNotifications_private(notifications *self)
{
	char token[64];
	snprintf(token, sizeof token, "device-token-%d", self->instance);
	self->on_token(self->instance, token);
}

void NotificationComponent_UnregisterForRemoteNotifications_private(notifications *self) { (void)self; }
