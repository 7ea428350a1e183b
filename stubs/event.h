/* Stand-in for the Windows event objects that the native core hands out and kernel32 waits on:
   an auto-reset event (a waiter that wakes takes the signal). Shared by kernel32.c and
   DORMELIOCore.c. */
#ifndef STUB_EVENT_H
#define STUB_EVENT_H

#include <pthread.h>

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int signaled;
} STUB_EVENT;

static inline int stub_event_set(STUB_EVENT *e)
{
    pthread_mutex_lock(&e->lock);
    e->signaled = 1;
    pthread_cond_signal(&e->cond);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

#endif
