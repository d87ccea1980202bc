/*
 * Shared by the two stand-ins in this folder: the Win32 OVERLAPPED structure and the calls
 * through which the board stand-in (aioaio.c) starts and ends an overlapped read that the
 * Win32 stand-in (win32.c) keeps under the read's event handle.
 */
#include <stdint.h>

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
