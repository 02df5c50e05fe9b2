/* Stand-in for the native side of the second store (its transaction queue): it keeps the settings
 * it is given and offers the catalog a test gives it (IapStoreV2StandIn_SetStore, as the store's
 * server would list it). A purchase is queued as a pending transaction; when the engine hands it
 * back to be processed again, the store answers it: unpaid (payment state -3, error -100104)
 * unless a test's own call to IapStoreV2StandIn_SetPaid made it answer paid. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "nativeengine.h"

enum { iap_success = 0, iap_failed = -1 };

typedef void (*v2_purchase_result_func)(int instance, int result);
typedef void (*v2_receipt_func)(int instance);

typedef struct transaction {
	int id, state, payment_state, error, process_count;
	time_t created;
	char *item, *billing;
	struct transaction *next;
} transaction;

typedef struct {
	int instance;
	v2_purchase_result_func on_result;
	v2_receipt_func on_receipt;
	char *params, *settings, *popped_json;
	transaction *queue, *popped;
} store_v2;

static char *catalog;
static bool8 v2_paid;
static int transactions_made;

static void keep_v2(char **slot, const char *value)
{
	free(*slot);
	*slot = strdup(value ? value : "");
}

void IapStoreV2StandIn_SetStore(const char *json) { keep_v2(&catalog, json); }
void IapStoreV2StandIn_SetPaid(bool8 paid) { v2_paid = paid; }

void *IapStoreComponentV2_Construct(int instance, v2_purchase_result_func onPurchaseResult, v2_receipt_func appReceiptCheck)
{
	store_v2 *self = calloc(1, sizeof *self);
	self->instance = instance;
	self->on_result = onPurchaseResult;
	self->on_receipt = appReceiptCheck;
	return self;
}

static void free_transactions(transaction *list)
{
	while (list)
	{
		transaction *next = list->next;
		free(list->item);
		free(list->billing);
		free(list);
		list = next;
	}
}

void IapStoreComponentV2_Destruct(store_v2 *self)
{
	free_transactions(self->queue);
	free_transactions(self->popped);
	free(self->params);
	free(self->settings);
	free(self->popped_json);
	free(self);
}

int IapStoreComponentV2_Initialize_private(store_v2 *self, const char *jsonStringParams) { keep_v2(&self->params, jsonStringParams); return iap_success; }
int IapStoreComponentV2_UpdateSettings_private(store_v2 *self, const char *settings) { keep_v2(&self->settings, settings); return iap_success; }
void IapStoreComponentV2_Update_private(store_v2 *self, int deltaMs) { (void)self; (void)deltaMs; }
int IapStoreComponentV2_RefreshStore(store_v2 *self) { (void)self; return catalog ? iap_success : iap_failed; }
bool8 IapStoreComponentV2_IsStoreRefreshing(store_v2 *self) { (void)self; return 0; }
const char *IapStoreComponentV2_GetStoreDataAsJsonString_private(store_v2 *self) { (void)self; return catalog; }

static void enqueue(store_v2 *self, transaction *t)
{
	transaction **end = &self->queue;
	while (*end)
		end = &(*end)->next;
	t->next = NULL;
	*end = t;
}

int IapStoreComponentV2_BuyItem_private(store_v2 *self, const char *jsonItem, const char *billingJsonString)
{
	transaction *t = calloc(1, sizeof *t);
	t->id = ++transactions_made;
	t->created = time(NULL);
	keep_v2(&t->item, jsonItem);
	keep_v2(&t->billing, billingJsonString);
	enqueue(self, t);
	return iap_success;
}

int IapStoreComponentV2_GetTransactionCount(store_v2 *self)
{
	int count = 0;
	for (transaction *t = self->queue; t; t = t->next)
		count++;
	return count;
}

/* The first queued transaction as JSON; it waits among the popped ones for the engine's verdict. */
const char *IapStoreComponentV2_PopTransaction_private(store_v2 *self)
{
	transaction *t = self->queue;
	char *json;
	if (!t)
		return NULL;
	self->queue = t->next;
	t->next = self->popped;
	self->popped = t;
	json = malloc(strlen(t->item) + strlen(t->billing) + 512);
	sprintf(json, "{\"transaction_id\":\"t%d\",\"transaction_state\":%d,\"transaction_time\":\"\",\"error\":%d,\"error_message\":\"\",\"error_string\":\"\","
		"\"payment_state\":%d,\"process_count\":%d,\"restore\":false,\"seconds_before_transaction\":%d,\"timestamp\":\"\",\"billing\":%s,\"item\":%s}",
		t->id, t->state, t->error, t->payment_state, t->process_count, (int)(time(NULL) - t->created), t->billing, t->item);
	free(self->popped_json);
	self->popped_json = json;
	return json;
}

/* Takes the popped transaction the JSON names out of the popped ones. */
static transaction *take_popped(store_v2 *self, const char *transactionJsonStr)
{
	const char *id = transactionJsonStr ? strstr(transactionJsonStr, "\"transaction_id\":\"t") : NULL;
	int wanted = id ? atoi(id + strlen("\"transaction_id\":\"t")) : 0;
	for (transaction **link = &self->popped; *link; link = &(*link)->next)
		if ((*link)->id == wanted)
		{
			transaction *t = *link;
			*link = t->next;
			t->next = NULL;
			return t;
		}
	return NULL;
}

int IapStoreComponentV2_PushTransaction_private(store_v2 *self, const char *transactionJsonStr)
{
	transaction *t = take_popped(self, transactionJsonStr);
	if (!t)
		return iap_failed;
	enqueue(self, t);
	return iap_success;
}

/* The store answers the transaction now: paid, or unpaid with the payment refused. */
int IapStoreComponentV2_ReprocessTransaction_private(store_v2 *self, const char *transactionJsonStr)
{
	transaction *t = take_popped(self, transactionJsonStr);
	if (!t)
		return iap_failed;
	t->process_count++;
	t->state = v2_paid ? 1 : 0;
	t->payment_state = v2_paid ? 1 : -3;
	t->error = v2_paid ? 0 : -100104;
	enqueue(self, t);
	return iap_success;
}

/* Only a paid transaction can be completed (consumed). */
int IapStoreComponentV2_CompleteTransaction_private(store_v2 *self, const char *transactionJsonStr)
{
	transaction *t = take_popped(self, transactionJsonStr);
	int result = t && t->state > 0 ? iap_success : iap_failed;
	free_transactions(t);
	return result;
}
