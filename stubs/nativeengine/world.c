/* Stand-in for the native engine's World_* functions (World.cs): the active camera, root
 * visibility and the render-layer callbacks that GameView_Render_private calls. There are no
 * animations, and world transforms are composed when read, so a frame's updates have nothing to do. */
#include <stdlib.h>
#include "nativeengine.h"

world *World_Construct(void) { return calloc(1, sizeof(world)); }
void World_Destruct(world *self) { free(self); }

void World_SetActiveCamera_private(world *self, void *camera) { self->active_camera = camera; }
void *World_GetActiveCamera(world *self) { return self->active_camera; }

void World_SetRootVisible_private(world *self, game_object *gameObject, bool8 value) { gameObject->node->visible = value; }
bool8 World_IsRootVisible_private(world *self, game_object *gameObject) { return gameObject->node->visible; }

void World_SetRenderLayerHandlerCallbacks(world *self, render_layer_callback onBeginRenderLayerCallback,
	render_layer_callback onEndRenderLayerCallback)
{
	self->begin_render_layer = onBeginRenderLayerCallback;
	self->end_render_layer = onEndRenderLayerCallback;
}

void World_UpdateAnimations_private(world *self, double dt) { }
void World_UpdateTransformations_private(world *self) { }
void World_FlushAnimationCallbacks_private(world *self) { }
