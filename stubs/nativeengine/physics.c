/* Stand-in for the physics engine behind PhysicsComponent_* (PhysicsComponent.cs) and the bodies of
 * the physics-object stand-in (stubs/engine/Physics.cs): each body is a box of given half extents
 * on a collision layer, placed by its scene node's world transform. Queries answer from those boxes
 * and the collision filter last set; materials are kept by id. Nothing is simulated.
 * Also the legacy mesh colliders behind LegacyMeshColliderComponent_*: a line is tested against the
 * drawn triangles of the mesh bound to the collider's node, where they are in the world. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef struct body {
	scene_node_component *component;
	vec3 half;
	int layer, material;
	struct body *next;
} body;

typedef struct material {
	int id;
	float color[4];
	struct material *next;
} material;

typedef struct {
	bool8 multithreaded;
	int filter[32], layer_count;
	int system_groups;
	material *materials;
} physics;

typedef struct { vec3 start, end; } line3;

static body *bodies;

static vec3 sub(vec3 a, vec3 b) { return (vec3){ a.x - b.x, a.y - b.y, a.z - b.z }; }
static vec3 add(vec3 a, vec3 b) { return (vec3){ a.x + b.x, a.y + b.y, a.z + b.z }; }
static vec3 scale(vec3 a, float s) { return (vec3){ a.x * s, a.y * s, a.z * s }; }
static float dot(vec3 a, vec3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static float get(vec3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

static vec3 rotate(quat q, vec3 v)
{
	vec3 u = { q.x, q.y, q.z };
	vec3 t = { 2 * (u.y * v.z - u.z * v.y), 2 * (u.z * v.x - u.x * v.z), 2 * (u.x * v.y - u.y * v.x) };
	vec3 c = { u.y * t.z - u.z * t.y, u.z * t.x - u.x * t.z, u.x * t.y - u.y * t.x };
	return add(add(v, scale(t, q.w)), c);
}

/* A body's box in the world: its centre, rotation and scaled half extents. */
typedef struct { vec3 center, half; quat rotation; } box;

static box world_box(const body *b)
{
	box x;
	vec3 s;
	ne_world_transform(b->component->node, &x.center, &x.rotation, &s);
	x.half = (vec3){ fabsf(b->half.x * s.x), fabsf(b->half.y * s.y), fabsf(b->half.z * s.z) };
	return x;
}

static vec3 to_local(const box *x, vec3 v)
{
	quat inv = { -x->rotation.x, -x->rotation.y, -x->rotation.z, x->rotation.w };
	return rotate(inv, sub(v, x->center));
}

/* The half extents of the axis-aligned box around a world box. */
static vec3 aabb_half(const box *x)
{
	vec3 h = { 0, 0, 0 };
	vec3 axes[3] = { { x->half.x, 0, 0 }, { 0, x->half.y, 0 }, { 0, 0, x->half.z } };
	for (int i = 0; i < 3; i++) {
		vec3 a = rotate(x->rotation, axes[i]);
		h.x += fabsf(a.x); h.y += fabsf(a.y); h.z += fabsf(a.z);
	}
	return h;
}

/* A body takes part while its component is active and its node and those above it are enabled
 * (shown or not: a headless world shows nothing). */
static int live(const body *b)
{
	if (!b->component->active)
		return 0;
	for (const node *n = b->component->node; n; n = n->parent)
		if (!n->enabled)
			return 0;
	return b->component->node != NULL;
}

/* Where the segment from a to b (world) first enters the box grown by grow on each side, as the
 * fraction along it, with the world normal of the face hit; -1 when it misses. */
static float segment_hits(const box *x, vec3 grow, vec3 a, vec3 b, vec3 *normal)
{
	vec3 la = to_local(x, a), d = sub(to_local(x, b), la);
	vec3 h = add(x->half, grow);
	float enter = 0, leave = 1;
	int axis = -1;
	float sign = 0;
	for (int i = 0; i < 3; i++) {
		float o = get(la, i), di = get(d, i), e = get(h, i);
		if (di == 0) {
			if (o < -e || o > e)
				return -1;
			continue;
		}
		float t0 = (-e - o) / di, t1 = (e - o) / di, s = -1;
		if (t0 > t1) {
			float t = t0; t0 = t1; t1 = t; s = 1;
		}
		if (t0 > enter) {
			enter = t0; axis = i; sign = s;
		}
		if (t1 < leave)
			leave = t1;
		if (enter > leave)
			return -1;
	}
	vec3 n = { 0, 0, 0 };
	if (axis < 0) /* the segment starts inside: the normal faces back along it */
		n = scale(d, -1 / sqrtf(dot(d, d) > 0 ? dot(d, d) : 1));
	else if (axis == 0) n.x = sign;
	else if (axis == 1) n.y = sign;
	else n.z = sign;
	*normal = rotate(x->rotation, n);
	return enter;
}

