/*
 * Stand-in for the kernel32.dll and user32.dll calls that MainForm makes, for Mono on Linux:
 * events, mutexes, semaphores, waits, overlapped results, thread priority and PostMessage.
 * Every handle is a slot of one table under one lock, and every change wakes all waiters,
 * which then look again. A call that fails leaves its Win32 error code in errno, where Mono
 * reads it for SetLastError imports. PostMessage hands the message on to the internal queue
 * of Mono's Windows Forms, System.Windows.Forms.XplatUI.PostMessage.
 */
#include <errno.h>
#include <pthread.h>
#include "win32.h"

#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_OWNER 288
#define ERROR_TOO_MANY_POSTS 298
#define ERROR_IO_INCOMPLETE 996
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define MAX_HANDLES 1024

enum kind { FREE, EVENT, MUTEX, SEMAPHORE };

struct object {
	enum kind kind;
	int manual;		/* event: manual reset */
	long count;		/* event: signalled; mutex: times taken by owner; semaphore: count */
	long max;		/* semaphore: maximum count */
	pthread_t owner;	/* mutex: owner while count > 0 */
	int pending;		/* event: a read on it has not ended */
	uint32_t error, bytes;	/* event: how the last read on it ended */
};

static struct object objects[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

/* Mono's embedding API, exported by the mono executable */
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

static int fail(int error)
{
	errno = error;
	return 0;
}

/* The object behind a handle, if it is of that kind (FREE: of any kind); under the lock. */
static struct object *get(void *h, enum kind kind)
{
	uintptr_t i = (uintptr_t)h - 1;

	if (i >= MAX_HANDLES || objects[i].kind == FREE || (kind != FREE && objects[i].kind != kind))
		return NULL;
	return &objects[i];
}

static void *create(enum kind kind, int manual, long count, long max)
{
	uintptr_t i;

	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_HANDLES && objects[i].kind != FREE; i++)
		;
	if (i < MAX_HANDLES) {
		objects[i] = (struct object){ kind, manual, count, max, pthread_self(), 0, 0, 0 };
	}
	pthread_mutex_unlock(&lock);
	if (i == MAX_HANDLES) {
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return NULL;
	}
	return (void *)(i + 1);
}

/* Takes a signalled object for the calling thread; under the lock. */
static int take(struct object *o)
{
	switch (o->kind) {
	case EVENT:
		if (!o->count)
			return 0;
		if (!o->manual)
			o->count = 0;
		return 1;
	case MUTEX:
		if (o->count && !pthread_equal(o->owner, pthread_self()))
			return 0;
		o->owner = pthread_self();
		o->count++;
		return 1;
	case SEMAPHORE:
		if (!o->count)
			return 0;
		o->count--;
		return 1;
	default:
		return 0;
	}
}

void *CreateEvent(void *attributes, int bManualReset, int bInitialState, const char *name)
{
	return create(EVENT, bManualReset, bInitialState != 0, 1);
}

void *CreateMutex(void *attributes, int bInitialOwner, const char *name)
{
	return create(MUTEX, 0, bInitialOwner != 0, 0);
}

void *CreateSemaphore(void *attributes, int lInitialCount, int lMaximumCount, const char *name)
{
	if (lInitialCount < 0 || lMaximumCount <= 0 || lInitialCount > lMaximumCount) {
		errno = ERROR_INVALID_PARAMETER;
		return NULL;
	}
	return create(SEMAPHORE, 0, lInitialCount, lMaximumCount);
}

int ReleaseMutex(void *hMutex)
{
	struct object *o;
	int error = 0;

	pthread_mutex_lock(&lock);
	if (!(o = get(hMutex, MUTEX)))
		error = ERROR_INVALID_HANDLE;
	else if (!o->count || !pthread_equal(o->owner, pthread_self()))
		error = ERROR_NOT_OWNER;
	else
		o->count--;
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return error ? fail(error) : 1;
}

