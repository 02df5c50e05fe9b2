/* Stand-in for the native static batcher behind StaticBatchingComponent_* (StaticBatchingComponent.cs)
 * and the batched Collada databases of ColladaFactory (Ixtarex.Engine.ColladaFactory.cs). A batch
 * scene node's archive is, for this stand-in, a text file with one line a segment (the segment's
 * handle is its line number): its batch and its vertex count. Loading it asks the engine for each
 * batch's material through the registered callback and keeps it. The original meshes are kept as
 * they are; nothing is merged or drawn. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef void (*segment_compile_callback)(int batchSceneNodeIdx, int meshIdx, int partIdx, int segmentHandle);
typedef void *(*batch_material_callback)(int batchSceneNodeIdx, int batchIdx);

typedef struct {
	int segment_count, batch_count;
	int *batches, *vertex_counts;
	bool8 *hidden;
	void **materials;
} batch_scene_node;

typedef struct {
	scene_node_component base;
	batch_scene_node *nodes;
	int node_count;
	bool8 run_time_transform, batch_inactive_mesh, cast_shadow;
} static_batching;

static segment_compile_callback segment_compile;
static batch_material_callback batch_material;
static char **batched_dbs;
static int batched_db_count;

static_batching *StaticBatchingComponent_Construct(void)
{
	return (static_batching *)ne_component_add(calloc(1, sizeof(static_batching)));
}

void StaticBatchingComponent_SetSegmentCompileCallback(segment_compile_callback callback) { segment_compile = callback; }
void StaticBatchingComponent_SetBatchMaterialCallback(batch_material_callback callback) { batch_material = callback; }
bool8 StaticBatchingComponent_GetUseRunTimeTransformSceneNode(static_batching *self) { return self->run_time_transform; }
void StaticBatchingComponent_SetUseRunTimeTransformSceneNode(static_batching *self, bool8 value) { self->run_time_transform = value; }
bool8 StaticBatchingComponent_GetBatchInactiveMesh(static_batching *self) { return self->batch_inactive_mesh; }
void StaticBatchingComponent_SetBatchInactiveMesh(static_batching *self, bool8 value) { self->batch_inactive_mesh = value; }
void StaticBatchingComponent_SetCastShadow_private(static_batching *self, bool8 castShadow) { self->cast_shadow = castShadow; }

void StaticBatchingComponent_ClearBatchSceneNodes_private(static_batching *self)
{
	for (int i = 0; i < self->node_count; i++) {
		batch_scene_node *n = &self->nodes[i];
		free(n->batches); free(n->vertex_counts); free(n->hidden); free(n->materials);
	}
	free(self->nodes);
	self->nodes = NULL;
	self->node_count = 0;
}

/* The originals stay: this stand-in draws nothing, so they cost nothing to keep. */
void StaticBatchingComponent_FreeMeshBuffers_private(static_batching *self, void **meshComponentPtrs, int count) { }
void StaticBatchingComponent_FreeMeshes_private(static_batching *self, void **meshComponentPtrs, int count) { }
void StaticBatchingComponent_ResetDriverBindings(static_batching *self, void **meshComponentPtrs, int count) { }

bool8 StaticBatchingComponent_LoadBatchSceneNode_private(static_batching *self, const char *archivePath, int batchSceneNodeIdx,
	const int *renderLayers, int renderLayerCount, bool8 optimizeBufferForSpace)
{
	FILE *file = fopen(archivePath, "r");
	if (!file)
		return 0;
	if (batchSceneNodeIdx >= self->node_count) {
		self->nodes = realloc(self->nodes, (batchSceneNodeIdx + 1) * sizeof(batch_scene_node));
		memset(self->nodes + self->node_count, 0, (batchSceneNodeIdx + 1 - self->node_count) * sizeof(batch_scene_node));
		self->node_count = batchSceneNodeIdx + 1;
	}
	batch_scene_node *n = &self->nodes[batchSceneNodeIdx];
	int batch, vertices;
	while (fscanf(file, "%d %d", &batch, &vertices) == 2) {
		n->batches = realloc(n->batches, (n->segment_count + 1) * sizeof(int));
		n->vertex_counts = realloc(n->vertex_counts, (n->segment_count + 1) * sizeof(int));
		n->hidden = realloc(n->hidden, n->segment_count + 1);
		n->batches[n->segment_count] = batch;
		n->vertex_counts[n->segment_count] = vertices;
		n->hidden[n->segment_count++] = 0;
		if (batch >= n->batch_count)
			n->batch_count = batch + 1;
	}
	fclose(file);
	n->materials = calloc(n->batch_count + 1, sizeof(void *));
	for (int b = 0; b < n->batch_count && batch_material; b++)
		n->materials[b] = batch_material(batchSceneNodeIdx, b);
	return 1;
}

static batch_scene_node *node_at(static_batching *self, int index) { return index >= 0 && index < self->node_count ? &self->nodes[index] : NULL; }

int StaticBatchingComponent_GetBatchCount(static_batching *self, int batchSceneNodeIdx)
{
	batch_scene_node *n = node_at(self, batchSceneNodeIdx);
	return n ? n->batch_count : 0;
}

int StaticBatchingComponent_GetSegmentBatch(static_batching *self, int batchSceneNodeIdx, int segment)
{
	batch_scene_node *n = node_at(self, batchSceneNodeIdx);
	return n && segment >= 0 && segment < n->segment_count ? n->batches[segment] : -1;
}

int StaticBatchingComponent_GetSegmentVertexCount_private(static_batching *self, int batchSceneNodeIdx, int segmentHandle)
{
	batch_scene_node *n = node_at(self, batchSceneNodeIdx);
	return n && segmentHandle >= 0 && segmentHandle < n->segment_count ? n->vertex_counts[segmentHandle] : 0;
}

void StaticBatchingComponent_SetSegmentVisibility(static_batching *self, int batchSceneNodeIdx, int segmentHandle, bool8 visible)
{
	batch_scene_node *n = node_at(self, batchSceneNodeIdx);
	if (n && segmentHandle >= 0 && segmentHandle < n->segment_count)
		n->hidden[segmentHandle] = !visible;
}

/* The material of the segment's batch; no attribute map is kept. */
void StaticBatchingComponent_GetBatchMaterial(static_batching *self, int batchSceneNodeIdx, int segment, void **material, void **attributeMap)
{
	int batch = StaticBatchingComponent_GetSegmentBatch(self, batchSceneNodeIdx, segment);
	*material = batch >= 0 ? self->nodes[batchSceneNodeIdx].materials[batch] : NULL;
	*attributeMap = NULL;
}

void *StaticBatchingComponent_GetBatchMesh_private(static_batching *self, int batchSceneNodeIdx) { return node_at(self, batchSceneNodeIdx); }

/* The Collada files whose scenes were batched, by file name. */
void ColladaFactory_ClearBatchedColladaDb(void)
{
	for (int i = 0; i < batched_db_count; i++)
		free(batched_dbs[i]);
	free(batched_dbs);
	batched_dbs = NULL;
	batched_db_count = 0;
}

void ColladaFactory_AddBatchedColladaDb(const char *path)
{
	batched_dbs = realloc(batched_dbs, (batched_db_count + 1) * sizeof(char *));
	batched_dbs[batched_db_count++] = strdup(path);
}
