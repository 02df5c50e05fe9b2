/* Stand-in for the native Collada factory's shader defines (ColladaFactory_* in
 * Ixtarex.Engine.ColladaFactory.cs): the defines the engine adds are kept, each once, in the order
 * they came, until removed, and given back by index. No shader is compiled with them. */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **defines;
static int define_count;

static int index_of(const char *define)
{
	for (int i = 0; i < define_count; i++)
		if (!strcmp(defines[i], define))
			return i;
	return -1;
}

int ColladaFactory_GetShaderDefinesCount(void)
{
	pthread_mutex_lock(&lock);
	int count = define_count;
	pthread_mutex_unlock(&lock);
	return count;
}

const char *ColladaFactory_GetShaderDefine(int i)
{
	pthread_mutex_lock(&lock);
	const char *define = i >= 0 && i < define_count ? defines[i] : NULL;
	pthread_mutex_unlock(&lock);
	return define;
}

void ColladaFactory_AddShaderDefine(const char *define)
{
	pthread_mutex_lock(&lock);
	if (index_of(define) < 0) {
		defines = realloc(defines, (define_count + 1) * sizeof(char *));
		defines[define_count++] = strdup(define);
	}
	pthread_mutex_unlock(&lock);
}

void ColladaFactory_RemoveShaderDefine(const char *define)
{
	pthread_mutex_lock(&lock);
	int i = index_of(define);
	if (i >= 0) {
		free(defines[i]);
		memmove(&defines[i], &defines[i + 1], (define_count - i - 1) * sizeof(char *));
		define_count--;
	}
	pthread_mutex_unlock(&lock);
}