static body *find(scene_node_component *c)
{
	for (body *b = bodies; b; b = b->next)
		if (b->component == c)
			return b;
	return NULL;
}

static int layers_collide(const physics *self, int a, int b)
{
	return a < self->layer_count && ((self->filter[a] >> b) & 1);
}

/* Physics-object stand-in: a body's box and layer, kept from its creation to its destruction. */
void PhysicsObjectComponent_SetBody(scene_node_component *self, const vec3 *halfExtents, int layer, int material)
{
	pthread_mutex_lock(&ne_graph_lock);
	body *b = find(self);
	if (!b) {
		b = calloc(1, sizeof(body));
		b->component = self;
		b->next = bodies;
		bodies = b;
	}
	b->half = *halfExtents;
	b->layer = layer;
	b->material = material;
	pthread_mutex_unlock(&ne_graph_lock);
}

void PhysicsObjectComponent_RemoveBody(scene_node_component *self)
{
	pthread_mutex_lock(&ne_graph_lock);
	for (body **link = &bodies; *link; link = &(*link)->next)
		if ((*link)->component == self) {
			body *b = *link;
			*link = b->next;
			free(b);
			break;
		}
	pthread_mutex_unlock(&ne_graph_lock);
}

physics *PhysicsComponent_Construct(bool8 useMultithreading)
{
	physics *self = calloc(1, sizeof(physics));
	self->multithreaded = useMultithreading;
	return self;
}

void PhysicsComponent_Destruct(physics *self)
{
	while (self->materials) {
		material *m = self->materials;
		self->materials = m->next;
		free(m);
	}
	free(self);
}

void PhysicsComponent_SystemQuit(void) {}
void PhysicsComponent_ThreadInit(void) {}
void PhysicsComponent_ThreadQuit(void) {}
void PhysicsComponent_GarbageCollect(void) {}
void PhysicsComponent_OnStart_private(physics *self) { (void)self; }
void PhysicsComponent_UpdatePhysics(physics *self, float dt) { (void)self; (void)dt; }
void PhysicsComponent_UpdateVisualDebugger(physics *self) { (void)self; }
void *PhysicsComponent_GetWorld(physics *self) { return self; }
void *PhysicsComponent_GetHeapAllocator(physics *self) { return self; }
int PhysicsComponent_GetNewSystemGroup(physics *self) { return ++self->system_groups; }

int PhysicsComponent_GetInternalMemoryUsage(void)
{
	int size = 0;
	pthread_mutex_lock(&ne_graph_lock);
	for (body *b = bodies; b; b = b->next)
		size += sizeof(body);
	pthread_mutex_unlock(&ne_graph_lock);
	return size;
}

void PhysicsComponent_RegisterMaterial_private(physics *self, int materialTypeId, const float *colors)
{
	material *m = calloc(1, sizeof(material));
	m->id = materialTypeId;
	for (int i = 0; i < 4; i++)
		m->color[i] = colors[i];
	m->next = self->materials;
	self->materials = m;
}

void PhysicsComponent_UnregisterMaterial_private(physics *self, int materialTypeId)
{
	for (material **link = &self->materials; *link; link = &(*link)->next)
		if ((*link)->id == materialTypeId) {
			material *m = *link;
			*link = m->next;
			free(m);
			return;
		}
}

/* Row i holds the layers that layer i collides with, one bit each. */
void PhysicsComponent_SetCollisionFilter_private(physics *self, const int *layerBitsPerLayer, int layerCount)
{
	self->layer_count = layerCount < 32 ? layerCount : 32;
	for (int i = 0; i < self->layer_count; i++)
		self->filter[i] = layerBitsPerLayer[i];
}

