/* Stand-in for the native engine's LocalizationComponent_* functions (LocalizationComponent.cs):
 * the device language is read from the machine's locale settings (LC_ALL, LC_MESSAGES, LANG) as a
 * language tag such as "de-DE" or "zh-Hans-CN"; the glue language is kept as set; StringToInt
 * parses a whole decimal int. */
#include <errno.h>
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef struct {
	char device_language[64];
	char *glue_language;
} localization;

/* StrToIntResult_private: a one-byte bool, then the int at its natural alignment. */
typedef struct {
	bool8 success;
	int number;
} str_to_int_result;

localization *LocalizationComponent_Construct(void)
{
	return calloc(1, sizeof(localization));
}

void LocalizationComponent_Destruct(localization *self)
{
	free(self->glue_language);
	free(self);
}

/* "zh_CN.UTF-8" gives "zh-Hans-CN", "zh_TW" "zh-Hant-TW", "de_DE.UTF-8@euro" "de-DE"; no locale,
 * "C" or "POSIX" gives NULL. */
const char *LocalizationComponent_GetDeviceLanguageName(localization *self)
{
	const char *names[] = { "LC_ALL", "LC_MESSAGES", "LANG" };
	const char *locale = NULL;
	for (int i = 0; i < 3 && !locale; i++) {
		locale = getenv(names[i]);
		if (locale && !*locale)
			locale = NULL;
	}
	if (!locale || !strcmp(locale, "C") || !strncmp(locale, "C.", 2) || !strcmp(locale, "POSIX"))
		return NULL;

	char language[16] = "", territory[16] = "";
	size_t n = strcspn(locale, "_.@");
	strncat(language, locale, n < sizeof(language) - 1 ? n : sizeof(language) - 1);
	if (locale[n] == '_') {
		size_t t = strcspn(locale + n + 1, ".@");
		strncat(territory, locale + n + 1, t < sizeof(territory) - 1 ? t : sizeof(territory) - 1);
	}
	const char *script = "";
	if (!strcmp(language, "zh"))
		script = !strcmp(territory, "CN") || !strcmp(territory, "SG") ? "-Hans" : "-Hant";
	strcpy(self->device_language, language);
	strcat(self->device_language, script);
	if (*territory) {
		strcat(self->device_language, "-");
		strcat(self->device_language, territory);
	}
	return self->device_language;
}

void LocalizationComponent_SetGlueLanguage_private(localization *self, const char *language)
{
	free(self->glue_language);
	self->glue_language = strdup(language ? language : "");
}

void LocalizationComponent_StringToInt_private(const char *str, str_to_int_result *ret)
{
	char *end;
	errno = 0;
	long value = str ? strtol(str, &end, 10) : 0;
	ret->success = str && *str && end != str && !*end && !errno && value >= INT_MIN && value <= INT_MAX;
	ret->number = ret->success ? (int)value : 0;
}
