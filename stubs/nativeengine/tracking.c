/* Stand-in for the native side of the tracking hits (TrackingHitsComponent.cs): the launch and
 * resume hits for the marketing site are kept, the last one given back to a test's own call
 * (TrackingHitsStandIn_GetLastHit); nothing is sent. Also the push receiver's launch
 * notifications that the hits component reads. */
#include <stdio.h>
#include <stdlib.h>
#include "nativeengine.h"

static pthread_mutex_t hits_lock = PTHREAD_MUTEX_INITIALIZER;
static char last_hit[2048];

static void hit(const char *kind, const char *gameCode, const char *gameVersion, const char *gameLanguage, int languageIndex, const char *ggi, const char *baseUrl)
{
	pthread_mutex_lock(&hits_lock);
	snprintf(last_hit, sizeof last_hit, "%s %s %s %s %d %s %s", kind, gameCode ? gameCode : "", gameVersion ? gameVersion : "",
		gameLanguage ? gameLanguage : "", languageIndex, ggi ? ggi : "", baseUrl ? baseUrl : "");
	pthread_mutex_unlock(&hits_lock);
}

void TrackingHitsComponent_HitLaunched(const char *gameCode, const char *gameVersion, const char *gameLanguage, int languageIndex, const char *ggi, const char *baseUrl)
{
	hit("launched", gameCode, gameVersion, gameLanguage, languageIndex, ggi, baseUrl);
}

void TrackingHitsComponent_HitResumed(const char *gameCode, const char *gameVersion, const char *gameLanguage, int languageIndex, const char *ggi, const char *baseUrl)
{
	hit("resumed", gameCode, gameVersion, gameLanguage, languageIndex, ggi, baseUrl);
}

void TrackingHitsComponent_Destruct(void *self) { free(self); }

/* A test's own call: "launched" or "resumed", then the hit's values, space-separated. */
const char *TrackingHitsStandIn_GetLastHit(void) { return last_hit; }

/* The push receiver's launch notifications, which the hits component reads when it is made: this
 * process is started by its host, never from a notification, so there are none. */
long long NotificationReceiver_GetLaunchNotificationCount(void *self) { (void)self; return 0; }