int ReleaseSemaphore(void *hSemaphore, int lReleaseCount, int *lpPreviousCount)
{
	struct object *o;
	int error = 0;

	pthread_mutex_lock(&lock);
	if (!(o = get(hSemaphore, SEMAPHORE)))
		error = ERROR_INVALID_HANDLE;
	else if (lReleaseCount <= 0)
		error = ERROR_INVALID_PARAMETER;
	else if (o->count + lReleaseCount > o->max)
		error = ERROR_TOO_MANY_POSTS;
	else {
		if (lpPreviousCount)
			*lpPreviousCount = o->count;
		o->count += lReleaseCount;
	}
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return error ? fail(error) : 1;
}

uint32_t WaitForSingleObject(void *hHandle, uint32_t dwMilliseconds)
{
	struct object *o;
	struct timespec deadline = after(dwMilliseconds / 1000.0);
	uint32_t result = WAIT_FAILED;
	int timedOut = dwMilliseconds == 0;

	pthread_mutex_lock(&lock);
	while ((o = get(hHandle, FREE))) {
		if (take(o)) {
			result = WAIT_OBJECT_0;
			break;
		}
		if (timedOut) {
			result = WAIT_TIMEOUT;
			break;
		}
		if (dwMilliseconds == INFINITE)
			pthread_cond_wait(&changed, &lock);
		else
			timedOut = pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT;
	}
	pthread_mutex_unlock(&lock);
	if (result == WAIT_FAILED)
		errno = ERROR_INVALID_HANDLE;
	return result;
}

int CloseHandle(void *hObject)
{
	struct object *o;

	pthread_mutex_lock(&lock);
	if ((o = get(hObject, FREE)))
		o->kind = FREE;
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return o ? 1 : fail(ERROR_INVALID_HANDLE);
}

int io_begin(void *hEvent)
{
	struct object *o;

	pthread_mutex_lock(&lock);
	if ((o = get(hEvent, EVENT))) {
		o->pending = 1;
		o->count = 0;
	}
	pthread_mutex_unlock(&lock);
	return o != NULL;
}

void io_end(void *hEvent, uint32_t error, uint32_t bytes)
{
	struct object *o;

	pthread_mutex_lock(&lock);
	if ((o = get(hEvent, EVENT))) {
		o->pending = 0;
		o->error = error;
		o->bytes = bytes;
		o->count = 1;
	}
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
}

/* The read is known by its event; the OVERLAPPED itself is only read here, never kept. */
int GetOverlappedResult(void *hFile, OVERLAPPED *lpOverlapped, uint32_t *lpNumberOfBytesTransferred, int bWait)
{
	struct object *o;
	int error;

	pthread_mutex_lock(&lock);
	while ((o = get(lpOverlapped->hEvent, EVENT)) && o->pending && bWait)
		pthread_cond_wait(&changed, &lock);
	if (!o)
		error = ERROR_INVALID_HANDLE;
	else if (o->pending)
		error = ERROR_IO_INCOMPLETE;
	else {
		if (bWait)
			take(o);
		*lpNumberOfBytesTransferred = o->bytes;
		error = o->error;
	}
	pthread_mutex_unlock(&lock);
	return error ? fail(error) : 1;
}

void *GetCurrentThread(void)
{
	return (void *)(intptr_t)-2;
}

int SetThreadPriority(void *hThread, int nPriority)
{
	return 1;
}

int PostMessage(void *hWnd, int Msg, void *wParam, void *lParam)
{
	static void *method;
	void *args[] = { &hWnd, &Msg, &wParam, &lParam };
	void *exc = NULL;

	if (!method)
		method = mono_class_get_method_from_name(mono_class_from_name(mono_image_loaded("System.Windows.Forms"),
			"System.Windows.Forms", "XplatUI"), "PostMessage", 4);
	mono_runtime_invoke(method, NULL, args, &exc);
	return exc ? fail(ERROR_INVALID_WINDOW_HANDLE) : 1;
}
