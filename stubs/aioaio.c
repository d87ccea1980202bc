/*
 * Stand-in for the analog-input board and its driver AIOAIO.DLL, with only the calls that
 * MainForm makes. Two boards keep their registers, range and rate in memory; while a board's
 * DMA and conversions run, a converter thread fills its queued DMA reads in order, each at the
 * set rate, with words built from the input volts of each channel, taken at every ADC start
 * from the environment setting AIOAIO_INPUT_VOLTS (volts by channel, comma-separated).
 * A word holds the channel in bits 20-22, the range's code in bits 16-19 and signed counts,
 * volts / full scale x 32768, in bits 0-15. No hardware is touched.
 */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include "win32.h"

#define BOARDS 2
#define REGISTERS 32
#define QUEUE 16
#define AFLEVEL_OFFSET 0x20
#define ADC_START_STOP_OFFSET 0x38
#define RANGE_NOCHANGE 0xFFFFFFFFu
#define DEFAULT_VOLTS "1,-1,2,-2,3,-3,4,-4"

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BUSY 170
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_CONNECTION_INVALID 1229

/* The ranges by code, which is the index of MainForm's Range radio for each; 6 is no range. */
static const struct {
	uint32_t range;
	double volts;
} ranges[] = {
	{ 0x3231E142, 12 }, { 0x3530E142, 5 }, { 0xBD32E142, 2.5 }, { 0xBC31E142, 1.25 },
	{ 0x3835E142, .625 }, { 0x3331E142, .3125 }, { RANGE_NOCHANGE, 0 }, { 0x3031E142, 10 }
};

struct read {
	void *data;
	uint32_t size;
	void *event;
};

struct board {
	uint32_t registers[REGISTERS];	/* by offset / 4 */
	int range;			/* code */
	double hz;
	int dma, converting, channels, channel;
	double volts[8];
	struct read reads[QUEUE];
	int readCount;
	int threadStarted;
};

static struct board boards[BOARDS] = { { .range = 1 }, { .range = 1 } };
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static struct board *board(uint64_t iBoard)
{
	return iBoard < BOARDS ? &boards[iBoard] : NULL;
}

static uint32_t word(struct board *b, int ch)
{
	double counts = round(b->volts[ch] / ranges[b->range].volts * 32768);

	if (counts > 32767)
		counts = 32767;
	if (counts < -32768)
		counts = -32768;
	return (uint32_t)ch << 20 | (uint32_t)b->range << 16 | ((uint32_t)(int32_t)counts & 0xFFFF);
}

/* The head read can be filled; under the lock. */
static int ready(struct board *b)
{
	return b->dma && b->converting && b->hz > 0 && b->readCount > 0;
}

static void *convert(void *arg)
{
	struct board *b = arg;
	struct timespec due;
	uint32_t i, *data;

	pthread_mutex_lock(&lock);
	for (;;) {
		if (!ready(b)) {
			pthread_cond_wait(&changed, &lock);
			continue;
		}
		/* A buffer of size / 4 words takes (size / 4) / Hz seconds to convert. */
		due = after(b->reads[0].size / 4 / b->hz);
		while (ready(b) && pthread_cond_timedwait(&changed, &lock, &due) != ETIMEDOUT)
			;
		if (!ready(b))
			continue;
		data = b->reads[0].data;
		for (i = 0; i < b->reads[0].size / 4; i++) {
			data[i] = word(b, b->channel);
			b->channel = (b->channel + 1) % b->channels;
		}
		io_end(b->reads[0].event, ERROR_SUCCESS, b->reads[0].size);
		memmove(b->reads, b->reads + 1, --b->readCount * sizeof *b->reads);
	}
	return NULL;
}

uint64_t BRD_GetHighestBoardIndex(void)
{
	return BOARDS - 1;
}

uint32_t BRD_GetNameW(uint64_t iBoard, uint32_t bufLen, uint16_t *pNameBuf, uint32_t *pNameLen)
{
	char name[32];
	int i, len;

	if (!board(iBoard))
		return ERROR_DEVICE_NOT_CONNECTED;
	len = snprintf(name, sizeof name, "Stand-in A/D board %d", (int)iBoard);
	*pNameLen = len;
	if (bufLen <= (uint32_t)len)
		return ERROR_INSUFFICIENT_BUFFER;
	for (i = 0; i <= len; i++)
		pNameBuf[i] = name[i];
	return ERROR_SUCCESS;
}

uint32_t BRD_Reset(uint64_t iBoard)
{
	struct board *b = board(iBoard);

	if (!b)
		return ERROR_DEVICE_NOT_CONNECTED;
	pthread_mutex_lock(&lock);
	memset(b->registers, 0, sizeof b->registers);
	b->converting = 0;
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return ERROR_SUCCESS;
}