/* The hits of a segment on the live bodies of the mask's layers, nearest first, at most max. */
static int line_hits(const line3 *line, int layerMask, vec3 *points, vec3 *normals, int *materials, void **colliders, int max)
{
	float fractions[max > 0 ? max : 1];
	int count = 0;
	pthread_mutex_lock(&ne_graph_lock);
	for (body *b = bodies; b; b = b->next) {
		if (!((layerMask >> b->layer) & 1) || !live(b))
			continue;
		box x = world_box(b);
		vec3 n;
		float t = segment_hits(&x, (vec3){ 0, 0, 0 }, line->start, line->end, &n);
		if (t < 0)
			continue;
		int i = count < max ? count++ : max;
		while (i > 0 && fractions[i - 1] > t) {
			if (i < max) {
				fractions[i] = fractions[i - 1]; points[i] = points[i - 1]; normals[i] = normals[i - 1];
				if (materials) materials[i] = materials[i - 1];
				colliders[i] = colliders[i - 1];
			}
			i--;
		}
		if (i < max) {
			fractions[i] = t;
			points[i] = add(line->start, scale(sub(line->end, line->start), t));
			normals[i] = n;
			if (materials) materials[i] = b->material;
			colliders[i] = b->component;
		}
	}
	pthread_mutex_unlock(&ne_graph_lock);
	return count;
}

bool8 PhysicsComponent_CollideClosestWithLine_private(physics *self, const line3 *line, int layerMask, vec3 *o_collisionPoint, vec3 *o_collisionNormal, int *o_collisionMaterial, void **o_collider)
{
	(void)self;
	return line_hits(line, layerMask, o_collisionPoint, o_collisionNormal, o_collisionMaterial, o_collider, 1) > 0;
}

bool8 PhysicsComponent_CollideAnyWithLine_private(physics *self, const line3 *line, int layerMask)
{
	vec3 p, n;
	int m;
	void *c;
	(void)self;
	return line_hits(line, layerMask, &p, &n, &m, &c, 1) > 0;
}

int PhysicsComponent_CollideAllWithLine_private(physics *self, const line3 *line, int layerMask, vec3 *o_collisionPoint, vec3 *o_collisionNormal, int *o_collisionMaterial, void **o_collider, int maxSize)
{
	(void)self;
	return line_hits(line, layerMask, o_collisionPoint, o_collisionNormal, o_collisionMaterial, o_collider, maxSize);
}

/* Bodies whose boxes overlap the collider's (as axis-aligned boxes), on layers the filter lets it hit. */
int PhysicsComponent_CollideWithCollider_private(physics *self, scene_node_component *collider, void **o_collider, int maxSize)
{
	int count = 0;
	pthread_mutex_lock(&ne_graph_lock);
	body *c = find(collider);
	if (c) {
		box cx = world_box(c);
		vec3 ch = aabb_half(&cx);
		for (body *b = bodies; b && count < maxSize; b = b->next) {
			if (b == c || !live(b) || !layers_collide(self, c->layer, b->layer))
				continue;
			box bx = world_box(b);
			vec3 bh = aabb_half(&bx), d = sub(bx.center, cx.center);
			if (fabsf(d.x) <= ch.x + bh.x && fabsf(d.y) <= ch.y + bh.y && fabsf(d.z) <= ch.z + bh.z)
				o_collider[count++] = b->component;
		}
	}
	pthread_mutex_unlock(&ne_graph_lock);
	return count;
}

/* Bodies whose boxes come within radius of center, on layers the filter lets the query layer hit. */
int PhysicsComponent_CollideWithSphere_private(physics *self, const vec3 *center, float radius, int layer, void **o_collider, int maxSize)
{
	int count = 0;
	pthread_mutex_lock(&ne_graph_lock);
	for (body *b = bodies; b && count < maxSize; b = b->next) {
		if (!live(b) || !layers_collide(self, layer, b->layer))
			continue;
		box x = world_box(b);
		vec3 l = to_local(&x, *center), out = { 0, 0, 0 };
		float *lp = &l.x, *hp = &x.half.x, *op = &out.x;
		for (int i = 0; i < 3; i++)
			op[i] = lp[i] > hp[i] ? lp[i] - hp[i] : lp[i] < -hp[i] ? lp[i] + hp[i] : 0;
		if (dot(out, out) <= radius * radius)
			o_collider[count++] = b->component;
	}
	pthread_mutex_unlock(&ne_graph_lock);
	return count;
}

