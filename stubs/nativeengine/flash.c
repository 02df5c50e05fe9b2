/* Stand-in for the native Flash players behind FlashEngine.cs, MenuComponent.cs, MenuManager.cs and
 * NativeTextfield.cs. It keeps what it is told and draws nothing. A menu's load asks the manager's
 * file hook for its file between the loading hooks; a menu's render calls the manager's render
 * hooks; an event a menu dispatches reaches the listeners added under its name; a text field's
 * metrics are its lines at its font size. Two calls are the player's script side, for a host or a
 * test: MenuComponent_CallNativeFunction (a script calling a function the menu overrides) and
 * MenuManager_RequestFontParams (a text field asking for its font). */
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

static char *dup_str(const char *s) { return s ? strdup(s) : NULL; }
static int same(const char *a, const char *b) { return strcmp(a ? a : "", b ? b : "") == 0; }

/* FlashEngine */
typedef struct {
	bool8 initialized;
	float font_max_scale, font_scale;
	float glyph_cache[2], bitmap_cache[2];
	int blend_mode, mask_depth, filters;
	bool8 submitting_mask;
} flash_engine;

flash_engine *FlashEngine_Construct(void)
{
	flash_engine *self = calloc(1, sizeof(flash_engine));
	self->font_max_scale = self->font_scale = 1;
	self->glyph_cache[0] = self->glyph_cache[1] = self->bitmap_cache[0] = self->bitmap_cache[1] = 2048;
	return self;
}

void FlashEngine_Destruct(flash_engine *self) { free(self); }
void FlashEngine_Init(flash_engine *self) { self->initialized = 1; }
void FlashEngine_BeginSubmitMask(flash_engine *self) { self->submitting_mask = 1; self->mask_depth++; }
void FlashEngine_EndSubmitMask(flash_engine *self) { self->submitting_mask = 0; }
void FlashEngine_DisableMask(flash_engine *self) { if (self->mask_depth > 0) self->mask_depth--; }
void FlashEngine_SetBlendMode(flash_engine *self, int blendMode) { self->blend_mode = blendMode; }
void FlashEngine_AddFilter(flash_engine *self, void *fParams, void *bParams, int id) { self->filters++; }
void FlashEngine_BeginFilter(flash_engine *self, float x, float y, float width, float height) { }
void FlashEngine_EndFilter(flash_engine *self, float x, float y, float width, float height) { self->filters = 0; }
float FlashEngine_GetFontMaxScale(flash_engine *self) { return self->font_max_scale; }
void FlashEngine_SetFontMaxScale(flash_engine *self, float maxScale) { self->font_max_scale = maxScale; }
void FlashEngine_SetFontScale(flash_engine *self, float scale) { self->font_scale = scale; }
void FlashEngine_GetGlyphTextureCacheSize(flash_engine *self, float *ret) { memcpy(ret, self->glyph_cache, sizeof(self->glyph_cache)); }
void FlashEngine_SetGlyphTextureCacheSize(flash_engine *self, const float *size) { memcpy(self->glyph_cache, size, sizeof(self->glyph_cache)); }
void FlashEngine_GetBitmapTextureCacheSize(flash_engine *self, float *ret) { memcpy(ret, self->bitmap_cache, sizeof(self->bitmap_cache)); }
void FlashEngine_SetBitmapTextureCacheSize(flash_engine *self, const float *size) { memcpy(self->bitmap_cache, size, sizeof(self->bitmap_cache)); }

/* MenuManager: the hooks the menus call back. */
typedef void (*void_proc)(void);
typedef bool8 (*push_zip_proc)(const char *relativePath, bool8 needsBuildOnWin);
typedef int (*font_params_proc)(const char *name, int size, void *nativeStruct);
typedef char *(*get_file_proc)(const char *path);
typedef void *(*get_texture_proc)(const char *exportName);
typedef void (*hyperlink_proc)(const char *url);

typedef struct text_override { char *id, *text; struct text_override *next; } text_override;

static struct {
	void *targets[2];
	hyperlink_proc hyperlink;
	font_params_proc font_params;
	void_proc before_render, after_render, begin_loading, end_loading, pop_zip, connected, disconnected;
	get_file_proc get_file;
	get_texture_proc get_texture;
	push_zip_proc push_zip;
	char *fonts[64];
	int font_count, glyph_texture_size, iap_time_limit;
	float font_scale;
	bool8 low_res, invert_rtl;
	text_override *texts;
} manager = { .glyph_texture_size = 2048, .font_scale = 1 };

void MenuManager_InitTargets(void *rt1, void *rt2) { manager.targets[0] = rt1; manager.targets[1] = rt2; }

