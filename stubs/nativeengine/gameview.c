/* Stand-in for the native engine's GameView_* functions (GameView.2.cs): a view on the stand-in's
 * 1280x720 screen. Rendering draws nothing: it calls the camera's world back at the start and end
 * of each rendering layer its shown components use, lowest layer first. */
#include <stdlib.h>
#include "nativeengine.h"

typedef struct {
	void *hwnd;
	bool8 main, editor_view, post_process;
} game_view;

game_view *GameView_Construct(void *hwnd, bool8 main, bool8 editorView)
{
	game_view *self = malloc(sizeof(game_view));
	self->hwnd = hwnd;
	self->main = main;
	self->editor_view = editorView;
	self->post_process = 1;
	return self;
}

void GameView_Destruct(game_view *self) { free(self); }

void GameView_GetSize(game_view *self, float *ret)
{
	ret[0] = 1280;
	ret[1] = 720;
}

/* The main view's id is zero, as World.OnBeginRender expects. */
void *GameView_GetViewId(game_view *self) { return self->main ? NULL : self; }

bool8 GameView_GetPostProcessEnabled(game_view *self) { return self->post_process; }
void GameView_SetPostProcessEnabled(game_view *self, bool8 value) { self->post_process = value; }
bool8 GameView_GetIsMainView(game_view *self) { return self->main; }
void GameView_SetIsMainView(game_view *self, bool8 value) { self->main = value; }
bool8 GameView_GetIsEditorView(game_view *self) { return self->editor_view; }
void GameView_SetIsEditorView(game_view *self, bool8 value) { self->editor_view = value; }

void GameView_Render_private(game_view *self, scene_node_component *camera, bool8 drawDebug, bool8 drawEditorOnly)
{
	if (!camera || !camera->node || !camera->node->parent)
		return;
	world *w = camera->node->parent->world;
	int layers[64];
	int count = ne_render_layers(w, layers, 64);
	for (int i = 0; i < count; i++) {
		if (w->begin_render_layer)
			w->begin_render_layer(layers[i]);
		if (w->end_render_layer)
			w->end_render_layer(layers[i]);
	}
}