/* Sweeps the collider's centre along displacement against the other boxes grown by its own extent. */
bool8 PhysicsComponent_CollideClosestWithCollider_private(physics *self, scene_node_component *collider, const vec3 *displacement, vec3 *o_collisionPoint, vec3 *o_collisionNormal, void **o_collider)
{
	float best = 2;
	pthread_mutex_lock(&ne_graph_lock);
	body *c = find(collider);
	if (c) {
		box cx = world_box(c);
		vec3 ch = aabb_half(&cx), end = add(cx.center, *displacement);
		for (body *b = bodies; b; b = b->next) {
			if (b == c || !live(b) || !layers_collide(self, c->layer, b->layer))
				continue;
			box bx = world_box(b);
			vec3 n;
			float t = segment_hits(&bx, ch, cx.center, end, &n);
			if (t >= 0 && t < best) {
				best = t;
				*o_collisionPoint = add(cx.center, scale(*displacement, t));
				*o_collisionNormal = n;
				*o_collider = b->component;
			}
		}
	}
	pthread_mutex_unlock(&ne_graph_lock);
	return best <= 1;
}

static vec3 cross(vec3 a, vec3 b) { return (vec3){ a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x }; }

typedef struct {
	node *mesh_node;
	bool8 pickable;
} mesh_collider;

mesh_collider *LegacyMeshColliderComponent_Construct(void)
{
	mesh_collider *self = calloc(1, sizeof(mesh_collider));
	self->pickable = 1;
	return self;
}

void LegacyMeshColliderComponent_Destruct(mesh_collider *self) { free(self); }
void LegacyMeshColliderComponent_BindToSceneNode_private(mesh_collider *self, node *meshNode) { self->mesh_node = meshNode; }
bool8 LegacyMeshColliderComponent_GetPickable(mesh_collider *self) { return self->pickable; }
void LegacyMeshColliderComponent_SetPickable(mesh_collider *self, bool8 pickable) { self->pickable = pickable; }

/* A node can be collided against when a mesh with triangles is bound to it. */
bool8 LegacyMeshColliderComponent_CanCreateFrom_private(node *sceneNode)
{
	vec3 *triangles;
	int count = ne_mesh_world_triangles(sceneNode, &triangles);
	free(triangles);
	return count > 0;
}

/* The nearest triangle the segment crosses: the point, the triangle's normal facing the segment's
 * start, and the triangle's vertex nearest the point. */
bool8 LegacyMeshColliderComponent_CollideWithLine_private(mesh_collider *self, const line3 *line, vec3 *o_collisionPoint, vec3 *o_collisionNormal, vec3 *o_nearestVertex)
{
	vec3 *v;
	int count = ne_mesh_world_triangles(self->mesh_node, &v);
	vec3 d = sub(line->end, line->start);
	float best = 2;
	for (int k = 0; k + 2 < count; k += 3) {
		vec3 e1 = sub(v[k + 1], v[k]), e2 = sub(v[k + 2], v[k]), p = cross(d, e2);
		float det = dot(e1, p);
		if (det == 0)
			continue;
		vec3 o = sub(line->start, v[k]), q = cross(o, e1);
		float u = dot(o, p) / det, w = dot(d, q) / det, t = dot(e2, q) / det;
		if (u < 0 || w < 0 || u + w > 1 || t < 0 || t > 1 || t >= best)
			continue;
		best = t;
		*o_collisionPoint = add(line->start, scale(d, t));
		vec3 n = cross(e1, e2);
		*o_collisionNormal = scale(n, (dot(n, d) > 0 ? -1 : 1) / sqrtf(dot(n, n)));
		*o_nearestVertex = v[k];
		for (int c = 1; c < 3; c++) {
			vec3 a = sub(v[k + c], *o_collisionPoint), b = sub(*o_nearestVertex, *o_collisionPoint);
			if (dot(a, a) < dot(b, b))
				*o_nearestVertex = v[k + c];
		}
	}
	free(v);
	return best <= 1;
}
