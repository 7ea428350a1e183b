/* Stand-in for the Windows host's kernel32: WaitForSingleObject, SetEvent and CloseHandle on the
   event handles that the DORMELIOCore stand-in hands out (event.h). Built as libkernel32.so. */
#include <errno.h>
#include <stdint.h>
#include <time.h>
#include "event.h"

#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258

int32_t WaitForSingleObject(STUB_EVENT *e, uint32_t ms)
{
    struct timespec until;
    int rc = 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&e->lock);
    while (!e->signaled && rc != ETIMEDOUT)
        rc = ms == INFINITE ? pthread_cond_wait(&e->cond, &e->lock)
                            : pthread_cond_timedwait(&e->cond, &e->lock, &until);
    int taken = e->signaled;
    e->signaled = 0;
    pthread_mutex_unlock(&e->lock);
    return taken ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

int SetEvent(STUB_EVENT *e)
{
    return stub_event_set(e);
}

/* The core's events live as long as the core (its pipe event is static): nothing to free. */
int CloseHandle(STUB_EVENT *e)
{
    (void)e;
    return 1;
}
