/* Stand-in for the native engine's GameOptionManager_* functions (GameOptionManager.cs): the game
 * options JSON given to InitializeGameOption is kept as read. Each member of its top-level object
 * is an option of its JSON type: a whole number an int, another number a float, true or false a
 * boolean, text a string (nested objects, arrays and nulls are passed over). Names and string
 * values are handed back as malloc'd copies the caller frees. The device has the machine's cores. */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef unsigned char bool8;

enum { OPT_INT, OPT_FLOAT, OPT_BOOL, OPT_STRING, OPT_KINDS };

typedef struct { char *name; char *value; } option;

static option *options[OPT_KINDS];
static int counts[OPT_KINDS];
static bool8 initialized;

static const char *skip_space(const char *p)
{
	while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')
		p++;
	return p;
}

/* A JSON string at p (after its opening quote) into a malloc'd copy; p is left after the closing quote. */
static char *read_string(const char **p)
{
	const char *s = *p;
	char *out = malloc(strlen(s) + 1), *o = out;
	while (*s && *s != '"') {
		if (*s == '\\' && s[1]) {
			s++;
			switch (*s) {
			case 'n': *o++ = '\n'; break;
			case 't': *o++ = '\t'; break;
			case 'r': *o++ = '\r'; break;
			default: *o++ = *s; break;
			}
			s++;
		} else
			*o++ = *s++;
	}
	*o = 0;
	*p = *s ? s + 1 : s;
	return out;
}

/* Passes over a nested object or array, strings within included. */
static const char *skip_nested(const char *p)
{
	int depth = 0;
	do {
		if (*p == '"') {
			p++;
			free(read_string(&p));
			continue;
		}
		if (*p == '{' || *p == '[')
			depth++;
		else if (*p == '}' || *p == ']')
			depth--;
		p++;
	} while (*p && depth > 0);
	return p;
}

static void add_option(int kind, char *name, char *value)
{
	options[kind] = realloc(options[kind], (counts[kind] + 1) * sizeof(option));
	options[kind][counts[kind]].name = name;
	options[kind][counts[kind]].value = value;
	counts[kind]++;
}

static const option *find_option(int kind, const char *name)
{
	for (int i = counts[kind] - 1; i >= 0; i--)
		if (name && strcmp(options[kind][i].name, name) == 0)
			return &options[kind][i];
	return NULL;
}

static char *copy(const char *text)
{
	return text ? strdup(text) : NULL;
}

bool8 GameOptionManager_IsGameOptionEnabled(void) { return 1; }

bool8 GameOptionManager_IsGameOptionInitialized(void) { return initialized; }

void GameOptionManager_InitializeGameOption(const char *json, const char *clientId)
{
	(void)clientId;
	for (int k = 0; k < OPT_KINDS; k++) {
		for (int i = 0; i < counts[k]; i++) {
			free(options[k][i].name);
			free(options[k][i].value);
		}
		counts[k] = 0;
	}
	const char *p = skip_space(json ? json : "");
	if (*p != '{')
		return;
	p = skip_space(p + 1);
	while (*p == '"') {
		p++;
		char *name = read_string(&p);
		p = skip_space(p);
		if (*p == ':')
			p = skip_space(p + 1);
		if (*p == '"') {
			p++;
			add_option(OPT_STRING, name, read_string(&p));
		} else if (strncmp(p, "true", 4) == 0 || strncmp(p, "false", 5) == 0) {
			add_option(OPT_BOOL, name, strdup(*p == 't' ? "1" : "0"));
			p += *p == 't' ? 4 : 5;
		} else if (*p == '-' || (*p >= '0' && *p <= '9')) {
			const char *end = p;
			int whole = 1;
			while (*end && strchr("+-0123456789.eE", *end)) {
				if (strchr(".eE", *end))
					whole = 0;
				end++;
			}
			add_option(whole ? OPT_INT : OPT_FLOAT, name, strndup(p, end - p));
			p = end;
		} else {
			free(name);
			if (*p == '{' || *p == '[')
				p = skip_nested(p);
			else
				while (*p && *p != ',' && *p != '}')
					p++;
		}
		p = skip_space(p);
		if (*p == ',')
			p = skip_space(p + 1);
	}
	initialized = 1;
}

int GameOptionManager_GetIntOptionsCount(void) { return counts[OPT_INT]; }
int GameOptionManager_GetFloatOptionsCount(void) { return counts[OPT_FLOAT]; }
int GameOptionManager_GetBooleanOptionsCount(void) { return counts[OPT_BOOL]; }
int GameOptionManager_GetStringOptionsCount(void) { return counts[OPT_STRING]; }

static char *option_name(int kind, int index)
{
	return index >= 0 && index < counts[kind] ? copy(options[kind][index].name) : NULL;
}

char *GameOptionManager_GetIntOptionName(int index) { return option_name(OPT_INT, index); }
char *GameOptionManager_GetFloatOptionName(int index) { return option_name(OPT_FLOAT, index); }
char *GameOptionManager_GetBooleanOptionName(int index) { return option_name(OPT_BOOL, index); }
char *GameOptionManager_GetStringOptionName(int index) { return option_name(OPT_STRING, index); }

int GameOptionManager_GetOptionInt(const char *pref)
{
	const option *o = find_option(OPT_INT, pref);
	return o ? atoi(o->value) : 0;
}

float GameOptionManager_GetOptionFloat(const char *pref)
{
	const option *o = find_option(OPT_FLOAT, pref);
	return o ? strtof(o->value, NULL) : 0;
}

bool8 GameOptionManager_GetOptionBoolean(const char *pref)
{
	const option *o = find_option(OPT_BOOL, pref);
	return o && o->value[0] == '1';
}

char *GameOptionManager_GetOptionString(const char *pref)
{
	const option *o = find_option(OPT_STRING, pref);
	return copy(o ? o->value : "");
}

int GameOptionManager_GetDeviceCPUNumCores(void)
{
	return (int)sysconf(_SC_NPROCESSORS_ONLN);
}
