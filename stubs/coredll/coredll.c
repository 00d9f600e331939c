/*
 * Stand-in for coredll, the Windows CE system library of the phone these programs were
 * written for. It is not the device: it keeps a plain model of what the programs call
 * (events, named message queues, the power manager's broadcasts, device power states) in
 * this process, reads idle time from /proc/stat and the battery from /sys/class/power_supply
 * (or the folder named by COREDLL_POWER_SUPPLY), and finds no Compact Framework windows.
 * Strings arrive as UTF-8, as Mono marshals them on this platform.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define EVENT_SET 3
#define PBT_TRANSITION 1
#define POWER_STATE_ON 0x10000

typedef struct {
	uint32_t dwSize, dwFlags, dwMaxMessages, cbMaxMessage, bReadAccess;
} MSGQUEUEOPTIONS;

typedef struct {
	uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
	uint32_t BatteryLifeTime, BatteryFullLifeTime;
	uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
	uint32_t BackupBatteryLifeTime, BackupBatteryFullLifeTime;
	uint32_t BatteryVoltage, BatteryCurrent, BatteryAverageCurrent, BatteryAverageInterval;
	uint32_t BatterymAHourConsumed, BatteryTemperature, BackupBatteryVoltage;
	uint8_t BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

typedef struct message { struct message *next; uint32_t size; uint8_t data[]; } message;

typedef struct queue {
	struct queue *next;
	char *name;
	int handles, count, notify;
	uint32_t max_messages, max_size;
	message *first, *last;
} queue;

enum { EVENT, QUEUE_END, NOTIFICATION };

/* Handles are never freed, so a thread still waiting on one that another thread closes
   reads valid memory. */
typedef struct { int kind, signaled, read, closed; queue *q; } object;

typedef struct device { struct device *next; char *name; int state; } device;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static queue *queues;
static device *devices;

static object *new_object(int kind, queue *q)
{
	object *o = calloc(1, sizeof *o);
	o->kind = kind;
	o->q = q;
	return o;
}

/* A queue ends, with the notifications asked for it, when its last queue handle is closed. Its
   memory stays, since notification handles still point at it. */
static void release_queue(queue *q)
{
	if (--q->handles > 0)
		return;
	for (queue **p = &queues; *p; p = &(*p)->next)
		if (*p == q) {
			*p = q->next;
			break;
		}
	while (q->first) {
		message *m = q->first;
		q->first = m->next;
		free(m);
	}
	q->notify = 0;
}

void *CreateEvent(int reserved, int manual_reset, int initial_state, const char *name)
{
	object *o = new_object(EVENT, NULL);
	o->signaled = initial_state;
	return o;
}

int EventModify(object *o, int func)
{
	if (!o || func != EVENT_SET)
		return 0;
	pthread_mutex_lock(&lock);
	o->signaled = 1;
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return 1;
}

void *CreateMsgQueue(const char *name, const MSGQUEUEOPTIONS *options)
{
	pthread_mutex_lock(&lock);
	queue *q = queues;
	while (q && !(name && q->name && strcmp(q->name, name) == 0))
		q = q->next;
	if (!q) {
		q = calloc(1, sizeof *q);
		q->name = name ? strdup(name) : NULL;
		q->max_messages = options->dwMaxMessages;
		q->max_size = options->cbMaxMessage;
		q->next = queues;
		queues = q;
	}
	q->handles++;
	object *o = new_object(QUEUE_END, q);
	o->read = options->bReadAccess != 0;
	pthread_mutex_unlock(&lock);
	return o;
}

