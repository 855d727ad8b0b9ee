/* Stand-in for kernel32's named kernel objects: CreateMutex, ReleaseMutex, CreateEvent, SetEvent,
 * WaitForSingleObject and CloseHandle. A named object is a POSIX shared memory segment that every
 * process opening the same name maps; the mutex is a process-shared robust recursive pthread mutex
 * (created unowned), the event an auto-reset process-shared semaphore (created clear). Each handle holds a shared flock on its segment: a name that no
 * handle holds any more (closed, or its process ended) is gone, as on Windows. */
#include "w32standin.h"
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

struct w32_event_state {
	pthread_mutex_t lock;
	sem_t sem;	/* 1 = signalled */
};

/* Serialises creating, opening and removing names across processes. */
static int namespace_lock(void)
{
	int fd = shm_open("/w32standin.lock", O_RDWR | O_CREAT, 0666);
	if (fd >= 0) {
		fchmod(fd, 0666);
		flock(fd, LOCK_EX);
	}
	return fd;
}

struct w32_object *w32_object_open(int kind, const char *name, size_t size, int create, void (*init)(void *state))
{
	struct w32_object *o = calloc(1, sizeof *o);
	int lock, existed;
	struct stat st;
	char *c;

	snprintf(o->shm, sizeof o->shm, "/w32standin.%s.%s",
		kind == W32_MUTEX ? "mutex" : kind == W32_EVENT ? "event" : "section", name);
	for (c = o->shm + 1; *c; c++)
		if (*c == '/')
			*c = '\\';
	lock = namespace_lock();
	o->fd = shm_open(o->shm, O_RDWR, 0);
	if (o->fd >= 0 && flock(o->fd, LOCK_EX | LOCK_NB) == 0) {	/* no handle holds it: left by processes that ended */
		shm_unlink(o->shm);
		close(o->fd);
		o->fd = -1;
		errno = ENOENT;
	}
	existed = o->fd >= 0;
	if (!existed && create)
		o->fd = shm_open(o->shm, O_RDWR | O_CREAT | O_EXCL, 0666);
	if (o->fd < 0) {
		DWORD err = w32_error_from_errno(errno);
		close(lock);
		free(o);
		w32_set_error(err);
		return NULL;
	}
	if (!existed) {
		fchmod(o->fd, 0666);
		ftruncate(o->fd, (off_t)size);
	}
	fstat(o->fd, &st);
	o->size = (size_t)st.st_size;
	flock(o->fd, LOCK_SH);
	if (init) {
		o->state = mmap(NULL, o->size, PROT_READ | PROT_WRITE, MAP_SHARED, o->fd, 0);
		if (!existed)
			init(o->state);
	}
	close(lock);
	w32_handle_add(&o->h, kind, o);
	w32_set_error(create && existed ? ERROR_ALREADY_EXISTS : 0);
	return o;
}

BOOL w32_object_close(struct w32_object *o)
{
	int lock = namespace_lock();
	if (o->state)
		munmap(o->state, o->size);
	if (flock(o->fd, LOCK_EX | LOCK_NB) == 0)
		shm_unlink(o->shm);
	close(o->fd);
	close(lock);
	free(o);
	return TRUE;
}

WINAPI BOOL CloseHandle(HANDLE h)
{
	struct w32_object *o = (struct w32_object *)w32_handle_find(h, W32_MUTEX | W32_EVENT | W32_MAPPING, 1);
	return o && w32_object_close(o);
}

static void mutex_init(void *state)
{
	pthread_mutexattr_t ma;
	pthread_mutexattr_init(&ma);
	pthread_mutexattr_setpshared(&ma, PTHREAD_PROCESS_SHARED);
	pthread_mutexattr_setrobust(&ma, PTHREAD_MUTEX_ROBUST);
	pthread_mutexattr_settype(&ma, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(state, &ma);
	pthread_mutexattr_destroy(&ma);
}

static void event_init(void *state)
{
	struct w32_event_state *e = state;
	mutex_init(&e->lock);
	sem_init(&e->sem, 1, 0);
}

WINAPI HANDLE CreateMutex(void *sa, BOOL bInitialOwner, const char *lpName)
{
	return w32_object_open(W32_MUTEX, lpName, sizeof(pthread_mutex_t), 1, mutex_init);
}

WINAPI BOOL ReleaseMutex(HANDLE h)
{
	struct w32_object *o = (struct w32_object *)w32_handle_find(h, W32_MUTEX, 0);
	if (!o)
		return FALSE;
	if (pthread_mutex_unlock(o->state)) {
		w32_set_error(ERROR_NOT_OWNER);
		return FALSE;
	}
	return TRUE;
}

WINAPI HANDLE CreateEvent(void *sa, BOOL bManualReset, BOOL bInitialState, const char *lpName)
{
	return w32_object_open(W32_EVENT, lpName, sizeof(struct w32_event_state), 1, event_init);
}

WINAPI BOOL SetEvent(HANDLE h)
{
	struct w32_object *o = (struct w32_object *)w32_handle_find(h, W32_EVENT, 0);
	struct w32_event_state *e;
	int v;
	if (!o)
		return FALSE;
	e = o->state;
	if (pthread_mutex_lock(&e->lock) == EOWNERDEAD)
		pthread_mutex_consistent(&e->lock);
	if (sem_getvalue(&e->sem, &v) == 0 && v <= 0)
		sem_post(&e->sem);
	pthread_mutex_unlock(&e->lock);
	return TRUE;
}

WINAPI DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
	struct w32_object *o = (struct w32_object *)w32_handle_find(h, W32_MUTEX | W32_EVENT, 0);
	struct timespec t;
	int r;
	if (!o)
		return WAIT_FAILED;
	clock_gettime(CLOCK_MONOTONIC, &t);
	t.tv_sec += ms / 1000;
	t.tv_nsec += (long)(ms % 1000) * 1000000L;
	if (t.tv_nsec >= 1000000000L) {
		t.tv_sec++;
		t.tv_nsec -= 1000000000L;
	}
	if (o->h.kind == W32_MUTEX) {
		r = ms == 0 ? pthread_mutex_trylock(o->state)
			: ms == INFINITE ? pthread_mutex_lock(o->state)
			: pthread_mutex_clocklock(o->state, CLOCK_MONOTONIC, &t);
		if (r == EOWNERDEAD) {
			pthread_mutex_consistent(o->state);
			return WAIT_ABANDONED_0;
		}
	} else {
		struct w32_event_state *e = o->state;
		do
			r = ms == 0 ? sem_trywait(&e->sem)
				: ms == INFINITE ? sem_wait(&e->sem)
				: sem_clockwait(&e->sem, CLOCK_MONOTONIC, &t);
		while (r && errno == EINTR);
	}
	return r ? WAIT_TIMEOUT : WAIT_OBJECT_0;
}