void MenuManager_OverrideText(const char *id, const char *text)
{
	text_override *t = malloc(sizeof(text_override));
	t->id = dup_str(id);
	t->text = dup_str(text);
	t->next = manager.texts;
	manager.texts = t;
}

static void reset_texts(void)
{
	while (manager.texts) {
		text_override *t = manager.texts;
		manager.texts = t->next;
		free(t->id);
		free(t->text);
		free(t);
	}
}

void MenuManager_ResetMenuTexts(const char *tableName) { reset_texts(); }
void MenuManager_ResetMenuTexts0(void) { reset_texts(); }

void MenuManager_ClearFonts(void)
{
	while (manager.font_count > 0)
		free(manager.fonts[--manager.font_count]);
}

const char *MenuManager_GetFont(int idx) { return idx >= 0 && idx < manager.font_count ? manager.fonts[idx] : NULL; }
int MenuManager_GetFontCount(void) { return manager.font_count; }

void MenuManager_SetHyperlinkCallback(hyperlink_proc proc) { manager.hyperlink = proc; }
void MenuManager_SetGetFontParamsProc(font_params_proc proc) { manager.font_params = proc; }
void MenuManager_SetOnGameSwfRenderEventProc(void_proc before, void_proc after) { manager.before_render = before; manager.after_render = after; }
void MenuManager_SetOnGetFile_private(get_file_proc proc) { manager.get_file = proc; }
void MenuManager_SetOnLoading(void_proc begin, void_proc end) { manager.begin_loading = begin; manager.end_loading = end; }
void MenuManager_SetGetTextureProc(get_texture_proc proc) { manager.get_texture = proc; }
void MenuManager_SetPushZip(push_zip_proc proc) { manager.push_zip = proc; }
void MenuManager_SetPopZip(void_proc proc) { manager.pop_zip = proc; }
void MenuManager_SetScreenConnectionCallbacks(void_proc connected, void_proc disconnected) { manager.connected = connected; manager.disconnected = disconnected; }
int MenuManager_GetIAPTimeLimit_private(void) { return manager.iap_time_limit; }
void MenuManager_RiseASElementEvent(const char *swfName, const char *elementName, const char *eventName) { }
bool8 MenuManager_IsElementActive(const char *swfName, const char *elementName) { return 0; }
void MenuManager_ExitAppAndroid(void) { }
void MenuManager_ShowCannotGoBack(void) { }
void MenuManager_IGBShowNews(void) { }
void MenuManager_IGBShowForum(void) { }
void MenuManager_IGBShowCustomerCare(int banType) { }
void MenuManager_IGBShowMoreGames(void) { }
void MenuManager_IGBOpenURL(void) { }
void MenuManager_IGBShowRating(void) { }
void MenuManager_IGBShowPrivacyPolicy(void) { }
void MenuManager_IGBShowGameUpdate(void) { }
void MenuManager_IGBShowEula(void) { }
bool8 MenuManager_GetUseLowResMenu(void) { return manager.low_res; }
void MenuManager_SetUseLowResMenu(bool8 value) { manager.low_res = value; }
int MenuManager_GetGlyphTextureSize(void) { return manager.glyph_texture_size; }
void MenuManager_SetGlyphTextureSize(int value) { manager.glyph_texture_size = value; }
float MenuManager_GetFontScale(void) { return manager.font_scale; }
void MenuManager_SetFontScale(float value) { manager.font_scale = value; }
bool8 MenuManager_GetInvertAlignmentRTL(void) { return manager.invert_rtl; }
void MenuManager_SetInvertAlignmentRTL(bool8 value) { manager.invert_rtl = value; }

/* A text field's font request: the concrete font the hook answers is kept among the fonts. */
int MenuManager_RequestFontParams(const char *name, int size, void *nativeStruct)
{
	if (!manager.font_params)
		return 0;
	int found = manager.font_params(name, size, nativeStruct);
	if (found) {
		int i;
		for (i = 0; i < manager.font_count && strcmp(manager.fonts[i], nativeStruct); i++)
			;
		if (i == manager.font_count && manager.font_count < 64)
			manager.fonts[manager.font_count++] = strdup(nativeStruct);
	}
	return found;
}

/* MenuComponent */
typedef void *(*invoke_proc)(int delegateHandle, void *argument);

typedef struct binding {
	char *package, *cls, *name;
	int id;
	struct binding *next;
} binding;

typedef struct {
	char *file, *movie;
	bool8 loaded, active, popup, text_buffering;
	int render_priority, frames;
	float time;
	char *exception;
	binding *functions, *listeners;
} menu;

static invoke_proc invoke;

