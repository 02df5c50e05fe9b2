/* Stand-in for the native engine behind DllImport("nativeengine"): the types its C files share.
 * Handles are pointers to the structs below; Vector3 is three floats, Quaternion four (x, y, z, w),
 * bools one byte, strings ANSI, all functions Cdecl. It draws nothing. */
#ifndef NATIVEENGINE_H
#define NATIVEENGINE_H

#include <pthread.h>

typedef unsigned char bool8;
typedef struct { float x, y, z; } vec3;
typedef struct { float x, y, z, w; } quat;
typedef void (*render_layer_callback)(int renderLayer);

/* What a scene node keeps for the engine beside its transform (its render layers and cull mode). */
typedef struct { int render_layers; int cull_mode; } scene_node_user_data;

/* A scene node: a game object's, or one a scene-node component hangs under its game object. */
typedef struct node {
	vec3 position, scale;
	quat rotation;
	struct node *parent, *first_child, *next_sibling;
	struct world *world;
	char *name, *uid;
	bool8 enabled, visible;
	scene_node_user_data *user_data;
} node;

/* A game object's handle: the scene node it is bound to. */
typedef struct { node *node; } game_object;

/* A scene-node component's node hangs under its game object's node, so it is in that world. */
typedef struct scene_node_component {
	node *node;
	game_object *owner;
	struct scene_node_component *next;
	bool8 active, mesh;
	int rendering_layer;
} scene_node_component;

/* A camera's settings (rendering.c): FOV in radians (horizontal or vertical by fov_mode), the
 * orthogonal size while an isometric view is on, and the frustum corners last asked for. */
typedef struct {
	scene_node_component base;
	float fov, near_plane, far_plane, aspect, magnification, saved_fov, ortho_w, ortho_h;
	int fov_mode;
	bool8 clear, orthogonal, isometric;
	float clear_color[4], offset[2];
	vec3 frustum[8];
} camera_component;

typedef struct world {
	void *active_camera;
	render_layer_callback begin_render_layer, end_render_layer;
} world;

/* Guards the links between nodes, components and worlds: the loading pool builds objects while
 * the game application thread runs frames. */
#pragma GCC visibility push(hidden)
extern pthread_mutex_t ne_graph_lock;

node *ne_node_new(void);
void ne_node_free(node *n);
void ne_node_set_parent(node *n, node *parent);
void ne_world_transform(const node *n, vec3 *position, quat *rotation, vec3 *scale);
int ne_node_shown(const node *n);
int ne_render_layers(const world *w, int *layers, int max);
void ne_camera_init(camera_component *c);
scene_node_component *ne_component_add(scene_node_component *self);
scene_node_component *ne_component_of(const node *n);
int ne_mesh_world_triangles(const node *n, vec3 **triangles);
#pragma GCC visibility pop

#endif
