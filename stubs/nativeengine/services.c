/* Stand-in for the native side of the service components (online platform, sign-in): it keeps
 * what it is given and hands the device's anonymous identity, made once per process; it reaches
 * no store, ad network or server itself. */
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
