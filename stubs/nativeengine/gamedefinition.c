/* Stand-in for the native engine's GameDefinitionComponent_* functions (GameDefinitionComponent.cs):
 * the glue identity strings, kept as set; the game code is the ClientID's second ':' field. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef struct {
	char *version, *revision, *client_id, *bundle_id, *game_code;
} game_definition;

static void set(char **field, const char *value)
{
	free(*field);
	*field = strdup(value ? value : "");
}

game_definition *GameDefinitionComponent_Construct(void)
{
	game_definition *self = calloc(1, sizeof(game_definition));
	set(&self->version, "");
	set(&self->revision, "");
	set(&self->client_id, "");
	set(&self->bundle_id, "");
	set(&self->game_code, "");
	return self;
}

void GameDefinitionComponent_Destruct(game_definition *self)
{
	free(self->version);
	free(self->revision);
	free(self->client_id);
	free(self->bundle_id);
	free(self->game_code);
	free(self);
}

const char *GameDefinitionComponent_GetVersion(game_definition *self) { return self->version; }
void GameDefinitionComponent_SetVersion(game_definition *self, const char *value) { set(&self->version, value); }
const char *GameDefinitionComponent_GetRevision(game_definition *self) { return self->revision; }
void GameDefinitionComponent_SetRevision(game_definition *self, const char *value) { set(&self->revision, value); }
const char *GameDefinitionComponent_GetBundleId(game_definition *self) { return self->bundle_id; }
void GameDefinitionComponent_SetBundleId(game_definition *self, const char *value) { set(&self->bundle_id, value); }
const char *GameDefinitionComponent_GetClientID(game_definition *self) { return self->client_id; }

void GameDefinitionComponent_SetClientID(game_definition *self, const char *value)
{
	set(&self->client_id, value);
	const char *start = strchr(self->client_id, ':');
	start = start ? start + 1 : "";
	free(self->game_code);
	self->game_code = strndup(start, strcspn(start, ":"));
}

const char *GameDefinitionComponent_GetGameCode(game_definition *self) { return self->game_code; }
