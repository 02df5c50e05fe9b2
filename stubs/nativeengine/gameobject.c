/* Stand-in for the native engine's scene nodes and the GameObject_* functions of GameObject.cs:
 * each game object keeps its local position, rotation and scale on its node, and its world
 * transform is composed through the parent chain when asked for. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

pthread_mutex_t ne_graph_lock = PTHREAD_MUTEX_INITIALIZER;

static quat quat_mul(quat a, quat b)
{
	quat r = {
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z };
	return r;
}

static quat quat_inverse(quat q)
{
	float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
	quat r = { -q.x / n, -q.y / n, -q.z / n, q.w / n };
	return r;
}

static vec3 cross(vec3 a, vec3 b)
{
	vec3 r = { a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x };
	return r;
}

static vec3 rotate(quat q, vec3 v)
{
	vec3 u = { q.x, q.y, q.z };
	vec3 t = cross(u, v);
	t.x *= 2; t.y *= 2; t.z *= 2;
	vec3 ut = cross(u, t);
	vec3 r = { v.x + q.w * t.x + ut.x, v.y + q.w * t.y + ut.y, v.z + q.w * t.z + ut.z };
	return r;
}

static vec3 mul3(vec3 a, vec3 b) { vec3 r = { a.x * b.x, a.y * b.y, a.z * b.z }; return r; }
static vec3 div3(vec3 a, vec3 b) { vec3 r = { a.x / b.x, a.y / b.y, a.z / b.z }; return r; }

node *ne_node_new(void)
{
	node *n = calloc(1, sizeof(node));
	n->scale.x = n->scale.y = n->scale.z = 1;
	n->rotation.w = 1;
	n->enabled = n->visible = 1;
	n->user_data = calloc(1, sizeof(scene_node_user_data));
	return n;
}

static void unlink_from_parent(node *n)
{
	if (!n->parent)
		return;
	node **link = &n->parent->first_child;
	while (*link != n)
		link = &(*link)->next_sibling;
	*link = n->next_sibling;
	n->parent = NULL;
	n->next_sibling = NULL;
}

void ne_node_set_parent(node *n, node *parent)
{
	pthread_mutex_lock(&ne_graph_lock);
	unlink_from_parent(n);
	if (parent) {
		n->parent = parent;
		n->next_sibling = parent->first_child;
		parent->first_child = n;
	}
	pthread_mutex_unlock(&ne_graph_lock);
}

/* Children of a freed node are left without a parent; their local transforms stay. */
void ne_node_free(node *n)
{
	pthread_mutex_lock(&ne_graph_lock);
	unlink_from_parent(n);
	while (n->first_child)
		unlink_from_parent(n->first_child);
	pthread_mutex_unlock(&ne_graph_lock);
	free(n->name);
	free(n->uid);
	free(n->user_data);
	free(n);
}

void ne_world_transform(const node *n, vec3 *position, quat *rotation, vec3 *scale)
{
	vec3 p = n->position, s = n->scale;
	quat r = n->rotation;
	if (n->parent) {
		vec3 pp, ps;
		quat pr;
		ne_world_transform(n->parent, &pp, &pr, &ps);
		p = rotate(pr, mul3(ps, p));
		p.x += pp.x; p.y += pp.y; p.z += pp.z;
		r = quat_mul(pr, r);
		s = mul3(ps, s);
	}
	if (position) *position = p;
	if (rotation) *rotation = r;
	if (scale) *scale = s;
}

/* A node is shown when it and every node above it are enabled and visible. */
int ne_node_shown(const node *n)
{
	for (; n; n = n->parent)
		if (!n->enabled || !n->visible)
			return 0;
	return 1;
}

static vec3 world_to_object(const node *n, vec3 v)
{
	vec3 p, s;
	quat r;
	ne_world_transform(n, &p, &r, &s);
	vec3 d = { v.x - p.x, v.y - p.y, v.z - p.z };
	return div3(rotate(quat_inverse(r), d), s);
}

static vec3 object_to_world(const node *n, vec3 v)
{
	vec3 p, s;
	quat r;
	ne_world_transform(n, &p, &r, &s);
	vec3 w = rotate(r, mul3(s, v));
	w.x += p.x; w.y += p.y; w.z += p.z;
	return w;
}

