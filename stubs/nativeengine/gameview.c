/* Stand-in for the native engine's GameView_* functions (GameView.Rendering.cs): a view on the stand-in's
 * screen, 1280x720 until the host reports its surface at another size (Screen_SetSize). Rendering
 * draws nothing: it calls the camera's world back at the start and end of each rendering layer its
 * shown components use, lowest layer first. */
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

static int screen_width = 1280, screen_height = 720;

/* Called by the host when its surface changes size. */
void Screen_SetSize(int width, int height)
{
	screen_width = width;
	screen_height = height;
}

void Screen_GetSize(int *width, int *height)
{
	*width = screen_width;
	*height = screen_height;
}

void GameView_GetSize(game_view *self, float *ret)
{
	ret[0] = screen_width;
	ret[1] = screen_height;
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
