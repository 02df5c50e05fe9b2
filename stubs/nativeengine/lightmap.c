/* Stand-in for the lightmap middleware's assignment of baked lightmaps (LightmapComponent.cs,
 * AssignLightmaps): between Begin and End the engine hands each listed mesh part its irradiance
 * and directional textures and its range of lightmap UVs. This renderer draws nothing, so a part
 * keeps nothing of them.
 * Also the rest of the lightmap middleware behind LightmapComponent_*, as far as a bake goes before
 * its licence check, which always refuses: the owner, output path, cache folder (the output path's,
 * with ".cache") and the bad-UV switch are kept. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

void LightmapComponent_BeginAssignLightmap_private(void *self, const char *lightmapFilePath) { }

void LightmapComponent_AssignLightmap_private(void *self, void *snc, int renderData, void *irradiance, void *directional, int uvOffset, int uvCount) { }

void LightmapComponent_EndAssignLightmap_private(void *self) { }

typedef struct {
	game_object *owner;
	char *output, *cache;
	bool8 skip_mesh_with_bad_uv;
} lightmapper;

lightmapper *LightmapComponent_Construct(void) { return calloc(1, sizeof(lightmapper)); }

void LightmapComponent_Destruct(lightmapper *self)
{
	free(self->output);
	free(self->cache);
	free(self);
}

void LightmapComponent_SetOwner_private(lightmapper *self, game_object *gameObjectOwner) { self->owner = gameObjectOwner; }

void LightmapComponent_SetOutputFilePath_private(lightmapper *self, const char *outputFilePath)
{
	free(self->output);
	free(self->cache);
	self->output = strdup(outputFilePath ? outputFilePath : "");
	self->cache = malloc(strlen(self->output) + sizeof(".cache"));
	strcpy(self->cache, self->output);
	strcat(self->cache, ".cache");
}

const char *LightmapComponent_GetCacheDirPath(lightmapper *self) { return self->cache ? self->cache : ".cache"; }
void LightmapComponent_ResetPrecompute_private(lightmapper *self) { (void)self; }
bool8 LightmapComponent_ValidateLicense_private(lightmapper *self) { (void)self; return 0; }
bool8 LightmapComponent_GetSkipMeshWithBadUV(lightmapper *self) { return self->skip_mesh_with_bad_uv; }
void LightmapComponent_SetSkipMeshWithBadUV(lightmapper *self, bool8 value) { self->skip_mesh_with_bad_uv = value; }