game_object *GameObject_Construct(void)
{
	game_object *self = malloc(sizeof(game_object));
	self->node = ne_node_new();
	return self;
}

void GameObject_Destruct(game_object *self)
{
	ne_node_free(self->node);
	free(self);
}

void GameObject_BindToNewSceneNode_private(game_object *self, world *w)
{
	self->node->world = w;
}

scene_node_user_data *GameObject_GetSceneNodeUserData_private(game_object *self)
{
	return self->node->user_data;
}

void GameObject_OnNameChanged_private(game_object *self, const char *name)
{
	free(self->node->name);
	self->node->name = strdup(name ? name : "");
}

/* The node's id, as an imported scene names it; none until one is set. */
const char *GameObject_GetNodeId(game_object *self) { return self->node->uid; }

void GameObject_SetNodeId(game_object *self, const char *uid)
{
	free(self->node->uid);
	self->node->uid = uid ? strdup(uid) : NULL;
}

const char *GameObject_GetNodeNameId(game_object *self) { return self->node->name; }

/* The node keeps its local transform under its new parent. */
void GameObject_OnParentChanged_private(game_object *self, game_object *newParent)
{
	ne_node_set_parent(self->node, newParent ? newParent->node : NULL);
}

void GameObject_SetEnabled_private(game_object *self, bool8 value) { self->node->enabled = value; }
bool8 GameObject_IsEnabled_private(game_object *self) { return self->node->enabled; }

void GameObject_SetLocalPosition_private(game_object *self, const vec3 *value) { self->node->position = *value; }
void GameObject_GetLocalPosition_private(game_object *self, vec3 *ret) { *ret = self->node->position; }
void GameObject_SetLocalRotation_private(game_object *self, const quat *value) { self->node->rotation = *value; }
void GameObject_GetLocalRotation_private(game_object *self, quat *ret) { *ret = self->node->rotation; }
void GameObject_SetLocalScale_private(game_object *self, const vec3 *value) { self->node->scale = *value; }
void GameObject_GetLocalScale_private(game_object *self, vec3 *ret) { *ret = self->node->scale; }

void GameObject_GetWorldPosition_private(game_object *self, vec3 *ret) { ne_world_transform(self->node, ret, NULL, NULL); }
void GameObject_GetWorldRotation_private(game_object *self, quat *ret) { ne_world_transform(self->node, NULL, ret, NULL); }
void GameObject_GetWorldScale_private(game_object *self, vec3 *ret) { ne_world_transform(self->node, NULL, NULL, ret); }

void GameObject_SetWorldPosition_private(game_object *self, const vec3 *value)
{
	node *n = self->node;
	n->position = n->parent ? world_to_object(n->parent, *value) : *value;
}

void GameObject_SetWorldRotation_private(game_object *self, const quat *value)
{
	node *n = self->node;
	quat r;
	if (!n->parent) {
		n->rotation = *value;
		return;
	}
	ne_world_transform(n->parent, NULL, &r, NULL);
	n->rotation = quat_mul(quat_inverse(r), *value);
}

void GameObject_SetWorldScale_private(game_object *self, const vec3 *value)
{
	node *n = self->node;
	vec3 s;
	if (!n->parent) {
		n->scale = *value;
		return;
	}
	ne_world_transform(n->parent, NULL, NULL, &s);
	n->scale = div3(*value, s);
}

void GameObject_ObjectToWorld(game_object *self, const vec3 *vector3, vec3 *ret) { *ret = object_to_world(self->node, *vector3); }
void GameObject_WorldToObject(game_object *self, const vec3 *vector3, vec3 *ret) { *ret = world_to_object(self->node, *vector3); }

void GameObject_RotateObjectToWorld(game_object *self, const vec3 *vector3, vec3 *ret)
{
	quat r;
	ne_world_transform(self->node, NULL, &r, NULL);
	*ret = rotate(r, *vector3);
}

void GameObject_RotateWorldToObject(game_object *self, const vec3 *vector3, vec3 *ret)
{
	quat r;
	ne_world_transform(self->node, NULL, &r, NULL);
	*ret = rotate(quat_inverse(r), *vector3);
}