uint32_t ADC_SetRange1(uint64_t iBoard, uint32_t ADC, uint32_t channel, uint32_t range)
{
	struct board *b = board(iBoard);
	int i;

	if (!b)
		return ERROR_DEVICE_NOT_CONNECTED;
	if (range == RANGE_NOCHANGE)
		return ERROR_SUCCESS;
	for (i = 0; i < 8 && ranges[i].range != range; i++)
		;
	if (i == 8)
		return ERROR_INVALID_PARAMETER;
	pthread_mutex_lock(&lock);
	b->range = i;
	pthread_mutex_unlock(&lock);
	return ERROR_SUCCESS;
}

uint32_t ADC_SetRate(uint64_t iBoard, uint32_t ADC, double Hz)
{
	struct board *b = board(iBoard);

	if (!b)
		return ERROR_DEVICE_NOT_CONNECTED;
	pthread_mutex_lock(&lock);
	b->hz = Hz;
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return ERROR_SUCCESS;
}

uint32_t PIO_In32(uint64_t iBoard, uint32_t offset)
{
	struct board *b = board(iBoard);
	uint32_t value;

	if (!b || offset % 4 || offset / 4 >= REGISTERS)
		return 0xFFFFFFFF;
	pthread_mutex_lock(&lock);
	value = b->registers[offset / 4];
	pthread_mutex_unlock(&lock);
	return value;
}

/* The AFLevel register keeps 8-byte units; a start/stop command with 0x30000 set starts
 * conversions from channel 0, with the channel count that the command holds. */
uint32_t PIO_Out32(uint64_t iBoard, uint32_t offset, uint32_t data)
{
	struct board *b = board(iBoard);
	const char *volts = getenv("AIOAIO_INPUT_VOLTS");
	char *end;
	int i;

	if (!b)
		return ERROR_DEVICE_NOT_CONNECTED;
	if (offset % 4 || offset / 4 >= REGISTERS)
		return ERROR_INVALID_PARAMETER;
	pthread_mutex_lock(&lock);
	b->registers[offset / 4] = offset == AFLEVEL_OFFSET ? data / 8 : data;
	if (offset == ADC_START_STOP_OFFSET) {
		b->converting = (data & 0x30000) == 0x30000;
		/* 0x800 set: single-ended, channels - 1 at bit 12; clear: differential, at bit 13. */
		b->channels = data & 0x800 ? ((data >> 12) & 7) + 1 : ((data >> 13) & 3) + 1;
		b->channel = 0;
		for (i = 0, volts = volts ? volts : DEFAULT_VOLTS; i < 8; i++) {
			b->volts[i] = strtod(volts, &end);
			volts = *end == ',' ? end + 1 : end;
		}
	}
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return ERROR_SUCCESS;
}

uint32_t PIO_GetDeviceHandle(uint64_t iBoard, void **hDevice)
{
	if (!board(iBoard))
		return ERROR_DEVICE_NOT_CONNECTED;
	*hDevice = board(iBoard);
	return ERROR_SUCCESS;
}

uint32_t PIO_PollForIRQ(uint64_t iBoard, uint32_t IRQIndex)
{
	return board(iBoard) ? ERROR_SUCCESS : ERROR_DEVICE_NOT_CONNECTED;
}

/* The first control byte 0x11 starts DMA; 0x10 stops it and ends every queued read with 995. */
uint32_t PIO_DMAPiongControl(uint64_t iBoard, const uint8_t *pControlReply, uint32_t controlSize, uint32_t *replySize)
{
	struct board *b = board(iBoard);
	pthread_t thread;
	uint32_t error = ERROR_SUCCESS;

	if (!b)
		return ERROR_DEVICE_NOT_CONNECTED;
	if (controlSize < 1)
		return ERROR_INVALID_PARAMETER;
	pthread_mutex_lock(&lock);
	if (pControlReply[0] == 0x11) {
		b->dma = 1;
		if (!b->threadStarted && pthread_create(&thread, NULL, convert, b) == 0) {
			pthread_detach(thread);
			b->threadStarted = 1;
		}
	} else if (pControlReply[0] != 0x10)
		error = ERROR_INVALID_PARAMETER;
	else if (!b->dma)
		error = ERROR_CONNECTION_INVALID;
	else {
		b->dma = 0;
		for (; b->readCount > 0; b->readCount--)
			io_end(b->reads[b->readCount - 1].event, ERROR_OPERATION_ABORTED, 0);
	}
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return error;
}

/* Queues a read of dataSize bytes, ended through the read's event; refused while DMA is stopped. */
uint32_t PIO_DMAPiongIn(uint64_t iBoard, void *pData, uint32_t dataSize, OVERLAPPED *pOverlap)
{
	struct board *b = board(iBoard);
	uint32_t error = ERROR_IO_PENDING;

	if (!b)
		return ERROR_DEVICE_NOT_CONNECTED;
	pthread_mutex_lock(&lock);
	if (!b->dma)
		error = ERROR_OPERATION_ABORTED;
	else if (b->readCount == QUEUE)
		error = ERROR_BUSY;
	else if (!io_begin(pOverlap->hEvent))
		error = ERROR_INVALID_HANDLE;
	else {
		b->reads[b->readCount++] = (struct read){ pData, dataSize, pOverlap->hEvent };
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	return error;
}
