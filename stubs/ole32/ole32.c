/* Stand-in for COM+, which this machine lacks: ole32's CoCreateInstance makes the four transactional
   context classes (IObjectContextTx), CoGetContextToken tells the thread's current context, and
   CtxGet, CtxSet and CtxCallback serve the System.EnterpriseServices stand-in. */
#include <stdlib.h>
#include <string.h>

#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)
#define CONTEXT_E_NOCONTEXT ((int)0x8004E004)
#define CALL(object, slot) ((object)->vtbl[slot](object))

typedef struct { unsigned int data1; unsigned short data2, data3; unsigned char data4[8]; } GUID;
typedef struct com { int (**vtbl)(struct com *); } com;
typedef struct { int id, doomed, refs; void *handle; } transaction;
typedef struct {
	void **vtbl;
	int refs, option, token, active, began, done, vote;
	com *control;
	transaction *tx;
} context;

/* Options as TransactionOption numbers them, votes as TransactionVote, and what the callback is asked. */
enum { NOT_SUPPORTED = 1, REQUIRED, REQUIRES_NEW, SUPPORTED };
enum { COMMIT, ABORT };
enum { BEGIN, ENTER, LEAVE, END_COMMIT, END_ROLLBACK };

static void *(*callback)(int operation, void *transaction);
static __thread context *current;
static int lastToken, lastTransaction;

static int QueryInterface(context *c, const GUID *iid, void **object)
{
	static const GUID unknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
	static const GUID objectContextTx = {0xA04995AF, 0x5058, 0x4A6B, {0x87, 0xA7, 0x0A, 0x06, 0xE1, 0xB6, 0x28, 0xB7}};
	if(memcmp(iid, &unknown, sizeof(GUID)) && memcmp(iid, &objectContextTx, sizeof(GUID)))
	{
		*object = NULL;
		return E_NOINTERFACE;
	}
	*object = c;
	c->refs++;
	return 0;
}

static int AddRef(context *c)
{
	return ++c->refs;
}

static void *Callback(int operation, transaction *tx)
{
	return callback ? callback(operation, tx ? tx->handle : NULL) : NULL;
}

/* Ends the activation; the context that began the transaction ends it too. */
static void Deactivate(context *c)
{
	context *caller = current;
	transaction *tx = c->tx;
	current = c;
	c->active = 0;
	CALL(c->control, 4);
	current = caller;
	c->tx = NULL;
	if(!tx)
		return;
	if(c->vote == ABORT)
		tx->doomed = 1;
	if(c->began)
		Callback(tx->doomed ? END_ROLLBACK : END_COMMIT, tx);
	if(--tx->refs == 0)
		free(tx);
}

static int Release(context *c)
{
	int refs = --c->refs;
	if(refs == 0)
	{
		if(c->active)
			Deactivate(c);
		if(c->control)
			CALL(c->control, 2);
		free(c);
	}
	return refs;
}

static int NotImplemented(void)
{
	return E_NOTIMPL;
}

static int AttachObject(context *c, com *control, int *token)
{
	if(!c->control)
	{
		CALL(control, 1);
		c->control = control;
	}
	*token = c->token;
	return 0;
}

static void Activate(context *c, context *caller)
{
	transaction *tx = caller && (c->option == REQUIRED || c->option == SUPPORTED) ? caller->tx : NULL;
	c->began = !tx && (c->option == REQUIRED || c->option == REQUIRES_NEW);
	if(c->began)
	{
		tx = calloc(1, sizeof(transaction));
		tx->id = __sync_add_and_fetch(&lastTransaction, 1);
	}
	if(tx)
		tx->refs++;
	c->tx = tx;
	c->active = 1;
	c->done = 0;
	c->vote = COMMIT;
	CALL(c->control, 3);
	/* OnActivate has touched ContextUtil, so the managed stand-in has handed in its callback. */
	if(c->began)
		tx->handle = Callback(BEGIN, tx);
}

static int SynchronousCall(context *c, com *activity)
{
	context *caller = current;
	int hr;
	c->refs++;
	current = c;
	if(!c->active)
		Activate(c, caller);
	Callback(ENTER, c->tx);
	hr = CALL(activity, 3);
	Callback(LEAVE, NULL);
	if(c->done)
		Deactivate(c);
	current = caller;
	Release(c);
	return hr;
}

static int GetContextToken(context *c, int *token)
{
	*token = c->token;
	return 0;
}

static void *vtable[] = {QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented,
	NotImplemented, AttachObject, SynchronousCall, GetContextToken};

int CoCreateInstance(const GUID *clsid, void *outer, int clsctx, const GUID *iid, void **object)
{
	static const GUID supported = {0x9E2DE1D2, 0xC460, 0x42C9, {0x8C, 0x5D, 0xBE, 0x5A, 0x6F, 0x39, 0x5A, 0x9B}};
	static const int options[] = {SUPPORTED, NOT_SUPPORTED, REQUIRED, REQUIRES_NEW};
	GUID same = *clsid;
	unsigned int index = clsid->data1 - supported.data1;
	context *c;
	int hr;
	same.data1 = supported.data1;
	*object = NULL;
	if(index > 3 || memcmp(&same, &supported, sizeof(GUID)))
		return REGDB_E_CLASSNOTREG;
	c = calloc(1, sizeof(context));
	c->vtbl = vtable;
	c->option = options[index];
	c->token = __sync_add_and_fetch(&lastToken, 1);
	hr = QueryInterface(c, iid, object);
	if(hr)
		free(c);
	return hr;
}

int CoGetContextToken(int *token)
{
	*token = current ? current->token : 0;
	return 0;
}

/* The current context's state: 0 its transaction's number (0 for none), 1 the done bit, 2 the vote. */
int CtxGet(int field, int *value)
{
	if(!current)
		return CONTEXT_E_NOCONTEXT;
	*value = field == 0 ? (current->tx ? current->tx->id : 0) : field == 1 ? current->done : current->vote;
	return 0;
}

int CtxSet(int field, int value)
{
	if(!current)
		return CONTEXT_E_NOCONTEXT;
	if(field == 1)
		current->done = value;
	else
		current->vote = value;
	return 0;
}

void CtxCallback(void *(*managed)(int operation, void *transaction))
{
	callback = managed;
}
