/*
 * Shared by the two stand-ins in this folder: the Win32 OVERLAPPED structure, the calls
 * through which the board stand-in (aioaio.c) starts and ends an overlapped read that the
 * Win32 stand-in (win32.c) keeps under the read's event handle, and a deadline for waits.
 */
#include <stdint.h>
#include <time.h>

typedef struct {
	uintptr_t Internal;
	uintptr_t InternalHigh;
	uint32_t Offset;
	uint32_t OffsetHigh;
	void *hEvent;
} OVERLAPPED;

/* Marks a read pending on the event and resets it; answers 0 for a handle that is no event. */
int io_begin(void *hEvent);
/* Ends the read on the event with a Win32 error code and a byte count, and sets the event. */
void io_end(void *hEvent, uint32_t error, uint32_t bytes);

/* The CLOCK_REALTIME time that lies so many seconds ahead, for pthread_cond_timedwait. */
static inline struct timespec after(double seconds)
{
	struct timespec t;

	clock_gettime(CLOCK_REALTIME, &t);
	seconds += t.tv_nsec / 1e9;
	t.tv_sec += (time_t)seconds;
	t.tv_nsec = (long)((seconds - (time_t)seconds) * 1e9);
	return t;
}
