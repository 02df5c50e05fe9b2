/* Stand-in for the native side of the service components (online platform, sign-in, the social
 * network's friends): it keeps what it is given, hands the device's anonymous identity, made once
 * per process, and calls back when the code expects; it reaches no store, ad network or server. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <time.h>
#include <unistd.h>
#include "nativeengine.h"

static pthread_mutex_t services_lock = PTHREAD_MUTEX_INITIALIZER;
static char *datacenter, *datacenter_country, *eve_config;
static char anonymous_username[33], anonymous_password[33], device_info[512];

static void keep(char **slot, const char *value)
{
	pthread_mutex_lock(&services_lock);
	free(*slot);
	*slot = strdup(value ? value : "");
	pthread_mutex_unlock(&services_lock);
}

void OnlinePlatformComponent_Init_private(const char *dc, const char *dcCountry, const char *eveConfig)
{
	keep(&datacenter, dc);
	keep(&datacenter_country, dcCountry);
	keep(&eve_config, eveConfig);
}

void OnlinePlatformComponent_Destruct(void *self)
{
	(void)self;
}

/* The device's anonymous account: a random name and password, made the first time one is asked. */
static void make_identity(void)
{
	pthread_mutex_lock(&services_lock);
	if (!anonymous_username[0]) {
		unsigned seed = (unsigned)time(NULL) ^ (unsigned)getpid();
		for (int i = 0; i < 32; i++) {
			anonymous_username[i] = "0123456789abcdef"[rand_r(&seed) % 16];
			anonymous_password[i] = "0123456789abcdef"[rand_r(&seed) % 16];
		}
		struct utsname host;
		uname(&host);
		snprintf(device_info, sizeof device_info,
			"{\"model\":\"%s\",\"firmware\":\"%s %s\",\"carrier\":\"\",\"country\":\"\",\"language\":\"en\",\"gldid\":\"%s\",\"width\":0,\"height\":0}",
			host.machine, host.sysname, host.release, anonymous_username);
	}
	pthread_mutex_unlock(&services_lock);
}

const char *AuthenticationComponent_GetAnonymousUsername(void *self) { (void)self; make_identity(); return anonymous_username; }
const char *AuthenticationComponent_GetAnonymousPassword(void *self) { (void)self; make_identity(); return anonymous_password; }
const char *AuthenticationComponent_GetAnonymousCredentialType(void *self) { (void)self; return "anonymous"; }
const char *AuthenticationComponent_GetDeviceInfo_private(void *self) { (void)self; make_identity(); return device_info; }
const char *AuthenticationComponent_GetGDID_private(void *self) { (void)self; make_identity(); return anonymous_username; }
void AuthenticationComponent_Destruct(void *self) { (void)self; }

/* The social network's friend list: each component's game requests are counted; once the network
 * has taken a request, the friend list is ready and the component's callback says so. */
typedef void (*friend_list_ready_callback)(int instance);
typedef struct { int instance; friend_list_ready_callback ready; int game_requests; } friends_component;

void *FriendsComponent_Construct(int instance, friend_list_ready_callback onFriendListReady)
{
	friends_component *self = calloc(1, sizeof *self);
	self->instance = instance;
	self->ready = onFriendListReady;
	return self;
}

void FriendsComponent_Destruct(void *self)
{
	free(self);
}

void FriendsComponent_SendFacebookGameRequest(void *handle)
{
	friends_component *self = handle;
	self->game_requests++;
	if (self->ready)
		self->ready(self->instance);
}

/* The CRM's native side keeps the last configuration it was handed (with its ads and banners
 * flags) and the datacenter. */
typedef struct { int instance; char *config, *datacenter, *datacenter_country; bool8 has_ads, has_banners; } crm_component;
static char *crm_json;

void *CRMComponent_Construct(int instance)
{
	crm_component *self = calloc(1, sizeof *self);
	self->instance = instance;
	return self;
}

void CRMComponent_Destruct(void *handle)
{
	crm_component *self = handle;
	free(self->config);
	free(self->datacenter);
	free(self->datacenter_country);
	free(self);
}

void CRMComponent_SetCRMConfig_private(void *handle, const char *config, bool8 hasAds, bool8 hasBanners)
{
	crm_component *self = handle;
	keep(&self->config, config);
	keep(&crm_json, config);
	self->has_ads = hasAds;
	self->has_banners = hasBanners;
}

const char *CRMComponent_GetJson(void) { return crm_json ? crm_json : ""; }

void CRMComponent_SetDataCenter(void *handle, const char *name, const char *country)
{
	crm_component *self = handle;
	keep(&self->datacenter, name);
	keep(&self->datacenter_country, country);
}

const char *CRMComponent_GetDataCenter(void *handle)
{
	crm_component *self = handle;
	return self->datacenter ? self->datacenter : "";
}

