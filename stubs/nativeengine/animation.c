/* Stand-in for the animation engine behind AnimationBinderComponent_* (AnimationBinder.cpp.cs),
 * AnimationCullerComponent_* (AnimationCullerComponent.extern.cs) and the animators of the Collada
 * database stand-in (stubs/engine/ColladaDatabase.cs): an animator keeps the clips it is given
 * (name, start and end in seconds); a binder bound to it takes its clips and keeps its current
 * clip, time, loop and time scale as set. A binder is a scene-node component. Nothing is animated. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef struct { char *name; float start, end; } clip;

typedef struct clip_set {
	const void *key;
	clip *clips;
	int count;
	struct clip_set *next;
} clip_set;

typedef struct binder {
	const scene_node_component *component;
	const void *animator;
	int current;
	float time_ms, time_scale;
	bool8 loop, active, package;
	struct binder *next;
} binder;

typedef struct { game_object *owner; bool8 started; } culler;

scene_node_component *SceneNodeComponent_Construct(void);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static clip_set *animators;
static binder *binders;

static clip_set *clips_of(const void *animator)
{
	for (clip_set *s = animators; s; s = s->next)
		if (s->key == animator)
			return s;
	return NULL;
}

/* Collada stand-in: a clip of a constructed animator, in the file's order. */
void ColladaAnimator_AddClip(const void *animator, const char *name, float start, float end)
{
	pthread_mutex_lock(&lock);
	clip_set *s = clips_of(animator);
	if (!s) {
		s = calloc(1, sizeof(clip_set));
		s->key = animator;
		s->next = animators;
		animators = s;
	}
	s->clips = realloc(s->clips, (s->count + 1) * sizeof(clip));
	s->clips[s->count++] = (clip){ strdup(name), start, end };
	pthread_mutex_unlock(&lock);
}

/* Collada stand-in: the animator's record is freed, so its clips go. */
void ColladaAnimator_Release(const void *animator)
{
	pthread_mutex_lock(&lock);
	for (clip_set **link = &animators; *link; link = &(*link)->next)
		if ((*link)->key == animator) {
			clip_set *s = *link;
			*link = s->next;
			for (int i = 0; i < s->count; i++)
				free(s->clips[i].name);
			free(s->clips);
			free(s);
			break;
		}
	pthread_mutex_unlock(&lock);
}

static binder *find(const scene_node_component *self)
{
	for (binder *b = binders; b; b = b->next)
		if (b->component == self)
			return b;
	return NULL;
}

/* The binder's state; the component's memory may be reused by a later binder, which starts anew. */
static binder *state(const scene_node_component *self)
{
	binder *b = find(self);
	if (!b) {
		b = calloc(1, sizeof(binder));
		b->component = self;
		b->next = binders;
		binders = b;
	}
	return b;
}

static const clip *clip_at(const binder *b, int index)
{
	clip_set *s = b ? clips_of(b->animator) : NULL;
	return s && index >= 0 && index < s->count ? &s->clips[index] : NULL;
}

scene_node_component *AnimationBinderComponent_Construct(void)
{
	scene_node_component *self = SceneNodeComponent_Construct();
	pthread_mutex_lock(&lock);
	binder *b = state(self);
	b->animator = NULL;
	b->current = 0;
	b->time_ms = 0;
	b->time_scale = 1;
	b->loop = b->active = b->package = 0;
	pthread_mutex_unlock(&lock);
	return self;
}

void AnimationBinderComponent_BindAnimationToNode_private(scene_node_component *self, game_object *gameObject, const void *animatorSet, bool8 isAnimPackage, const char *uid)
{
	(void)gameObject; (void)uid;
	pthread_mutex_lock(&lock);
	binder *b = state(self);
	b->animator = animatorSet;
	b->package = isAnimPackage;
	pthread_mutex_unlock(&lock);
}

#define WITH_BINDER(type, fallback, expr) \
	type result = fallback; \
	pthread_mutex_lock(&lock); \
	binder *b = state(self); \
	(void)b; \
	result = (expr); \
	pthread_mutex_unlock(&lock); \
	return result

const char *AnimationBinderComponent_GetClipName(scene_node_component *self, int idx)
{
	WITH_BINDER(const char *, NULL, clip_at(b, idx) ? clip_at(b, idx)->name : NULL);
}

int AnimationBinderComponent_GetClipIndex(scene_node_component *self, const char *name)
{
	int result = -1;
	pthread_mutex_lock(&lock);
	clip_set *s = clips_of(state(self)->animator);
	for (int i = 0; s && name && i < s->count; i++)
		if (!strcmp(s->clips[i].name, name)) {
			result = i;
			break;
		}
	pthread_mutex_unlock(&lock);
	return result;
}