int ReadMsgQueue(object *o, uint8_t *buffer, uint32_t size, uint32_t *read, int timeout, uint32_t *flags)
{
	int ok = 0;
	pthread_mutex_lock(&lock);
	message *m = o && !o->closed && o->read ? o->q->first : NULL;
	if (m && m->size <= size) {
		memcpy(buffer, m->data, m->size);
		*read = m->size;
		*flags = 0;
		if (!(o->q->first = m->next))
			o->q->last = NULL;
		o->q->count--;
		free(m);
		ok = 1;
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

static int is_signaled(object *o)
{
	if (o->closed)
		return 0;
	if (o->kind == QUEUE_END)
		return o->read && o->q->first != NULL;
	return o->signaled;
}

int WaitForSingleObject(object *o, int milliseconds)
{
	struct timeval now;
	struct timespec until;
	gettimeofday(&now, NULL);
	long long ns = (now.tv_usec + (long long)milliseconds * 1000) * 1000;
	until.tv_sec = now.tv_sec + ns / 1000000000;
	until.tv_nsec = ns % 1000000000;

	int result = WAIT_TIMEOUT;
	pthread_mutex_lock(&lock);
	while (o) {
		if (is_signaled(o)) {
			result = WAIT_OBJECT_0;
			break;
		}
		if (pthread_cond_timedwait(&changed, &lock, &until) != 0) {
			if (is_signaled(o))
				result = WAIT_OBJECT_0;
			break;
		}
	}
	pthread_mutex_unlock(&lock);
	return result;
}

int CloseHandle(object *o)
{
	if (!o)
		return 0;
	pthread_mutex_lock(&lock);
	int was_open = !o->closed;
	if (was_open) {
		o->closed = 1;
		if (o->kind == QUEUE_END)
			release_queue(o->q);
		else if (o->kind == NOTIFICATION && o->q->notify > 0)
			o->q->notify--;
	}
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return was_open;
}

void *RequestPowerNotifications(object *o, uint32_t flags)
{
	if (!o || o->closed || o->kind != QUEUE_END || !(flags & PBT_TRANSITION))
		return NULL;
	pthread_mutex_lock(&lock);
	o->q->notify++;
	object *n = new_object(NOTIFICATION, o->q);
	pthread_mutex_unlock(&lock);
	return n;
}

static const char *state_name(uint32_t flags)
{
	static const struct { uint32_t flag; const char *name; } names[] = {
		{ POWER_STATE_ON, "on" }, { 0x20000, "off" }, { 0x40000, "critical" },
		{ 0x80000, "boot" }, { 0x1000000, "idle" }, { 0x200000, "suspend" },
		{ 0x800000, "reset" },
	};
	for (size_t i = 0; i < sizeof names / sizeof names[0]; i++)
		if (flags == names[i].flag)
			return names[i].name;
	return "";
}

/* Sends one PBT_TRANSITION broadcast to every queue that asked for notifications: Message,
   Flags and the name's length in bytes, then the name in UTF-16 without a terminator. The
   names are plain ASCII, so each byte is widened to one UTF-16 unit. */
int SetSystemPowerState(const char *name, uint32_t flags, int options)
{
	if (!name)
		name = state_name(flags);
	uint32_t length = 2 * strlen(name);
	uint32_t size = 12 + length;

	pthread_mutex_lock(&lock);
	for (queue *q = queues; q; q = q->next) {
		if (!q->notify || q->count >= (int)q->max_messages || size > q->max_size)
			continue;
		message *m = calloc(1, sizeof *m + size);
		uint32_t header[3] = { PBT_TRANSITION, flags, length };
		memcpy(m->data, header, sizeof header);
		for (uint32_t i = 0; i < length / 2; i++)
			m->data[12 + 2 * i] = (uint8_t)name[i];
		m->size = size;
		if (q->last)
			q->last->next = m;
		else
			q->first = m;
		q->last = m;
		q->count++;
	}
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return 0;
}

static device *find_device(const char *name)
{
	device *d = devices;
	while (d && strcmp(d->name, name) != 0)
		d = d->next;
	if (!d) {
		d = calloc(1, sizeof *d);
		d->name = strdup(name);
		d->next = devices;
		devices = d;
	}
	return d;
}

/* Unspecified (-1) gives the device back its own default, D0. */
int SetDevicePower(const char *name, int flags, int state)
{
	pthread_mutex_lock(&lock);
	find_device(name)->state = state < 0 ? 0 : state;
	pthread_mutex_unlock(&lock);
	return 0;
}

int GetDevicePower(const char *name, int flags, int *state)
{
	pthread_mutex_lock(&lock);
	*state = find_device(name)->state;
	pthread_mutex_unlock(&lock);
	return 0;
}

/* Idle milliseconds of this machine, per CPU, from the first line of /proc/stat. */
int GetIdleTime(void)
{
	unsigned long long user, nice, system, idle = 0;
	FILE *f = fopen("/proc/stat", "r");
	if (f) {
		if (fscanf(f, "cpu %llu %llu %llu %llu", &user, &nice, &system, &idle) != 4)
			idle = 0;
		fclose(f);
	}
	long cpus = sysconf(_SC_NPROCESSORS_ONLN);
	long hz = sysconf(_SC_CLK_TCK);
	return (int)(idle * 1000 / hz / (cpus > 0 ? cpus : 1));
}

/* Reads the first line of dir/entry/file into text; 0 when the file can't be read. */
static int read_line(const char *dir, const char *entry, const char *file, char *text, int size)
{
	char path[1024];
	snprintf(path, sizeof path, "%s/%s/%s", dir, entry, file);
	FILE *f = fopen(path, "r");
	if (!f)
		return 0;
	int ok = fgets(text, size, f) != NULL;
	fclose(f);
	return ok;
}

static long long read_number(const char *dir, const char *entry, const char *file)
{
	char text[64];
	return read_line(dir, entry, file, text, sizeof text) ? strtoll(text, NULL, 10) : -1;
}

static int has_type(const char *dir, const char *entry, const char *type)
{
	char text[64];
	return read_line(dir, entry, "type", text, sizeof text) && strncmp(text, type, strlen(type)) == 0;
}

/* Fills the status from the first battery under the power-supply folder; the line is on when
   a mains supply is online. Returns the size of the structure, or 0 when there is no battery. */
uint32_t GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 *status, uint32_t length, int update)
{
	const char *dir = getenv("COREDLL_POWER_SUPPLY");
	if (!dir)
		dir = "/sys/class/power_supply";
	DIR *d = opendir(dir);
	if (!d || length < sizeof *status) {
		if (d)
			closedir(d);
		return 0;
	}
	int battery = 0, online = 0;
	memset(status, 0, sizeof *status);
	for (struct dirent *e; (e = readdir(d));) {
		if (e->d_name[0] == '.')
			continue;
		if (has_type(dir, e->d_name, "Mains") && read_number(dir, e->d_name, "online") == 1)
			online = 1;
		if (!battery && has_type(dir, e->d_name, "Battery")) {
			battery = 1;
			status->BatteryVoltage = (uint32_t)(read_number(dir, e->d_name, "voltage_now") / 1000);
			status->BatteryCurrent = (uint32_t)(read_number(dir, e->d_name, "current_now") / 1000);
			status->BatteryLifePercent = (uint8_t)read_number(dir, e->d_name, "capacity");
		}
	}
	closedir(d);
	status->ACLineStatus = online;
	return battery ? sizeof *status : 0;
}

/* No window of the Compact Framework's classes exists here. */
void *FindWindow(const char *class_name, const char *window_name)
{
	return NULL;
}

int SetWindowText(void *window, const char *text)
{
	return window != NULL;
}

void *GetDesktopWindow(void)
{
	return NULL;
}

int SetForegroundWindow(void *window)
{
	return 1;
}
