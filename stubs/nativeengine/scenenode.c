/* Stand-in for the native engine's SceneNodeComponent_* functions (SceneNodeComponent.cs) and
 * CameraComponent_Construct (CameraComponent.Native.cs): a component's own scene node under its game
 * object's node, its rendering layer, and whether it is active. */
#include <stdlib.h>
#include "nativeengine.h"

static scene_node_component *components;

scene_node_component *ne_component_add(scene_node_component *self)
{
	pthread_mutex_lock(&ne_graph_lock);
	self->next = components;
	components = self;
	pthread_mutex_unlock(&ne_graph_lock);
	return self;
}

/* The component bound to node n; NULL when none is. */
scene_node_component *ne_component_of(const node *n)
{
	pthread_mutex_lock(&ne_graph_lock);
	scene_node_component *c = components;
	while (c && c->node != n)
		c = c->next;
	pthread_mutex_unlock(&ne_graph_lock);
	return c;
}

scene_node_component *SceneNodeComponent_Construct(void)
{
	return ne_component_add(calloc(1, sizeof(scene_node_component)));
}

camera_component *CameraComponent_Construct(void)
{
	camera_component *self = calloc(1, sizeof(camera_component));
	ne_camera_init(self);
	return (camera_component *)ne_component_add(&self->base);
}

void SceneNodeComponent_Destruct(scene_node_component *self)
{
	pthread_mutex_lock(&ne_graph_lock);
	scene_node_component **link = &components;
	while (*link != self)
		link = &(*link)->next;
	*link = self->next;
	pthread_mutex_unlock(&ne_graph_lock);
	if (self->node)
		ne_node_free(self->node);
	free(self);
}

void SceneNodeComponent_SetOwner_private(scene_node_component *self, game_object *gameObjectOwner)
{
	self->owner = gameObjectOwner;
}

void SceneNodeComponent_BindToNewSceneNode_private(scene_node_component *self, game_object *gameObject)
{
	if (self->node)
		ne_node_free(self->node);
	self->node = ne_node_new();
	ne_node_set_parent(self->node, gameObject->node);
}

node *SceneNodeComponent_GetSceneNode_private(scene_node_component *self) { return self->node; }

scene_node_user_data *SceneNodeComponent_GetUserData_private(scene_node_component *self)
{
	return self->node ? self->node->user_data : NULL;
}

void SceneNodeComponent_Activate_private(scene_node_component *self) { self->active = 1; }
void SceneNodeComponent_Deactivate_private(scene_node_component *self) { self->active = 0; }
void SceneNodeComponent_SetRenderingLayer(scene_node_component *self, int value) { self->rendering_layer = value; }
int SceneNodeComponent_GetRenderingLayer(scene_node_component *self) { return self->rendering_layer; }

static int compare_ints(const void *a, const void *b)
{
	return (*(const int *)a > *(const int *)b) - (*(const int *)a < *(const int *)b);
}

/* The distinct rendering layers of the active, shown components in world w, in ascending order. */
int ne_render_layers(const world *w, int *layers, int max)
{
	int count = 0;
	pthread_mutex_lock(&ne_graph_lock);
	for (scene_node_component *c = components; c && count < max; c = c->next) {
		if (!c->active || !c->node || !c->node->parent || c->node->parent->world != w || !ne_node_shown(c->node))
			continue;
		int i = 0;
		while (i < count && layers[i] != c->rendering_layer)
			i++;
		if (i == count)
			layers[count++] = c->rendering_layer;
	}
	pthread_mutex_unlock(&ne_graph_lock);
	qsort(layers, count, sizeof(int), compare_ints);
	return count;
}
