/* Stand-in for the native renderer's functions that the engine's rendering files declare
 * (CameraComponent, BillboardComponent, MeshComponent, MeshRendererComponent, Texture,
 * PostProcessManager, TechniqueMapManagerComponent, MaterialUserData, ShadowMapComponent and the
 * GameView extras). It keeps what it is given (camera settings, vertices, indices, materials,
 * pixels, technique maps, shadow casters) and gives it back; a camera's matrices and projections
 * are computed from its settings and its node's world transform, in the engine's frame (front -Z,
 * right -X, up +Y). Nothing is drawn. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef struct { float x, y; } vec2;
typedef struct { float m[16]; } mat4; /* m[column * 4 + row], points are columns */
typedef struct { vec3 start, end; } line3;

static vec3 v3(float x, float y, float z) { vec3 r = { x, y, z }; return r; }
static vec3 add3(vec3 a, vec3 b) { return v3(a.x + b.x, a.y + b.y, a.z + b.z); }
static vec3 scale3(vec3 a, float s) { return v3(a.x * s, a.y * s, a.z * s); }
static float dot3(vec3 a, vec3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static vec3 cross3(vec3 a, vec3 b) { return v3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }

static vec3 rotate3(quat q, vec3 v)
{
	vec3 u = { q.x, q.y, q.z };
	vec3 t = scale3(cross3(u, v), 2);
	return add3(add3(v, scale3(t, q.w)), cross3(u, t));
}

static mat4 mat_mul(const mat4 *a, const mat4 *b)
{
	mat4 r;
	for (int c = 0; c < 4; c++)
		for (int row = 0; row < 4; row++) {
			float s = 0;
			for (int k = 0; k < 4; k++)
				s += a->m[k * 4 + row] * b->m[c * 4 + k];
			r.m[c * 4 + row] = s;
		}
	return r;
}

/* The inverse by cofactors; a singular matrix gives zeros. */
static mat4 mat_inverse(const mat4 *a)
{
	const float *m = a->m;
	mat4 r;
	float *o = r.m;
	o[0] = m[5]*m[10]*m[15] - m[5]*m[11]*m[14] - m[9]*m[6]*m[15] + m[9]*m[7]*m[14] + m[13]*m[6]*m[11] - m[13]*m[7]*m[10];
	o[4] = -m[4]*m[10]*m[15] + m[4]*m[11]*m[14] + m[8]*m[6]*m[15] - m[8]*m[7]*m[14] - m[12]*m[6]*m[11] + m[12]*m[7]*m[10];
	o[8] = m[4]*m[9]*m[15] - m[4]*m[11]*m[13] - m[8]*m[5]*m[15] + m[8]*m[7]*m[13] + m[12]*m[5]*m[11] - m[12]*m[7]*m[9];
	o[12] = -m[4]*m[9]*m[14] + m[4]*m[10]*m[13] + m[8]*m[5]*m[14] - m[8]*m[6]*m[13] - m[12]*m[5]*m[10] + m[12]*m[6]*m[9];
	o[1] = -m[1]*m[10]*m[15] + m[1]*m[11]*m[14] + m[9]*m[2]*m[15] - m[9]*m[3]*m[14] - m[13]*m[2]*m[11] + m[13]*m[3]*m[10];
	o[5] = m[0]*m[10]*m[15] - m[0]*m[11]*m[14] - m[8]*m[2]*m[15] + m[8]*m[3]*m[14] + m[12]*m[2]*m[11] - m[12]*m[3]*m[10];
	o[9] = -m[0]*m[9]*m[15] + m[0]*m[11]*m[13] + m[8]*m[1]*m[15] - m[8]*m[3]*m[13] - m[12]*m[1]*m[11] + m[12]*m[3]*m[9];
	o[13] = m[0]*m[9]*m[14] - m[0]*m[10]*m[13] - m[8]*m[1]*m[14] + m[8]*m[2]*m[13] + m[12]*m[1]*m[10] - m[12]*m[2]*m[9];
	o[2] = m[1]*m[6]*m[15] - m[1]*m[7]*m[14] - m[5]*m[2]*m[15] + m[5]*m[3]*m[14] + m[13]*m[2]*m[7] - m[13]*m[3]*m[6];
	o[6] = -m[0]*m[6]*m[15] + m[0]*m[7]*m[14] + m[4]*m[2]*m[15] - m[4]*m[3]*m[14] - m[12]*m[2]*m[7] + m[12]*m[3]*m[6];
	o[10] = m[0]*m[5]*m[15] - m[0]*m[7]*m[13] - m[4]*m[1]*m[15] + m[4]*m[3]*m[13] + m[12]*m[1]*m[7] - m[12]*m[3]*m[5];
	o[14] = -m[0]*m[5]*m[14] + m[0]*m[6]*m[13] + m[4]*m[1]*m[14] - m[4]*m[2]*m[13] - m[12]*m[1]*m[6] + m[12]*m[2]*m[5];
	o[3] = -m[1]*m[6]*m[11] + m[1]*m[7]*m[10] + m[5]*m[2]*m[11] - m[5]*m[3]*m[10] - m[9]*m[2]*m[7] + m[9]*m[3]*m[6];
	o[7] = m[0]*m[6]*m[11] - m[0]*m[7]*m[10] - m[4]*m[2]*m[11] + m[4]*m[3]*m[10] + m[8]*m[2]*m[7] - m[8]*m[3]*m[6];
	o[11] = -m[0]*m[5]*m[11] + m[0]*m[7]*m[9] + m[4]*m[1]*m[11] - m[4]*m[3]*m[9] - m[8]*m[1]*m[7] + m[8]*m[3]*m[5];
	o[15] = m[0]*m[5]*m[10] - m[0]*m[6]*m[9] - m[4]*m[1]*m[10] + m[4]*m[2]*m[9] + m[8]*m[1]*m[6] - m[8]*m[2]*m[5];
	float det = m[0] * o[0] + m[1] * o[4] + m[2] * o[8] + m[3] * o[12];
	for (int i = 0; i < 16; i++)
		o[i] = det != 0 ? o[i] / det : 0;
	return r;
}

/* Transforms a point; w gets the homogeneous coordinate. */
static vec3 mat_apply(const mat4 *a, vec3 p, float *w)
{
	const float *m = a->m;
	vec3 r = v3(m[0] * p.x + m[4] * p.y + m[8] * p.z + m[12],
		m[1] * p.x + m[5] * p.y + m[9] * p.z + m[13],
		m[2] * p.x + m[6] * p.y + m[10] * p.z + m[14]);
	*w = m[3] * p.x + m[7] * p.y + m[11] * p.z + m[15];
	return r;
}

static vec3 mat_project(const mat4 *a, vec3 p)
{
	float w;
	vec3 r = mat_apply(a, p, &w);
	return w != 0 ? scale3(r, 1 / w) : r;
}

/* ---- Cameras ---- */

void ne_camera_init(camera_component *c)
{
	c->fov = 1.04719755f; /* 60 degrees */
	c->near_plane = 0.1f;
	c->far_plane = 1000;
	c->aspect = 1280.0f / 720.0f;
	c->magnification = 1;
	c->clear = 1;
	c->clear_color[3] = 1;
}

static void camera_frame(camera_component *c, vec3 *eye, vec3 *right, vec3 *up, vec3 *front)
{
	quat r = { 0, 0, 0, 1 };
	*eye = v3(0, 0, 0);
	pthread_mutex_lock(&ne_graph_lock);
	if (c->base.node)
		ne_world_transform(c->base.node, eye, &r, NULL);
	pthread_mutex_unlock(&ne_graph_lock);
	*right = rotate3(r, v3(-1, 0, 0));
	*up = rotate3(r, v3(0, 1, 0));
	*front = rotate3(r, v3(0, 0, -1));
}

static float vertical_fov(camera_component *c)
{
	return c->fov_mode == 1 ? c->fov : 2 * atanf(tanf(c->fov / 2) / c->aspect);
}

/* View space: x along the camera's right, y up, z forward (distance in front of the camera). */
static mat4 camera_view(camera_component *c)
{
	vec3 eye, r, u, f;
	camera_frame(c, &eye, &r, &u, &f);
	mat4 v = { { r.x, u.x, f.x, 0, r.y, u.y, f.y, 0, r.z, u.z, f.z, 0,
		-dot3(r, eye), -dot3(u, eye), -dot3(f, eye), 1 } };
	return v;
}

/* Clip space: x right and y up in -1..1 across the view, z -1 at the near plane and 1 at the far. */
static mat4 camera_projection(camera_component *c)
{
	mat4 p = { { 0 } };
	float n = c->near_plane, f = c->far_plane;
	if (c->orthogonal || c->isometric) {
		float h = c->isometric ? c->ortho_h / 2 : 1 / c->magnification;
		float w = c->isometric ? c->ortho_w / 2 : h * c->aspect;
		p.m[0] = 1 / w;
		p.m[5] = 1 / h;
		p.m[10] = 2 / (f - n);
		p.m[14] = -(f + n) / (f - n);
		p.m[15] = 1;
	} else {
		float t = 1 / tanf(vertical_fov(c) / 2);
		p.m[0] = t / c->aspect;
		p.m[5] = t;
		p.m[10] = (f + n) / (f - n);
		p.m[11] = 1;
		p.m[14] = -2 * f * n / (f - n);
	}
	p.m[8] = c->offset[0];
	p.m[9] = c->offset[1];
	return p;
}

static mat4 camera_view_projection(camera_component *c)
{
	mat4 p = camera_projection(c), v = camera_view(c);
	return mat_mul(&p, &v);
}

/* Screen ratio: 0..1 from the left and from the top. */
static vec2 ratio_from_clip(vec3 ndc)
{
	vec2 r = { (ndc.x + 1) / 2, (1 - ndc.y) / 2 };
	return r;
}

static line3 line_from_ratio(camera_component *c, vec2 ratio)
{
	mat4 vp = camera_view_projection(c), inverse = mat_inverse(&vp);
	float x = ratio.x * 2 - 1, y = 1 - ratio.y * 2;
	line3 l = { mat_project(&inverse, v3(x, y, -1)), mat_project(&inverse, v3(x, y, 1)) };
	return l;
}

static vec3 world_to_clip(camera_component *c, vec3 p, float *w)
{
	mat4 vp = camera_view_projection(c);
	vec3 r = mat_apply(&vp, p, w);
	return *w != 0 ? scale3(r, 1 / *w) : r;
}

void CameraComponent_RecalculateMatrices(camera_component *self) { }
void CameraComponent_ApplyTransform(camera_component *self, int transformBits) { }
void CameraComponent_SetNear_private(camera_component *self, float value) { self->near_plane = value; }
float CameraComponent_GetNear_private(camera_component *self) { return self->near_plane; }
void CameraComponent_SetFar_private(camera_component *self, float value) { self->far_plane = value; }
float CameraComponent_GetFar_private(camera_component *self) { return self->far_plane; }
float CameraComponent_GetAspectRatio(camera_component *self) { return self->aspect; }
void CameraComponent_SetAspectRatio(camera_component *self, float value) { self->aspect = value; }
void CameraComponent_SetFOVMode(camera_component *self, int value) { self->fov_mode = value; }
int CameraComponent_GetFOVMode(camera_component *self) { return self->fov_mode; }
void CameraComponent_SetFOV_private(camera_component *self, float value) { self->fov = value; }
float CameraComponent_GetFOV_private(camera_component *self) { return self->fov; }
void CameraComponent_SetClear(camera_component *self, bool8 value) { self->clear = value; }
bool8 CameraComponent_GetClear(camera_component *self) { return self->clear; }
void CameraComponent_SetClearColor(camera_component *self, const float *value) { memcpy(self->clear_color, value, sizeof(self->clear_color)); }
void CameraComponent_GetClearColor(camera_component *self, float *ret) { memcpy(ret, self->clear_color, sizeof(self->clear_color)); }
void CameraComponent_SetIsOrthogonal(camera_component *self, bool8 value) { self->orthogonal = value; }
bool8 CameraComponent_GetIsOrthogonal(camera_component *self) { return self->orthogonal; }
void CameraComponent_SetMagnification(camera_component *self, float value) { self->magnification = value; }
float CameraComponent_GetMagnification(camera_component *self) { return self->magnification; }
void CameraComponent_GetProjectionOffset_private(camera_component *self, float *ret) { memcpy(ret, self->offset, sizeof(self->offset)); }
void CameraComponent_SetProjectionOffset_private(camera_component *self, const float *value) { memcpy(self->offset, value, sizeof(self->offset)); }

mat4 CameraComponent_GetProjection(camera_component *self) { return camera_projection(self); }
mat4 CameraComponent_GetView(camera_component *self) { return camera_view(self); }
mat4 CameraComponent_GetViewProjection(camera_component *self) { return camera_view_projection(self); }

mat4 CameraComponent_GetViewProjectionInverse(camera_component *self)
{
	mat4 vp = camera_view_projection(self);
	return mat_inverse(&vp);
}

mat4 CameraComponent_GetProjectionInverse(camera_component *self)
{
	mat4 p = camera_projection(self);
	return mat_inverse(&p);
}

void CameraComponent_ScreenRatioToWorld(camera_component *self, const vec2 *ratio, line3 *ret) { *ret = line_from_ratio(self, *ratio); }

void CameraComponent_ScreenToWorld0(camera_component *self, const vec2 *position, const vec2 *size, line3 *ret)
{
	vec2 ratio = { position->x / size->x, position->y / size->y };
	*ret = line_from_ratio(self, ratio);
}

/* Without a size, positions are on the stand-in's 1280x720 screen. */
void CameraComponent_ScreenToWorld(camera_component *self, const vec2 *position, line3 *ret)
{
	vec2 size = { 1280, 720 };
	CameraComponent_ScreenToWorld0(self, position, &size, ret);
}

void CameraComponent_WorldToScreenRatio(camera_component *self, const vec3 *position, vec2 *ret)
{
	float w;
	*ret = ratio_from_clip(world_to_clip(self, *position, &w));
}

void CameraComponent_WorldToScreen(camera_component *self, const vec3 *position, const vec2 *size, vec2 *ret)
{
	CameraComponent_WorldToScreenRatio(self, position, ret);
	ret->x *= size->x;
	ret->y *= size->y;
}

/* These two tell whether the point is in front of the camera. The ratio form writes a Vector3:
 * the ratio and the depth (-1 at the near plane, 1 at the far). */
bool8 CameraComponent_WorldToScreenRatio0(camera_component *self, const vec3 *position, vec3 *ret)
{
	float w;
	vec3 clip = world_to_clip(self, *position, &w);
	vec2 ratio = ratio_from_clip(clip);
	*ret = v3(ratio.x, ratio.y, clip.z);
	return w > 0;
}

bool8 CameraComponent_WorldToScreen0(camera_component *self, const vec3 *position, const vec2 *size, vec2 *ret)
{
	float w;
	vec2 ratio = ratio_from_clip(world_to_clip(self, *position, &w));
	ret->x = ratio.x * size->x;
	ret->y = ratio.y * size->y;
	return w > 0;
}

void CameraComponent_WorldToScreenRatio1(camera_component *self, const vec3 *position, const vec2 *displacement, vec2 *ret)
{
	CameraComponent_WorldToScreenRatio(self, position, ret);
	ret->x += displacement->x;
	ret->y += displacement->y;
}

void CameraComponent_WorldToView(camera_component *self, const vec3 *position, vec3 *ret)
{
	mat4 v = camera_view(self);
	*ret = mat_project(&v, *position);
}

void CameraComponent_ViewToWorld(camera_component *self, const vec3 *position, vec3 *ret)
{
	mat4 v = camera_view(self), inverse = mat_inverse(&v);
	*ret = mat_project(&inverse, *position);
}

void CameraComponent_GetRightVector(camera_component *self, vec3 *ret) { vec3 e, u, f; camera_frame(self, &e, ret, &u, &f); }
void CameraComponent_GetUpVector(camera_component *self, vec3 *ret) { vec3 e, r, f; camera_frame(self, &e, &r, ret, &f); }
void CameraComponent_GetFrontVector(camera_component *self, vec3 *ret) { vec3 e, r, u; camera_frame(self, &e, &r, &u, ret); }

/* The view's width at the point's depth. */
float CameraComponent_GetFrustumWidth(camera_component *self, const vec3 *position)
{
	mat4 p = camera_projection(self);
	vec3 view;
	CameraComponent_WorldToView(self, position, &view);
	return self->orthogonal || self->isometric ? 2 / p.m[0] : 2 * view.z / p.m[0];
}

/* Inside the cone around the front that holds the view's corners, between the near and far planes. */
bool8 CameraComponent_IsInFrustumCone(camera_component *self, const vec3 *point)
{
	mat4 p = camera_projection(self);
	vec3 view;
	CameraComponent_WorldToView(self, point, &view);
	if (view.z < self->near_plane || view.z > self->far_plane)
		return 0;
	float tx = 1 / p.m[0], ty = 1 / p.m[5];
	return view.x * view.x + view.y * view.y <= (tx * tx + ty * ty) * view.z * view.z;
}

void CameraComponent_BeginFirstPersonView(camera_component *self, float fov)
{
	self->saved_fov = self->fov;
	self->fov = fov;
}

void CameraComponent_EndFirstPersonView(camera_component *self) { self->fov = self->saved_fov; }

void CameraComponent_BeginIsometricView(camera_component *self, float width, float height)
{
	self->isometric = 1;
	self->ortho_w = width;
	self->ortho_h = height;
}

void CameraComponent_EndIsometricView(camera_component *self) { self->isometric = 0; }

/* The near corners, then the far ones, in world space. */
vec3 *CameraComponent_GetFrustumCoord_private(camera_component *self)
{
	mat4 vp = camera_view_projection(self), inverse = mat_inverse(&vp);
	for (int i = 0; i < 8; i++)
		self->frustum[i] = mat_project(&inverse, v3(i & 1 ? 1 : -1, i & 2 ? 1 : -1, i & 4 ? 1 : -1));
	return self->frustum;
}

/* ---- Billboards: the node turns its Front axis toward the active camera ---- */

typedef struct {
	scene_node_component base;
	int type, orientation; /* type: 0 none, 1 free, 2 up only */
	vec3 front, up;
} billboard_component;

billboard_component *BillboardComponent_Construct(void)
{
	billboard_component *self = calloc(1, sizeof(billboard_component));
	self->type = 1;
	self->front = v3(0, 0, -1);
	self->up = v3(0, 1, 0);
	return (billboard_component *)ne_component_add(&self->base);
}

int BillboardComponent_GetBillboardType(billboard_component *self) { return self->type; }
void BillboardComponent_SetBillboardType(billboard_component *self, int type) { self->type = type; }
int BillboardComponent_GetBillboardOrientation(billboard_component *self) { return self->orientation; }
void BillboardComponent_SetBillboardOrientation(billboard_component *self, int orientation) { self->orientation = orientation; }
void BillboardComponent_GetFront(billboard_component *self, vec3 *ret) { *ret = self->front; }
void BillboardComponent_SetFront(billboard_component *self, const vec3 *front) { self->front = *front; }
void BillboardComponent_GetUp(billboard_component *self, vec3 *ret) { *ret = self->up; }
void BillboardComponent_SetUp(billboard_component *self, const vec3 *up) { self->up = *up; }

static vec3 normalize3(vec3 a)
{
	float l = sqrtf(dot3(a, a));
	return l > 0 ? scale3(a, 1 / l) : a;
}

/* The rotation of the orthonormal basis (x, y, z) given as columns. */
static quat quat_from_basis(vec3 x, vec3 y, vec3 z)
{
	quat q;
	float trace = x.x + y.y + z.z;
	if (trace > 0) {
		float s = sqrtf(trace + 1) * 2;
		q = (quat){ (y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4 };
	} else if (x.x > y.y && x.x > z.z) {
		float s = sqrtf(1 + x.x - y.y - z.z) * 2;
		q = (quat){ s / 4, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s };
	} else if (y.y > z.z) {
		float s = sqrtf(1 + y.y - x.x - z.z) * 2;
		q = (quat){ (y.x + x.y) / s, s / 4, (z.y + y.z) / s, (z.x - x.z) / s };
	} else {
		float s = sqrtf(1 + z.z - x.x - y.y) * 2;
		q = (quat){ (z.x + x.z) / s, (z.y + y.z) / s, s / 4, (x.y - y.x) / s };
	}
	return q;
}

static quat quat_mul2(quat a, quat b)
{
	quat r = { a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z };
	return r;
}

/* Parallel to the camera axis: the billboard's front points back along the camera's front, its up
 * along the camera's up (free) or the world's up (up only). */
void BillboardComponent_Update_private(billboard_component *self)
{
	node *n = self->base.node;
	if (self->type == 0 || !n || !n->parent || !n->parent->world || !n->parent->world->active_camera)
		return;
	vec3 eye, right, up, front;
	camera_frame(n->parent->world->active_camera, &eye, &right, &up, &front);
	vec3 f = scale3(front, -1), u = up;
	if (self->type == 2) {
		u = v3(0, 1, 0);
		f = normalize3(v3(f.x, 0, f.z));
	}
	u = normalize3(add3(u, scale3(f, -dot3(u, f))));
	vec3 lf = normalize3(self->front), lu = normalize3(add3(self->up, scale3(lf, -dot3(self->up, lf))));
	/* world rotation = target basis * local basis^-1 */
	quat target = quat_from_basis(cross3(u, f), u, f), local = quat_from_basis(cross3(lu, lf), lu, lf);
	quat parent = { 0, 0, 0, 1 };
	local.x = -local.x; local.y = -local.y; local.z = -local.z;
	pthread_mutex_lock(&ne_graph_lock);
	ne_world_transform(n->parent, NULL, &parent, NULL);
	parent.x = -parent.x; parent.y = -parent.y; parent.z = -parent.z;
	n->rotation = quat_mul2(parent, quat_mul2(target, local));
	pthread_mutex_unlock(&ne_graph_lock);
}

/* ---- Meshes: parts of vertices and indices kept as given ---- */

enum { LINE_LIST, TRIANGLE_LIST, INDEXED_TRIANGLE_LIST };
enum { ATTR_POSITION, ATTR_NORMAL, ATTR_COLOR0 };

/* GlitchVertexDescriptor of MeshBindings.cs, passed by value. */
typedef struct {
	int stride, count;
	unsigned char attributes[16], types[16], counts[16];
	unsigned short offsets[16];
} vertex_descriptor;

typedef struct {
	int primitive, vertex_count, index_count, primitive_count;
	vertex_descriptor descriptor;
	void *material;
	unsigned char *vertices;
	unsigned short *indices;
	float tex_scale_offset[8][4];
} mesh_part;

typedef struct {
	scene_node_component base;
	mesh_part *parts;
	int part_count;
	bool8 cast_shadow, receive_shadow, depth_test, pulse_dirty;
} mesh_component;

static bool8 hardware_skinning;

mesh_component *MeshComponent_Construct(void)
{
	mesh_component *self = calloc(1, sizeof(mesh_component));
	self->receive_shadow = self->depth_test = self->base.mesh = 1;
	return (mesh_component *)ne_component_add(&self->base);
}

int MeshComponent_InitCustomMesh_private(mesh_component *self) { return 1; }

int MeshComponent_CreateMeshPart_private(mesh_component *self, int primitive, int vertexCount, int indexCount,
	vertex_descriptor descriptor, void *material, bool8 dynamicVertex, bool8 dynamicIndex)
{
	self->parts = realloc(self->parts, (self->part_count + 1) * sizeof(mesh_part));
	mesh_part *p = &self->parts[self->part_count];
	memset(p, 0, sizeof(*p));
	p->primitive = primitive;
	p->vertex_count = vertexCount;
	p->index_count = indexCount;
	p->descriptor = descriptor;
	/* Without a material the part gets a default one of its own (a handle the engine wraps). */
	p->material = material ? material : malloc(1);
	p->vertices = calloc(vertexCount > 0 ? vertexCount : 1, descriptor.stride > 0 ? descriptor.stride : 1);
	p->indices = calloc(indexCount > 0 ? indexCount : 1, sizeof(unsigned short));
	int elements = primitive == INDEXED_TRIANGLE_LIST ? indexCount : vertexCount;
	p->primitive_count = primitive == LINE_LIST ? elements / 2 : elements / 3;
	return self->part_count++;
}

void MeshComponent_Clear_private(mesh_component *self)
{
	for (int i = 0; i < self->part_count; i++) {
		free(self->parts[i].vertices);
		free(self->parts[i].indices);
	}
	free(self->parts);
	self->parts = NULL;
	self->part_count = 0;
}

static mesh_part *part_at(mesh_component *self, int index) { return index >= 0 && index < self->part_count ? &self->parts[index] : NULL; }

void MeshComponent_SetVertexData_private(mesh_component *self, int bufferIndex, const void *data, int dataSize)
{
	mesh_part *p = part_at(self, bufferIndex);
	int size = p ? p->vertex_count * p->descriptor.stride : 0;
	if (p)
		memcpy(p->vertices, data, dataSize < size ? dataSize : size);
}

void MeshComponent_SetIndexData_private(mesh_component *self, int bufferIndex, const void *data, int dataSize)
{
	mesh_part *p = part_at(self, bufferIndex);
	int size = p ? p->index_count * 2 : 0;
	if (p)
		memcpy(p->indices, data, dataSize < size ? dataSize : size);
}

int MeshComponent_GetPrimitiveCount_private(mesh_component *self, int bufferIndex) { mesh_part *p = part_at(self, bufferIndex); return p ? p->primitive_count : 0; }
void MeshComponent_SetPrimitiveCount_private(mesh_component *self, int bufferIndex, int value) { mesh_part *p = part_at(self, bufferIndex); if (p) p->primitive_count = value; }
int MeshComponent_GetPartCount(mesh_component *self) { return self->part_count; }
int MeshComponent_GetBufferCount(mesh_component *self) { return self->part_count; }
int MeshComponent_GetMaterialCount_private(mesh_component *self) { return self->part_count; }
void *MeshComponent_GetMaterial_private(mesh_component *self, int bufferIndex) { mesh_part *p = part_at(self, bufferIndex); return p ? p->material : NULL; }
void MeshComponent_SetMaterial_private(mesh_component *self, int bufferIndex, void *handle) { mesh_part *p = part_at(self, bufferIndex); if (p) p->material = handle; }
int MeshComponent_GetVertexCount(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->vertex_count : 0; }
int MeshComponent_GetIndexCount(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->index_count : 0; }
int MeshComponent_GetTriangleCount(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p && p->primitive != LINE_LIST ? p->primitive_count : 0; }
unsigned MeshComponent_GetVertexBufferSize(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->vertex_count * p->descriptor.stride : 0; }
unsigned MeshComponent_GetVertexBufferStride(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->descriptor.stride : 0; }
unsigned MeshComponent_GetIndexBufferSize(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->index_count * 2 : 0; }
void *MeshComponent_GetVertexBufferHandlePtr(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->vertices : NULL; }
void *MeshComponent_GetIndexBufferHandlePtr(mesh_component *self, int partIdx) { mesh_part *p = part_at(self, partIdx); return p ? p->indices : NULL; }

unsigned MeshComponent_GetVertexAttributesMask(mesh_component *self, int partIdx)
{
	mesh_part *p = part_at(self, partIdx);
	unsigned mask = 0;
	for (int i = 0; p && i < p->descriptor.count; i++)
		mask |= 1u << p->descriptor.attributes[i];
	return mask;
}

void MeshComponent_SetTexCoordScaleOffset(mesh_component *self, int partIdx, int unit, quat scaleOffset)
{
	mesh_part *p = part_at(self, partIdx);
	if (p && unit >= 0 && unit < 8)
		memcpy(p->tex_scale_offset[unit], &scaleOffset, sizeof(scaleOffset));
}

quat MeshComponent_GetTexCoordScaleOffset(mesh_component *self, int partIdx, int unit)
{
	mesh_part *p = part_at(self, partIdx);
	quat r = { 0, 0, 0, 0 };
	if (p && unit >= 0 && unit < 8)
		memcpy(&r, p->tex_scale_offset[unit], sizeof(r));
	return r;
}

/* Where attribute a of vertex v is, with its component type and count; NULL when absent. */
static unsigned char *attribute_of(mesh_part *p, int a, int v, int *type, int *count)
{
	for (int i = 0; i < p->descriptor.count; i++)
		if (p->descriptor.attributes[i] == a) {
			*type = p->descriptor.types[i];
			*count = p->descriptor.counts[i];
			return p->vertices + v * p->descriptor.stride + p->descriptor.offsets[i];
		}
	return NULL;
}

int MeshComponent_GetVertexPositionsCount_private(mesh_component *self)
{
	int n = 0;
	for (int i = 0; i < self->part_count; i++)
		n += self->parts[i].vertex_count;
	return n;
}

/* Positions and normals of every part's vertices, one part after the other; absent ones are zero. */
static int get_vectors(mesh_component *self, int attribute, vec3 *data)
{
	int n = 0, type, count;
	for (int i = 0; i < self->part_count; i++)
		for (int v = 0; v < self->parts[i].vertex_count; v++, n++) {
			float *src = (float *)attribute_of(&self->parts[i], attribute, v, &type, &count);
			float f[3] = { 0, 0, 0 };
			if (src && type == 0)
				memcpy(f, src, (count < 3 ? count : 3) * sizeof(float));
			data[n] = v3(f[0], f[1], f[2]);
		}
	return n;
}

int MeshComponent_GetVertexPositions_private(mesh_component *self, vec3 *data) { return get_vectors(self, ATTR_POSITION, data); }
int MeshComponent_GetVertexNormals_private(mesh_component *self, vec3 *data) { return get_vectors(self, ATTR_NORMAL, data); }

/* Colour 0 as bytes (R, G, B, A); a mesh without colours is white. */
int MeshComponent_GetVertexColors_private(mesh_component *self, unsigned char *data)
{
	int n = 0, type, count;
	for (int i = 0; i < self->part_count; i++)
		for (int v = 0; v < self->parts[i].vertex_count; v++, n++) {
			unsigned char *src = attribute_of(&self->parts[i], ATTR_COLOR0, v, &type, &count);
			for (int c = 0; c < 4; c++)
				data[n * 4 + c] = !src || c >= count ? 255 : type == 0 ? (unsigned char)(((float *)src)[c] * 255 + 0.5f) : src[c];
		}
	return n;
}

/* Writes the given colours' channels picked by mask (1 R, 2 G, 4 B, 8 A) into the attribute. */
void MeshComponent_SetVertexColors_private(mesh_component *self, const unsigned char *data, int dataSize, int mask, int attribute)
{
	int n = 0, type, count;
	for (int i = 0; i < self->part_count; i++)
		for (int v = 0; v < self->parts[i].vertex_count && n < dataSize; v++, n++) {
			unsigned char *dst = attribute_of(&self->parts[i], attribute & 0xff, v, &type, &count);
			for (int c = 0; dst && c < 4 && c < count; c++)
				if (mask & (1 << c)) {
					if (type == 0)
						((float *)dst)[c] = data[n * 4 + c] / 255.0f;
					else
						dst[c] = data[n * 4 + c];
				}
		}
}

/* The vertex numbers (counted over all parts) of the drawn triangles, three a triangle. */
static int triangle_indices(mesh_component *self, int *data)
{
	int n = 0, base = 0;
	for (int i = 0; i < self->part_count; base += self->parts[i++].vertex_count) {
		mesh_part *p = &self->parts[i];
		if (p->primitive == LINE_LIST)
			continue;
		int limit = p->primitive == INDEXED_TRIANGLE_LIST ? p->index_count : p->vertex_count;
		int count = p->primitive_count * 3 < limit ? p->primitive_count * 3 : limit;
		for (int k = 0; k < count; k++, n++)
			if (data)
				data[n] = base + (p->primitive == INDEXED_TRIANGLE_LIST ? p->indices[k] : k);
	}
	return n;
}

int MeshComponent_GetTrianglesCount_private(mesh_component *self) { return triangle_indices(self, NULL); }
int MeshComponent_GetIndices_private(mesh_component *self, int *data) { return triangle_indices(self, data); }

int MeshComponent_GetTriangles_private(mesh_component *self, vec3 *data)
{
	int count = triangle_indices(self, NULL), total = MeshComponent_GetVertexPositionsCount_private(self);
	int *indices = malloc((count + 1) * sizeof(int));
	vec3 *positions = malloc((total + 1) * sizeof(vec3));
	triangle_indices(self, indices);
	get_vectors(self, ATTR_POSITION, positions);
	for (int k = 0; k < count; k++)
		data[k] = positions[indices[k]];
	free(indices);
	free(positions);
	return count;
}

/* A vertex of a node's space placed in the world by the node's transform. */
static vec3 node_to_world(const node *n, vec3 v)
{
	vec3 p, s;
	quat r;
	ne_world_transform(n, &p, &r, &s);
	return add3(p, rotate3(r, v3(v.x * s.x, v.y * s.y, v.z * s.z)));
}

/* The drawn triangles (three vertices each, in the world) of the mesh bound to node n; 0 when no
 * mesh is. The caller frees them. */
int ne_mesh_world_triangles(const node *n, vec3 **triangles)
{
	scene_node_component *c = n ? ne_component_of(n) : NULL;
	*triangles = NULL;
	if (!c || !c->mesh)
		return 0;
	int count = MeshComponent_GetTrianglesCount_private((mesh_component *)c);
	*triangles = malloc((count + 1) * sizeof(vec3));
	MeshComponent_GetTriangles_private((mesh_component *)c, *triangles);
	for (int k = 0; k < count; k++)
		(*triangles)[k] = node_to_world(n, (*triangles)[k]);
	return count;
}

/* A mesh's box holds its parts' vertices placed in the world; any other node's is its position. */
void SceneNodeComponent_GetWorldBoundingBox_private(scene_node_component *self, vec3 *ret)
{
	int count = self->mesh ? MeshComponent_GetVertexPositionsCount_private((mesh_component *)self) : 0;
	vec3 *positions = malloc((count + 1) * sizeof(vec3));
	if (count)
		get_vectors((mesh_component *)self, ATTR_POSITION, positions);
	else
		positions[0] = v3(0, 0, 0);
	ret[0] = ret[1] = node_to_world(self->node, positions[0]);
	for (int k = 1; k < count; k++) {
		vec3 w = node_to_world(self->node, positions[k]);
		ret[0] = v3(fminf(ret[0].x, w.x), fminf(ret[0].y, w.y), fminf(ret[0].z, w.z));
		ret[1] = v3(fmaxf(ret[1].x, w.x), fmaxf(ret[1].y, w.y), fmaxf(ret[1].z, w.z));
	}
	free(positions);
}

bool8 MeshComponent_GetCastShadow_private(mesh_component *self) { return self->cast_shadow; }
void MeshComponent_SetCastShadow_private(mesh_component *self, bool8 value) { self->cast_shadow = value; }
bool8 MeshComponent_GetReceiveShadow_private(mesh_component *self) { return self->receive_shadow; }
void MeshComponent_SetReceiveShadow_private(mesh_component *self, bool8 value) { self->receive_shadow = value; }
bool8 MeshComponent_GetDepthTestEnable(mesh_component *self) { return self->depth_test; }
void MeshComponent_SetDepthTestEnable(mesh_component *self, bool8 value) { self->depth_test = value; }
void MeshComponent_SetTransformSceneNodePulseDirty(mesh_component *self, bool8 dirty) { self->pulse_dirty = dirty; }
bool8 MeshComponent_GetTransformSceneNodePulseDirty(mesh_component *self) { return self->pulse_dirty; }
bool8 MeshComponent_GetTransformSceneNodeDirty(mesh_component *self) { return self->pulse_dirty; }
bool8 MeshComponent_GetEnableHardwareSkinning(void) { return hardware_skinning; }
void MeshComponent_SetEnableHardwareSkinning(bool8 enable) { hardware_skinning = enable; }
/* Meshes made here have no skeleton. */
bool8 MeshComponent_GetSkinned(mesh_component *self) { return 0; }
int MeshComponent_GetBoneCount(mesh_component *self) { return 0; }
void MeshComponent_AttachSkeleton(mesh_component *self, void *skeletonRoot) { }
void MeshComponent_SetupHardwareSkinning_private(mesh_component *self, int meshBufferIdx) { }
void MeshComponent_SetTechniqueModifierEnable(mesh_component *self, const char *techniqueModifier, bool8 enable) { }
void MeshComponent_UpdateBoundingBox(mesh_component *self) { }
void MeshComponent_SetAutomaticCulling(mesh_component *self, int cullingType) { }
void *MeshComponent_GetDataID(mesh_component *self) { return self->parts; }
bool8 MeshComponent_GetStaticallyBatchable(mesh_component *self, bool8 batchSkinnedMesh) { return 0; }
/* Each part has its own buffer of interleaved attributes. */
bool8 MeshComponent_IsVertexAttributeShared_private(mesh_component *self, int attribute1, int attribute2) { return 0; }
void MeshComponent_UnsharedVertexAttribute_private(mesh_component *self, int attribute) { }

/* Built-in shapes on a new node: a unit cube or a sphere of radius 0.5, positions and normals. */
static void bind_shape(mesh_component *self, game_object *gameObject, int sphere)
{
	extern void SceneNodeComponent_BindToNewSceneNode_private(scene_node_component *, game_object *);
	SceneNodeComponent_BindToNewSceneNode_private(&self->base, gameObject);
	MeshComponent_Clear_private(self);
	vertex_descriptor d = { 24, 2, { ATTR_POSITION, ATTR_NORMAL }, { 0, 0 }, { 3, 3 }, { 0, 12 } };
	enum { RINGS = 8, SEGMENTS = 12 };
	int vertices = sphere ? (RINGS + 1) * (SEGMENTS + 1) : 24, indices = sphere ? RINGS * SEGMENTS * 6 : 36;
	int part = MeshComponent_CreateMeshPart_private(self, INDEXED_TRIANGLE_LIST, vertices, indices, d, NULL, 0, 0);
	float *v = (float *)self->parts[part].vertices;
	unsigned short *ix = self->parts[part].indices;
	if (sphere) {
		for (int r = 0; r <= RINGS; r++)
			for (int s = 0; s <= SEGMENTS; s++, v += 6) {
				float theta = (float)M_PI * r / RINGS, phi = 2 * (float)M_PI * s / SEGMENTS;
				v[3] = sinf(theta) * cosf(phi); v[4] = cosf(theta); v[5] = sinf(theta) * sinf(phi);
				v[0] = v[3] / 2; v[1] = v[4] / 2; v[2] = v[5] / 2;
			}
		for (int r = 0; r < RINGS; r++)
			for (int s = 0; s < SEGMENTS; s++, ix += 6) {
				int a = r * (SEGMENTS + 1) + s, b = a + SEGMENTS + 1;
				ix[0] = a; ix[1] = b; ix[2] = a + 1; ix[3] = a + 1; ix[4] = b; ix[5] = b + 1;
			}
	} else {
		for (int f = 0; f < 6; f++) {
			int axis = f / 2;
			float sign = f % 2 ? -1 : 1;
			for (int c = 0; c < 4; c++, v += 6) {
				float q[3];
				q[axis] = sign * 0.5f;
				q[(axis + 1) % 3] = (c & 1 ? 0.5f : -0.5f);
				q[(axis + 2) % 3] = (c & 2 ? 0.5f : -0.5f) * sign;
				memcpy(v, q, sizeof(q));
				v[3] = v[4] = v[5] = 0;
				v[3 + axis] = sign;
			}
			unsigned short k = f * 4, quad[6] = { k, k + 1, k + 2, k + 2, k + 1, k + 3 };
			memcpy(ix + f * 6, quad, sizeof(quad));
		}
	}
}

void MeshComponent_BindToNewSceneNodeCube_private(mesh_component *self, game_object *gameObject) { bind_shape(self, gameObject, 0); }
void MeshComponent_BindToNewSceneNodeSphere_private(mesh_component *self, game_object *gameObject) { bind_shape(self, gameObject, 1); }

/* ---- Mesh renderers: the meshes drawn together with one material ---- */

typedef struct {
	scene_node_component base;
	void **meshes;
	int mesh_count;
	void *material;
} mesh_renderer_component;

mesh_renderer_component *MeshRendererComponent_Construct(void)
{
	return (mesh_renderer_component *)ne_component_add(calloc(1, sizeof(mesh_renderer_component)));
}

void MeshRendererComponent_AddMesh_private(mesh_renderer_component *self, void *mesh)
{
	self->meshes = realloc(self->meshes, (self->mesh_count + 1) * sizeof(void *));
	self->meshes[self->mesh_count++] = mesh;
}

void MeshRendererComponent_ClearMeshes_private(mesh_renderer_component *self) { self->mesh_count = 0; }
void *MeshRendererComponent_GetMaterial_private(mesh_renderer_component *self) { return self->material; }
void MeshRendererComponent_SetMaterial_private(mesh_renderer_component *self, void *material) { self->material = material; }
void MeshRendererComponent_Update_private(mesh_renderer_component *self) { }

/* ---- Textures: levels of pixels in their format, kept by name; each handle given out holds a
 * reference, and the last release frees the texture ---- */

enum { TT_2D, TT_3D, TT_CUBE };

typedef struct texture {
	char *name, *debug_name;
	int type, width, height, depth, format, levels, min_filter, mag_filter, wrap, refs;
	float anisotropy;
	unsigned char *pixels[16][6];
	struct texture *next;
} texture;

static texture *textures;
static pthread_mutex_t textures_lock = PTHREAD_MUTEX_INITIALIZER;
static float default_anisotropy = 1;

/* Bytes a pixel of each E_PIXEL_FORMAT (EPF_UNKNOWN first). */
static const int pixel_sizes[] = { 4, 4, 4, 4, 4, 3, 2, 4, 6, 8, 16, 4, 4, 4 };

static int pixel_size(int format) { return format >= 0 && format < 14 ? pixel_sizes[format] : 4; }
static int level_extent(int size, int level) { size >>= level; return size > 0 ? size : 1; }

static char *copy_string(const char *s)
{
	char *r = malloc(strlen(s ? s : "") + 1);
	return strcpy(r, s ? s : "");
}

static texture *texture_new(const char *name, int type, int width, int height, int depth, int format, bool8 mipMaps)
{
	texture *t = calloc(1, sizeof(texture));
	t->name = copy_string(name);
	t->debug_name = copy_string(name);
	t->type = type;
	t->refs = 1;
	t->width = width;
	t->height = height;
	t->depth = depth;
	t->format = format;
	t->levels = 1;
	while (mipMaps && t->levels < 16 && (level_extent(width, t->levels - 1) > 1 || level_extent(height, t->levels - 1) > 1))
		t->levels++;
	t->min_filter = mipMaps ? 5 : 1; /* ETFT_LINEAR_MIPMAP_LINEAR or ETFT_LINEAR */
	t->mag_filter = 1;
	t->anisotropy = 1;
	for (int l = 0; l < t->levels; l++)
		for (int f = 0; f < (type == TT_CUBE ? 6 : 1); f++)
			t->pixels[l][f] = calloc(1, (size_t)level_extent(width, l) * level_extent(height, l) * level_extent(depth, l) * pixel_size(format));
	pthread_mutex_lock(&textures_lock);
	t->next = textures;
	textures = t;
	pthread_mutex_unlock(&textures_lock);
	return t;
}

texture *Texture_CreateGlitchTexture_private(const char *name, int width, int height, int format, bool8 mipMaps, bool8 onlyClientLevel0)
{
	return texture_new(name, TT_2D, width, height, 1, format, mipMaps);
}

texture *Texture_CreateGlitchTexture3D_private(const char *name, int width, int height, int depth, int format, bool8 mipMaps)
{
	return texture_new(name, TT_3D, width, height, depth, format, mipMaps);
}

texture *Texture_CreateGlitchTextureCube_private(const char *name, int width, int height, int format, bool8 mipMaps)
{
	return texture_new(name, TT_CUBE, width, height, 1, format, mipMaps);
}

texture *Texture_GetGlitchTexture_private(const char *name)
{
	pthread_mutex_lock(&textures_lock);
	texture *t = textures;
	while (t && strcmp(t->name, name))
		t = t->next;
	if (t)
		t->refs++;
	pthread_mutex_unlock(&textures_lock);
	return t;
}

/* This renderer decodes no image files: the raw .16f format is read by the engine itself (0 here),
 * any other file gives a blank 1x1 placeholder under its name. */
texture *Texture_LoadGlitchTexture_private(const char *fileName, int options)
{
	const char *dot = strrchr(fileName, '.');
	if (dot && !strcmp(dot, ".16f"))
		return NULL;
	texture *t = Texture_GetGlitchTexture_private(fileName);
	return t ? t : texture_new(fileName, TT_2D, 1, 1, 1, (options & 2) ? 2 : 1, 0);
}

void Texture_Release_private(texture *self)
{
	pthread_mutex_lock(&textures_lock);
	int left = --self->refs;
	texture **link = &textures;
	while (!left && *link && *link != self)
		link = &(*link)->next;
	if (!left && *link)
		*link = self->next;
	pthread_mutex_unlock(&textures_lock);
	if (left)
		return;
	for (int l = 0; l < 16; l++)
		for (int f = 0; f < 6; f++)
			free(self->pixels[l][f]);
	free(self->name);
	free(self->debug_name);
	free(self);
}

void Texture_Destruct(texture *self) { Texture_Release_private(self); }

const char *Texture_GetName_private(texture *self) { return self->name; }
void Texture_SetName_private(texture *self, const char *name) { free(self->name); self->name = copy_string(name); }
const char *Texture_GetDebugName_private(texture *self) { return self->debug_name; }
void Texture_SetDebugName_private(texture *self, const char *value) { free(self->debug_name); self->debug_name = copy_string(value); }
int Texture_GetWidth_private(texture *self) { return self->width; }
int Texture_GetHeight_private(texture *self) { return self->height; }
int Texture_GetDepth_private(texture *self) { return self->depth; }
int Texture_GetPixelFormat_private(texture *self) { return self->format; }
int Texture_GetTextureType_private(texture *self) { return self->type; }
int Texture_GetLevelCount_private(texture *self) { return self->levels; }
int Texture_GetLevelWidth_private(texture *self, int level) { return level_extent(self->width, level); }
int Texture_GetLevelHeight_private(texture *self, int level) { return level_extent(self->height, level); }
int Texture_GetLevelDepth_private(texture *self, int level) { return level_extent(self->depth, level); }
int Texture_GetLevelPitch_private(texture *self, int level) { return level_extent(self->width, level) * pixel_size(self->format); }
int Texture_GetLevelSlicePitch_private(texture *self, int level) { return Texture_GetLevelPitch_private(self, level) * level_extent(self->height, level); }
int Texture_GetLevelSizeInBytes_private(texture *self, int level) { return Texture_GetLevelSlicePitch_private(self, level) * level_extent(self->depth, level); }

int Texture_GetSizeInBytes_private(texture *self)
{
	int size = 0;
	for (int l = 0; l < self->levels; l++)
		size += Texture_GetLevelSizeInBytes_private(self, l) * (self->type == TT_CUBE ? 6 : 1);
	return size;
}

static unsigned char *level_pixels(texture *self, int level, int face)
{
	return level >= 0 && level < self->levels && face >= 0 && face < 6 ? self->pixels[level][face] : NULL;
}

static void copy_level(texture *self, int level, int face, void *to, const void *from)
{
	if (level_pixels(self, level, face))
		memcpy(to, from, Texture_GetLevelSizeInBytes_private(self, level));
}

void Texture_SetPixels_private(texture *self, int level, const void *data) { copy_level(self, level, 0, level_pixels(self, level, 0), data); }
void Texture_GetPixels_private(texture *self, int level, void *data) { copy_level(self, level, 0, data, level_pixels(self, level, 0)); }
void Texture_SetCubePixels_private(texture *self, int level, int face, const void *data) { copy_level(self, level, face, level_pixels(self, level, face), data); }
void Texture_GetCubePixels_private(texture *self, int level, int face, void *data) { copy_level(self, level, face, data, level_pixels(self, level, face)); }

/* Each level is its upper level's top-left quarter sampled every other pixel. */
void Texture_GenerateMipMaps_private(texture *self)
{
	int size = pixel_size(self->format);
	for (int l = 1; l < self->levels; l++)
		for (int f = 0; f < (self->type == TT_CUBE ? 6 : 1); f++) {
			int w = level_extent(self->width, l), h = level_extent(self->height, l), uw = level_extent(self->width, l - 1), uh = level_extent(self->height, l - 1);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					memcpy(self->pixels[l][f] + (y * w + x) * size,
						self->pixels[l - 1][f] + ((y * 2 < uh ? y * 2 : uh - 1) * uw + (x * 2 < uw ? x * 2 : uw - 1)) * size, size);
		}
}

void Texture_SetMagFilter_private(texture *self, int filterType) { self->mag_filter = filterType; }
int Texture_GetMagFilter_private(texture *self) { return self->mag_filter; }
void Texture_SetMinFilter_private(texture *self, int filterType) { self->min_filter = filterType; }
int Texture_GetMinFilter_private(texture *self) { return self->min_filter; }
void Texture_SetAnisotropy_private(texture *self, float value) { self->anisotropy = value; }
float Texture_GetAnisotropy_private(texture *self) { return self->anisotropy; }

void Texture_SetTextureFilter_private(texture *self, int magFilterType, int minFilterType, float anisotropy)
{
	self->mag_filter = magFilterType;
	self->min_filter = minFilterType;
	self->anisotropy = anisotropy;
}

void Texture_SetWrapMode_private(texture *self, int value) { self->wrap = value; }
int Texture_GetWrapMode_private(texture *self) { return self->wrap; }

/* Writes the first level's pixels as they are. */
void Texture_Save_private(texture *self, const char *fileName)
{
	FILE *f = fopen(fileName, "wb");
	if (!f)
		return;
	fwrite(self->pixels[0][0], 1, Texture_GetLevelSizeInBytes_private(self, 0), f);
	fclose(f);
}

void Texture_OnDataChanged(const char *fileName) { }
/* RGBA8, RGBA8_SRGB, BGRA8, RGBA16F, RGBA32F and A2_BGR10 have alpha. */
bool8 Texture_HasAlpha_private(int pf) { return pf == 1 || pf == 2 || pf == 3 || pf == 9 || pf == 10 || pf == 11; }
bool8 Texture_IsSRGB_private(int pf) { return pf == 2; }
float Texture_GetDefaultAnisotropy(void) { return default_anisotropy; }
void Texture_SetDefaultAnisotropy(float value) { default_anisotropy = value; }

/* ---- Post-process: the stack of render targets drawn into ---- */

static void *target_stack[32];
static int target_depth;

void PostProcessManager_PushRenderTarget_private(void *target) { if (target_depth < 32) target_stack[target_depth++] = target; }
void PostProcessManager_PopRenderTarget_private(void) { if (target_depth > 0) target_depth--; }
void PostProcessManager_ClearBuffers_private(void) { }
/* This renderer has none of the optional driver features. */
bool8 PostProcessManager_QueryFeature(int feature) { return 0; }

/* ---- Technique maps: the maps ("<map id=...>") of the module last loaded ---- */

typedef struct {
	char **names;
	int count, current;
} technique_map_manager;

technique_map_manager *TechniqueMapManagerComponent_Construct(void)
{
	technique_map_manager *self = calloc(1, sizeof(technique_map_manager));
	self->current = -1;
	return self;
}

void TechniqueMapManagerComponent_Unload_private(technique_map_manager *self)
{
	for (int i = 0; i < self->count; i++)
		free(self->names[i]);
	free(self->names);
	self->names = NULL;
	self->count = 0;
	self->current = -1;
}

void TechniqueMapManagerComponent_Destruct(technique_map_manager *self)
{
	TechniqueMapManagerComponent_Unload_private(self);
	free(self);
}

void TechniqueMapManagerComponent_LoadFromText_private(technique_map_manager *self, const char *text, int len)
{
	char *s = malloc(len + 1), *at = s;
	memcpy(s, text, len);
	s[len] = 0;
	while ((at = strstr(at, "<map ")) != NULL) {
		char *id = strstr(at, "id=\""), *end = strchr(at, '>');
		at += 5;
		if (!id || (end && id > end))
			continue;
		id += 4;
		char *close = strchr(id, '"');
		if (!close)
			break;
		self->names = realloc(self->names, (self->count + 1) * sizeof(char *));
		self->names[self->count] = calloc(1, close - id + 1);
		memcpy(self->names[self->count++], id, close - id);
	}
	free(s);
}

void TechniqueMapManagerComponent_LoadFromFile_private(technique_map_manager *self, const char *fileName)
{
	FILE *f = fopen(fileName, "rb");
	if (!f)
		return;
	fseek(f, 0, SEEK_END);
	long len = ftell(f);
	fseek(f, 0, SEEK_SET);
	char *text = malloc(len + 1);
	len = (long)fread(text, 1, len, f);
	fclose(f);
	TechniqueMapManagerComponent_LoadFromText_private(self, text, (int)len);
	free(text);
}

int TechniqueMapManagerComponent_GetCurrentTechniqueMap_private(technique_map_manager *self) { return self->current; }
void TechniqueMapManagerComponent_SetCurrentTechniqueMap_private(technique_map_manager *self, int value) { self->current = value >= 0 && value < self->count ? value : -1; }
int TechniqueMapManagerComponent_GetTechniqueMapCount_private(technique_map_manager *self) { return self->count; }
const char *TechniqueMapManagerComponent_GetTechniqueMapName_private(technique_map_manager *self, int index) { return index >= 0 && index < self->count ? self->names[index] : NULL; }

int TechniqueMapManagerComponent_GetTechniqueMapIndex_private(technique_map_manager *self, const char *name)
{
	for (int i = 0; i < self->count; i++)
		if (!strcmp(self->names[i], name))
			return i;
	return -1;
}

/* ---- Material user data: the renderer's per-node material settings ---- */

typedef struct { bool8 sort_by_material; } material_user_data;

material_user_data *MaterialUserData_Construct(void) { return calloc(1, sizeof(material_user_data)); }
void MaterialUserData_Destruct(material_user_data *self) { free(self); }
void *MaterialUserData_Get(material_user_data *self) { return self; }
bool8 MaterialUserData_GetSortByMaterial(material_user_data *self) { return self->sort_by_material; }
void MaterialUserData_SetSortByMaterial(material_user_data *self, bool8 sortByMaterial) { self->sort_by_material = sortByMaterial; }

/* ---- Shadow maps: settings and the registered casters ---- */

typedef struct {
	game_object *owner;
	int size, depth_format, cascades;
	float color[4], constant_offset, normal_offset, splits[4], interstice, min_y, max_y;
	vec3 direction;
	bool8 stabilizer, override_near_far, active;
	void **casters;
	int caster_count;
} shadow_map;

static bool8 use_sampler_2d_shadow;

shadow_map *ShadowMapComponent_Construct(void)
{
	shadow_map *self = calloc(1, sizeof(shadow_map));
	self->size = 1024;
	self->cascades = 1;
	self->direction = v3(0, -1, 0);
	self->color[3] = 1;
	return self;
}

void ShadowMapComponent_Destruct(shadow_map *self) { free(self->casters); free(self); }

void ShadowMapComponent_RegisterCaster_private(shadow_map *self, void *caster)
{
	for (int i = 0; i < self->caster_count; i++)
		if (self->casters[i] == caster)
			return;
	self->casters = realloc(self->casters, (self->caster_count + 1) * sizeof(void *));
	self->casters[self->caster_count++] = caster;
}

void ShadowMapComponent_UnregisterCaster_private(shadow_map *self, void *caster)
{
	for (int i = 0; i < self->caster_count; i++)
		if (self->casters[i] == caster)
			self->casters[i--] = self->casters[--self->caster_count];
}

int ShadowMapComponent_GetShadowMapSize(shadow_map *self) { return self->size; }
void ShadowMapComponent_SetShadowMapSize(shadow_map *self, int value) { self->size = value; }
void ShadowMapComponent_GetColor(shadow_map *self, float *ret) { memcpy(ret, self->color, sizeof(self->color)); }
void ShadowMapComponent_SetColor(shadow_map *self, const float *value) { memcpy(self->color, value, sizeof(self->color)); }
bool8 ShadowMapComponent_GetEnableStabilizer(shadow_map *self) { return self->stabilizer; }
void ShadowMapComponent_SetEnableStabilizer(shadow_map *self, bool8 value) { self->stabilizer = value; }
int ShadowMapComponent_GetDepthPixelFormat_private(shadow_map *self) { return self->depth_format; }
void ShadowMapComponent_SetDepthPixelFormat_private(shadow_map *self, int value) { self->depth_format = value; }
void ShadowMapComponent_GetDirection(shadow_map *self, vec3 *ret) { *ret = self->direction; }
void ShadowMapComponent_SetDirection(shadow_map *self, const vec3 *value) { self->direction = *value; }
float ShadowMapComponent_GetConstantOffset(shadow_map *self) { return self->constant_offset; }
void ShadowMapComponent_SetConstantOffset(shadow_map *self, float value) { self->constant_offset = value; }
float ShadowMapComponent_GetNormalOffset(shadow_map *self) { return self->normal_offset; }
void ShadowMapComponent_SetNormalOffset(shadow_map *self, float value) { self->normal_offset = value; }
int ShadowMapComponent_GetCascadeCount(shadow_map *self) { return self->cascades; }
void ShadowMapComponent_SetCascadeCount(shadow_map *self, int value) { self->cascades = value; }
float ShadowMapComponent_GetCascadeSplit(shadow_map *self, int i) { return i >= 0 && i < 4 ? self->splits[i] : 0; }
void ShadowMapComponent_SetCascadeSplit(shadow_map *self, int i, float value) { if (i >= 0 && i < 4) self->splits[i] = value; }
float ShadowMapComponent_GetCascadeIntersticeSize(shadow_map *self) { return self->interstice; }
void ShadowMapComponent_SetCascadeIntersticeSize(shadow_map *self, float value) { self->interstice = value; }
bool8 ShadowMapComponent_GetOverrideNearFar_private(shadow_map *self) { return self->override_near_far; }
void ShadowMapComponent_SetOverrideNearFar_private(shadow_map *self, bool8 value) { self->override_near_far = value; }
float ShadowMapComponent_GetSceneMinY_private(shadow_map *self) { return self->min_y; }
void ShadowMapComponent_SetSceneMinY_private(shadow_map *self, float value) { self->min_y = value; }
float ShadowMapComponent_GetSceneMaxY_private(shadow_map *self) { return self->max_y; }
void ShadowMapComponent_SetSceneMaxY_private(shadow_map *self, float value) { self->max_y = value; }
void ShadowMapComponent_SetOwner_private(shadow_map *self, game_object *owner) { self->owner = owner; }
void ShadowMapComponent_OnActivate_private(shadow_map *self) { self->active = 1; }
void ShadowMapComponent_OnDeactivate_private(shadow_map *self) { self->active = 0; }
void ShadowMapComponent_PrepareShadowMapRender_private(shadow_map *self, void *camera) { }
void ShadowMapComponent_RenderDebug_private(shadow_map *self) { }
bool8 ShadowMapComponent_GetUseSampler2DShadow(void) { return use_sampler_2d_shadow; }
void ShadowMapComponent_SetUseSampler2DShadow(bool8 use) { use_sampler_2d_shadow = use; }

/* ---- GameView extras ---- */

typedef struct { int draw_calls, triangles, fps; } render_stats;

/* Nothing is drawn, so a view's render has no draw calls. */
render_stats GameView_GetRenderStats(void *self) { render_stats s = { 0, 0, 0 }; return s; }
void GameView_CaptureScreen_private(void *self) { }

/* ---- The menu renderer's hooks that MenuManager's static constructor hands over (the post-process
 * chain subscribes to its render events). Kept weak: the menus' own stand-in, where there is one,
 * defines them and is linked instead. ---- */

typedef void (*callback)(void);
static callback menu_hooks[10];

#define WEAK __attribute__((weak))
WEAK void MenuManager_SetGetFontParamsProc(callback proc) { menu_hooks[0] = proc; }
WEAK void MenuManager_SetOnGameSwfRenderEventProc(callback before, callback after) { menu_hooks[1] = before; menu_hooks[2] = after; }
WEAK void MenuManager_SetGetTextureProc(callback proc) { menu_hooks[3] = proc; }
WEAK void MenuManager_SetOnLoading(callback begin, callback end) { menu_hooks[4] = begin; menu_hooks[5] = end; }
WEAK void MenuManager_SetPushZip(callback proc) { menu_hooks[6] = proc; }
WEAK void MenuManager_SetPopZip(callback proc) { menu_hooks[7] = proc; }
WEAK void MenuManager_SetHyperlinkCallback(callback proc) { menu_hooks[8] = proc; }
WEAK void MenuManager_SetScreenConnectionCallbacks(callback connected, callback disconnected) { menu_hooks[9] = connected; (void)disconnected; }