static void free_bindings(binding **list)
{
	while (*list) {
		binding *b = *list;
		*list = b->next;
		free(b->package);
		free(b->cls);
		free(b->name);
		free(b);
	}
}

menu *MenuComponent_Construct(void) { return calloc(1, sizeof(menu)); }

void MenuComponent_Unload_private(menu *self)
{
	free(self->file);
	free(self->movie);
	self->file = self->movie = NULL;
	self->loaded = 0;
	free_bindings(&self->functions);
	free_bindings(&self->listeners);
}

void MenuComponent_Destruct(menu *self)
{
	MenuComponent_Unload_private(self);
	free(self->exception);
	free(self);
}

bool8 MenuComponent_GetLoaded(menu *self) { return self->loaded; }

/* The file hook answers the movie's name inside the archive it pushed; without one, the file is
 * read as it is. */
void MenuComponent_LoadFromFile_private(menu *self, const char *fileName)
{
	MenuComponent_Unload_private(self);
	if (manager.begin_loading)
		manager.begin_loading();
	char *movie = manager.get_file ? manager.get_file(fileName) : NULL;
	self->movie = movie ? strdup(movie) : strdup(fileName);
	free(movie);
	if (manager.end_loading)
		manager.end_loading();
	self->file = strdup(fileName);
	self->time = 0;
	self->frames = 0;
	self->loaded = 1;
}

void MenuComponent_SetOnInvokeDelegate(invoke_proc proc) { invoke = proc; }

void MenuComponent_Update_private(menu *self, float dt)
{
	if (self->loaded && self->active)
		self->time += dt;
}

void MenuComponent_Render_private(menu *self)
{
	if (!self->loaded)
		return;
	if (manager.before_render)
		manager.before_render();
	self->frames++;
	if (manager.after_render)
		manager.after_render();
}

void MenuComponent_ShowPopup_private(menu *self, bool8 isShown) { self->popup = isShown; }
void MenuComponent_Activate_private(menu *self) { self->active = 1; }
void MenuComponent_Deactivate_private(menu *self) { self->active = 0; }

static void dispatch(menu *self, const char *eventID, void *data)
{
	if (!self->loaded || !invoke)
		return;
	for (binding *b = self->listeners, *next; b; b = next) {
		next = b->next;
		if (same(b->name, eventID))
			invoke(b->id, data);
	}
}

void MenuComponent_DispatchEventFromJson_private(menu *self, const char *eventID, const char *dataJson) { dispatch(self, eventID, NULL); }
void MenuComponent_DispatchEventFromASValue_private(menu *self, const char *eventID, void *data) { dispatch(self, eventID, data); }
void MenuComponent_DispatchEventFromASValue_private0(menu *self, const char *eventID, void *data, const char *packageName, const char *className) { dispatch(self, eventID, data); }

static binding *find(binding *list, const char *package, const char *cls, const char *name)
{
	for (; list; list = list->next)
		if (same(list->package, package) && same(list->cls, cls) && same(list->name, name))
			return list;
	return NULL;
}

static bool8 bind(binding **list, const char *package, const char *cls, const char *name, int id)
{
	binding *b = find(*list, package, cls, name);
	if (!b) {
		b = calloc(1, sizeof(binding));
		b->package = dup_str(package);
		b->cls = dup_str(cls);
		b->name = dup_str(name);
		b->next = *list;
		*list = b;
	}
	b->id = id;
	return 1;
}

bool8 MenuComponent_OverrideNativeFunction_private(menu *self, const char *packageName, const char *className, const char *funcName, int delegateHandle)
{
	return self->loaded && bind(&self->functions, packageName, className, funcName, delegateHandle);
}

bool8 MenuComponent_AddEventListener_private(menu *self, const char *eventName, int delegateHandle)
{
	return self->loaded && bind(&self->listeners, NULL, NULL, eventName, delegateHandle);
}

bool8 MenuComponent_RemoveEventListener_private(menu *self, const char *eventName)
{
	for (binding **b = &self->listeners; *b; b = &(*b)->next) {
		if (same((*b)->name, eventName)) {
			binding *gone = *b;
			*b = gone->next;
			gone->next = NULL;
			free_bindings(&gone);
			return 1;
		}
	}
	return 0;
}

/* The stand-in runs no script, so it has no script classes. */
void *MenuComponent_FindClass_private(menu *self, const char *packageName, const char *className) { return NULL; }

int MenuComponent_GetRenderPriority(menu *self) { return self->render_priority; }
void MenuComponent_SetRenderPriority(menu *self, int value) { self->render_priority = value; }
bool8 MenuComponent_GetTextBufferingEnabled(menu *self) { return self->text_buffering; }
void MenuComponent_SetTextBufferingEnabled(menu *self, bool8 value) { self->text_buffering = value; }

