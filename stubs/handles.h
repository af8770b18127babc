/* Handle table shared by the native stand-ins: the callers keep handles in 32-bit integers
   (UInt32 on the C# side), so pointers are handed out as 1-based slots, 0 meaning failure. */
#ifndef STUBS_HANDLES_H
#define STUBS_HANDLES_H
#include <pthread.h>

#define MAX_HANDLES 256
static void *handle_slots[MAX_HANDLES];
static pthread_mutex_t handle_lock = PTHREAD_MUTEX_INITIALIZER;

static unsigned handle_new(void *p)
{
    unsigned h = 0;
    pthread_mutex_lock(&handle_lock);
    for (unsigned i = 0; i < MAX_HANDLES && p; i++)
        if (!handle_slots[i]) { handle_slots[i] = p; h = i + 1; break; }
    pthread_mutex_unlock(&handle_lock);
    return h;
}

static void *handle_get(unsigned h)
{
    return (h >= 1 && h <= MAX_HANDLES) ? handle_slots[h - 1] : 0;
}

static void *handle_free(unsigned h)
{
    void *p = handle_get(h);
    if (p) handle_slots[h - 1] = 0;
    return p;
}
#endif
