/* Stand-in for the lightmap middleware's assignment of baked lightmaps (LightmapComponent.cs,
 * AssignLightmaps): between Begin and End the engine hands each listed mesh part its irradiance
 * and directional textures and its range of lightmap UVs. This renderer draws nothing, so a part
 * keeps nothing of them. */
#include "nativeengine.h"

void LightmapComponent_BeginAssignLightmap_private(void *self, const char *lightmapFilePath) { }

void LightmapComponent_AssignLightmap_private(void *self, void *snc, int renderData, void *irradiance, void *directional, int uvOffset, int uvCount) { }

void LightmapComponent_EndAssignLightmap_private(void *self) { }
