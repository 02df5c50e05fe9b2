/* Stand-in for the native in-game browser behind BrowserComponent_*: it keeps what it is given
 * (base URL, language, user age and gender, credentials) and the page it was asked to show last:
 * a URL as given, or one of the browser's own pages under its base URL (customer care, news,
 * forum, terms, privacy policy, EULA, more games, ...). Showing a page opens the browser and
 * calls its start callback, quitting calls its exit callback; there are no news. It draws
 * nothing; a test reads the page with BrowserStandIn_GetPage. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "nativeengine.h"

typedef void (*browser_news_func)(int instance, int unreadNews);
typedef void (*browser_igb_func)(int instance);

typedef struct {
	int instance, age, language_index;
	browser_news_func on_news;
	browser_igb_func on_start, on_exit;
	bool8 initialized, displayed;
	char *base_url, *language, *gender, *credential, *page;
} browser;

static void keep(char **slot, const char *value)
{
	free(*slot);
	*slot = value ? strdup(value) : NULL;
}

/* Opens a page under the base URL, or the URL itself when path is NULL. */
static void show(browser *self, const char *path, const char *url)
{
	char *page = malloc(strlen(self->base_url ? self->base_url : "") + strlen(path ? path : url) + 1);
	strcpy(page, path ? (self->base_url ? self->base_url : "") : "");
	strcat(page, path ? path : url);
	free(self->page);
	self->page = page;
	if (!self->displayed)
	{
		self->displayed = 1;
		self->on_start(self->instance);
	}
}

void *BrowserComponent_Construct(int instanceId, void *refreshNews, void *facebookShareLink, void *modalWebView, void *reward, void *igbStart, void *igbExit, void *freemiumIgpStateChanged)
{
	(void)facebookShareLink; (void)modalWebView; (void)reward; (void)freemiumIgpStateChanged;
	browser *self = calloc(1, sizeof *self);
	self->instance = instanceId;
	self->on_news = (browser_news_func)refreshNews;
	self->on_start = (browser_igb_func)igbStart;
	self->on_exit = (browser_igb_func)igbExit;
	return self;
}

void BrowserComponent_Destruct(browser *self)
{
	free(self->base_url);
	free(self->language);
	free(self->gender);
	free(self->credential);
	free(self->page);
	free(self);
}

int BrowserComponent_GetNumberOfUnreadNews(browser *self) { (void)self; return 0; }
bool8 BrowserComponent_GetIsInGameBrowserInitialized(browser *self) { return self->initialized; }
bool8 BrowserComponent_GetIsInGameBrowserDisplayed(browser *self) { return self->displayed; }

void BrowserComponent_InitInGameBrowser_private(browser *self, const char *gameCode, const char *gameVersion, const char *gameLanguage, int gameLanguageIndex, const char *clientId, const char *baseUrl, const char *anonymous, int userAge, const char *apiKey, const char *domainName, const char *appId, const char *hdidfv, const char *xboxID)
{
	(void)gameCode; (void)gameVersion; (void)clientId; (void)anonymous; (void)apiKey; (void)domainName; (void)appId; (void)hdidfv; (void)xboxID;
	keep(&self->base_url, baseUrl);
	keep(&self->language, gameLanguage);
	self->language_index = gameLanguageIndex;
	self->age = userAge;
	self->initialized = 1;
}

void BrowserComponent_OpenURL_private(browser *self, const char *url) { show(self, NULL, url ? url : ""); }
void BrowserComponent_ShowCustomerCare(browser *self) { show(self, "customer_care", NULL); }

void BrowserComponent_ShowCustomerCareWithBanType(browser *self, int type)
{
	char path[48];
	snprintf(path, sizeof path, "customer_care?ban_type=%d", type);
	show(self, path, NULL);
}

void BrowserComponent_ShowNews(browser *self) { show(self, "news", NULL); }
void BrowserComponent_ShowForum(browser *self) { show(self, "forum", NULL); }
void BrowserComponent_ShowTermsOfUse_private(browser *self) { show(self, "terms_of_use", NULL); }
void BrowserComponent_ShowPrivacyPolicy_private(browser *self) { show(self, "privacy_policy", NULL); }
void BrowserComponent_ShowEULA_private(browser *self) { show(self, "eula", NULL); }
void BrowserComponent_ShowFacebookShare(browser *self, bool8 external) { (void)external; show(self, "facebook_share", NULL); }
void BrowserComponent_ShowFacebookPage(browser *self, bool8 external) { (void)external; show(self, "facebook_page", NULL); }
void BrowserComponent_ShowGameUpdate(browser *self, bool8 external) { (void)external; show(self, "game_update", NULL); }
void BrowserComponent_ShowGameReview(browser *self, bool8 external) { (void)external; show(self, "game_review", NULL); }

void BrowserComponent_ShowMoreGames_private(browser *self, const char *version, int langIndex)
{
	char path[128];
	snprintf(path, sizeof path, "more_games?version=%s&lang=%d", version ? version : "", langIndex);
	show(self, path, NULL);
}

void BrowserComponent_RefreshNews(browser *self) { self->on_news(self->instance, 0); }
void BrowserComponent_GetFacebookShareLink(browser *self, bool8 external) { (void)self; (void)external; }

void BrowserComponent_QuitIGB(browser *self)
{
	if (self->displayed)
	{
		self->displayed = 0;
		self->on_exit(self->instance);
	}
}

void BrowserComponent_ShowModalWebView(browser *self, const char *jsonParams, void *webView) { (void)webView; show(self, NULL, jsonParams ? jsonParams : ""); }
void BrowserComponent_CancelModalWebView(browser *self) { BrowserComponent_QuitIGB(self); }

void BrowserComponent_SetGameLanguage_private(browser *self, const char *language, int languageIndex)
{
	keep(&self->language, language);
	self->language_index = languageIndex;
}

void BrowserComponent_SetBaseURL_private(browser *self, const char *baseURL) { keep(&self->base_url, baseURL); }
void BrowserComponent_SetUserAge_private(browser *self, int userAge) { self->age = userAge; }
void BrowserComponent_SetUserGender_private(browser *self, const char *gender) { keep(&self->gender, gender); }

void BrowserComponent_SetCredential_private(browser *self, const char *type, const char *id)
{
	char *credential = malloc(strlen(type ? type : "") + strlen(id ? id : "") + 2);
	sprintf(credential, "%s:%s", type ? type : "", id ? id : "");
	free(self->credential);
	self->credential = credential;
}

void BrowserComponent_SetHelpShiftButtonState_private(browser *self, bool8 isChatButtonActive) { (void)self; (void)isChatButtonActive; }

/* A test's own call: the page shown last, NULL before any. */
const char *BrowserStandIn_GetPage(browser *self) { return self->page; }