int AnimationBinderComponent_GetClipCount(scene_node_component *self)
{
	WITH_BINDER(int, 0, clips_of(b->animator) ? clips_of(b->animator)->count : 0);
}

void AnimationBinderComponent_SetCurrentClip_private(scene_node_component *self, int value)
{
	pthread_mutex_lock(&lock);
	state(self)->current = value;
	pthread_mutex_unlock(&lock);
}

int AnimationBinderComponent_GetCurrentClip_private(scene_node_component *self)
{
	WITH_BINDER(int, 0, b->current);
}

/* Clip times and lengths are in milliseconds, like TimeMS. */
float AnimationBinderComponent_GetClipStartTime(scene_node_component *self, int idx)
{
	WITH_BINDER(float, 0, clip_at(b, idx) ? clip_at(b, idx)->start * 1000 : 0);
}

float AnimationBinderComponent_GetClipEndTime(scene_node_component *self, int idx)
{
	WITH_BINDER(float, 0, clip_at(b, idx) ? clip_at(b, idx)->end * 1000 : 0);
}

float AnimationBinderComponent_GetClipLength(scene_node_component *self, int clip)
{
	WITH_BINDER(float, 0, clip_at(b, clip) ? (clip_at(b, clip)->end - clip_at(b, clip)->start) * 1000 : 0);
}

float AnimationBinderComponent_GetCurrentClipLength(scene_node_component *self)
{
	WITH_BINDER(float, 0, clip_at(b, b->current) ? (clip_at(b, b->current)->end - clip_at(b, b->current)->start) * 1000 : 0);
}

bool8 AnimationBinderComponent_HasMaterialAnimationTrack(scene_node_component *self)
{
	(void)self;
	return 0;
}

/* The time into the current clip: TimeMS in milliseconds, Time in seconds. */
void AnimationBinderComponent_SetTimeMS(scene_node_component *self, float value)
{
	pthread_mutex_lock(&lock);
	state(self)->time_ms = value;
	pthread_mutex_unlock(&lock);
}

float AnimationBinderComponent_GetTimeMS(scene_node_component *self)
{
	WITH_BINDER(float, 0, b->time_ms);
}

float AnimationBinderComponent_GetTimeMSMin(scene_node_component *self)
{
	(void)self;
	return 0;
}

void AnimationBinderComponent_SetTime(scene_node_component *self, float value)
{
	AnimationBinderComponent_SetTimeMS(self, value * 1000);
}

float AnimationBinderComponent_GetTime(scene_node_component *self)
{
	return AnimationBinderComponent_GetTimeMS(self) / 1000;
}

void AnimationBinderComponent_SetLoop_private(scene_node_component *self, bool8 loop)
{
	pthread_mutex_lock(&lock);
	state(self)->loop = loop;
	pthread_mutex_unlock(&lock);
}

bool8 AnimationBinderComponent_GetLoop_private(scene_node_component *self)
{
	WITH_BINDER(bool8, 0, b->loop);
}

void AnimationBinderComponent_SetTimeScale(scene_node_component *self, float timeScale)
{
	pthread_mutex_lock(&lock);
	state(self)->time_scale = timeScale;
	pthread_mutex_unlock(&lock);
}

float AnimationBinderComponent_GetTimeScale(scene_node_component *self)
{
	WITH_BINDER(float, 1, b->time_scale);
}

void AnimationBinderComponent_Activate_private(scene_node_component *self)
{
	self->active = 1;
	pthread_mutex_lock(&lock);
	state(self)->active = 1;
	pthread_mutex_unlock(&lock);
}

void AnimationBinderComponent_Deactivate_private(scene_node_component *self)
{
	self->active = 0;
	pthread_mutex_lock(&lock);
	state(self)->active = 0;
	pthread_mutex_unlock(&lock);
}

culler *AnimationCullerComponent_Construct(void)
{
	return calloc(1, sizeof(culler));
}

void AnimationCullerComponent_Destruct(culler *self)
{
	free(self);
}

void AnimationCullerComponent_Start_private(culler *self, game_object *gameObjectOwner)
{
	self->owner = gameObjectOwner;
	self->started = 1;
}

void AnimationCullerComponent_Stop_private(culler *self)
{
	self->started = 0;
}

/* A game object bound to a scene of the Collada stand-in (ConvertToColladaRootNode's dummy root):
 * the stand-in's scenes are records, not nodes of this engine, so the object keeps its own node
 * and its children. */
void GameObject_BindToExistingSceneNode_private(game_object *self, const void *sceneNode, bool8 keepChildren)
{
	(void)self; (void)sceneNode; (void)keepChildren;
}

/* The bracket around an actor's pose copy: the stand-in applies each transform as it is set, so
 * there is nothing to hold back until the end. */
void GameObject_BeginTransformUpdate_private(game_object *self) { (void)self; }
void GameObject_EndTransformUpdate_private(game_object *self) { (void)self; }