/* The menu covers the stand-in's 1280x720 screen. */
void MenuComponent_GetViewport(menu *self, float *ret)
{
	ret[0] = ret[1] = 0;
	ret[2] = 1280;
	ret[3] = 720;
}

void MenuComponent_RaiseActionScriptException(menu *self, const char *message)
{
	free(self->exception);
	self->exception = dup_str(message);
}

void MenuComponent_ResetInputs_private(menu *self) { }

/* The script calls package.cls.func with its arguments; the menu's override answers, else null. */
void *MenuComponent_CallNativeFunction(menu *self, const char *package, const char *cls, const char *func, void *arguments)
{
	binding *b = self->loaded ? find(self->functions, package, cls, func) : NULL;
	return b && invoke ? invoke(b->id, arguments) : NULL;
}

/* NativeTextfield: the layout of Textfield.TextfieldData. */
typedef struct {
	const char *text, *font;
	float width, height, size;
	unsigned int color;
	bool8 html, bold;
} textfield_data;

typedef struct {
	char *text, *font, *css;
	float width, height, size;
	unsigned int color;
	bool8 html, bold, focus, changed, initialized;
	int keyboard, filters;
	void *glyph_transforms;
} textfield;

textfield *NativeTextfield_Construct(void) { return calloc(1, sizeof(textfield)); }

void NativeTextfield_Destruct(textfield *self)
{
	free(self->text);
	free(self->font);
	free(self->css);
	free(self);
}

void NativeTextfield_Init(textfield *self) { self->initialized = 1; }

void NativeTextfield_SetData(textfield *self, const textfield_data *data)
{
	if (!same(self->text, data->text))
		self->changed = 1;
	free(self->text);
	free(self->font);
	self->text = dup_str(data->text);
	self->font = dup_str(data->font);
	self->width = data->width;
	self->height = data->height;
	self->size = data->size;
	self->color = data->color;
	self->html = data->html;
	self->bold = data->bold;
}

void NativeTextfield_SetStyleSheet(textfield *self, const char *css)
{
	free(self->css);
	self->css = dup_str(css);
}

/* Lines end at a newline (and at <br> or </p> in HTML); a character is half the size wide. */
static int line_count(const textfield *self, int *longest)
{
	int lines = 0, length = 0;
	*longest = 0;
	if (!self->text || !*self->text)
		return 0;
	lines = 1;
	for (const char *c = self->text; *c; c++) {
		int br = *c == '\n' || (self->html && (!strncmp(c, "<br", 3) || !strncmp(c, "</p>", 4)));
		if (br && c[1]) {
			lines++;
			length = 0;
		} else if (!self->html || *c != '<') {
			length++;
		}
		if (self->html && *c == '<')
			while (c[1] && *c != '>')
				c++;
		if (length > *longest)
			*longest = length;
	}
	return lines;
}

void NativeTextfield_GetMetrics(textfield *self, float *metrics)
{
	int longest, lines = line_count(self, &longest);
	metrics[0] = longest * self->size / 2;
	metrics[1] = lines * self->size;
}

typedef struct { float matrix[6]; float color_transform[8]; } render_native_data;
void NativeTextfield_Render(textfield *self, render_native_data data) { }

bool8 NativeTextfield_GetLineMetrics(textfield *self, int line, void *lineMetrics)
{
	int longest;
	return line >= 0 && line < line_count(self, &longest);
}

bool8 NativeTextfield_GetCharBoundaries(textfield *self, int charIndex, void *bound)
{
	return self->text && charIndex >= 0 && charIndex < (int)strlen(self->text);
}

void NativeTextfield_SetFocus(textfield *self, bool8 hasFocus) { self->focus = hasFocus; }
bool8 NativeTextfield_IsContentChanged(textfield *self) { return self->changed; }
void NativeTextfield_ClearContentChanged(textfield *self) { self->changed = 0; }
const char *NativeTextfield_GetHyperlink(textfield *self, float x, float y) { return NULL; }
void NativeTextfield_AddFilter(textfield *self, void *fParams, void *bParams, int id) { self->filters++; }
void NativeTextfield_RemoveFilters(textfield *self) { self->filters = 0; }
bool8 NativeTextfield_PreloadGlyphs(textfield *self) { return 1; }
void NativeTextfield_SetGlyphTransforms(textfield *self, void *list) { self->glyph_transforms = list; }
int NativeTextfield_GetKeyboardType(textfield *self) { return self->keyboard; }
void NativeTextfield_SetKeyboardType(textfield *self, int type) { self->keyboard = type; }
