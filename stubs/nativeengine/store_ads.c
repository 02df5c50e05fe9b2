/* Stand-in for the native side of the store and the ad network: it keeps what it is given and
 * calls back when the code expects. The store answers unpaid (a purchase comes back cancelled)
 * and calls the receipt check back at once; only a test's own call to IapStoreStandIn_SetPaid
 * makes it answer paid. The ad network has no ad: every show comes back as an error. The pop-up
 * host, which the store waits for, keeps what it is given. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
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
	free(self->language);
	free(self->popup_id);
	free(self->popup_json);
	free(self);
}

void PopUpsComponent_Init_private(popups *self, const char *language) { keep(&self->language, language); }
void PopUpsComponent_Update_private(popups *self) { (void)self; }
void PopUpsComponent_SetLanguage_private(popups *self, const char *language) { keep(&self->language, language); }
void PopUpsComponent_HidePopup(popups *self) { keep(&self->popup_id, NULL); }

void PopUpsComponent_ShowPopup_private(popups *self, const char *popupId, const char *json, const char *accessToken)
{
	(void)accessToken;
	keep(&self->popup_id, popupId);
	keep(&self->popup_json, json);
}
