/* Stand-in for DORMELIOCore.dll, the service's native keyboard-sharing core. Keyboard hooks and
   key emulation are a device and are not rebuilt: this keeps the state of the members that the
   service calls and carries their data over two local (Unix) sockets. Built as libDORMELIOCore.so.
   - The UI's pipe "UserIfService" (path: $DORMELIO_PIPE, default /tmp/DORMELIO.UserIfService):
     each line a client writes is one JSON command, handed over as UTF-16LE through
     GetPipeJsonWaitHandle and GetPipeJson; SendStatus and OnConnect write JSON lines to its clients.
   - Key input and emulation (path: $DORMELIO_KEYS, default /tmp/DORMELIO.Keys): while the link is
     up, each line a client writes is queued for the peer; ReciveData writes to its clients.
   Each call writes one line to standard error. */
#include <iconv.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>
#include "event.h"

typedef struct {
    uint16_t (*iSendDataRequestListener)(void);
    int (*iNeedEncryption)(void);
    int (*iGetPublicKey)(void *oBuf, uint16_t iBufSize);
    void (*iEncrypt)(void *ipTargetData, int iSize, void *opEncryptData);
    void (*iDecrypt)(void *ipEncryptData, void *opDecryptData, int *opSize);
    void (*iReconnectForDataError)(void);
    void (*iDisconnect)(void);
    void (*iLogWrite)(const uint16_t *iText);
    void (*iDebugLogWrite)(const uint16_t *iText);
} CSFUNCTION;

typedef struct ITEM {
    struct ITEM *next;
    uint32_t size;
    unsigned char data[];
} ITEM;

typedef struct {
    ITEM *head, *tail;
} QUEUE;

typedef struct {
    int listener;
    int clients[16];
    char lines[16][4096];
    size_t used[16];
} ENDPOINT;

#define PIPE 0
#define KEYS 1

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static CSFUNCTION g_callbacks;
static STUB_EVENT g_pipeEvent = { PTHREAD_MUTEX_INITIALIZER, PTHREAD_COND_INITIALIZER, 0 };
static ENDPOINT g_endpoints[2];
static QUEUE g_commands, g_sendData;
static int g_started, g_linkUp, g_suspend, g_session;
static uint16_t *g_pins[64];
static int g_pinCount;

static void trace(const char *text, long value)
{
    fprintf(stderr, "DORMELIOCore stand-in: %s %ld\n", text, value);
}

static void push(QUEUE *q, const void *data, uint32_t size)
{
    ITEM *item = malloc(sizeof(ITEM) + size);
    item->next = NULL;
    item->size = size;
    memcpy(item->data, data, size);
    if (q->tail) q->tail->next = item; else q->head = item;
    q->tail = item;
}

/* A size of 0 asks for the size of the first item; otherwise it is copied and taken off. */
static uint32_t take(QUEUE *q, void *buf, uint32_t size)
{
    ITEM *item = q->head;
    if (!item) return 0;
    if (!buf || !size) return item->size;
    if (size > item->size) size = item->size;
    memcpy(buf, item->data, size);
    q->head = item->next;
    if (!q->head) q->tail = NULL;
    free(item);
    return size;
}

static void broadcast(int which, const void *data, size_t size)
{
    ENDPOINT *ep = &g_endpoints[which];
    for (int i = 0; i < 16; i++)
        if (ep->clients[i] > 0 && send(ep->clients[i], data, size, MSG_NOSIGNAL) < 0) {
            close(ep->clients[i]);
            ep->clients[i] = 0;
        }
}

/* Runs on a thread of its own that then ends: a thread that has called into the service must
   not be left blocked here, or the runtime waits for it when the service stops. */
static void *announce(void *listener)
{
    ((uint16_t (*)(void))listener)();
    return NULL;
}

static void on_line(int which, char *line, size_t size)
{
    if (which == KEYS) {
        int queued = g_linkUp && g_callbacks.iSendDataRequestListener;
        pthread_t thread;
        if (queued) push(&g_sendData, line, size);
        if (queued && pthread_create(&thread, NULL, announce, g_callbacks.iSendDataRequestListener) == 0)
            pthread_detach(thread);
        trace("key input queued", queued);
        return;
    }
    uint16_t json[4096];
    char *in = line, *out = (char *)json;
    size_t inLeft = size - 1, outLeft = sizeof(json);
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    push(&g_commands, json, (uint32_t)(sizeof(json) - outLeft));
    stub_event_set(&g_pipeEvent);
}

static void on_readable(int which, int slot)
{
    ENDPOINT *ep = &g_endpoints[which];
    char buf[1024];
    ssize_t got = recv(ep->clients[slot], buf, sizeof(buf), 0);
    if (got <= 0) {
        close(ep->clients[slot]);
        ep->clients[slot] = 0;
        ep->used[slot] = 0;
        return;
    }
    for (ssize_t i = 0; i < got; i++) {
        if (ep->used[slot] < sizeof(ep->lines[slot])) ep->lines[slot][ep->used[slot]++] = buf[i];
        if (buf[i] == '\n') {
            on_line(which, ep->lines[slot], ep->used[slot]);
            ep->used[slot] = 0;
        }
    }
}

static void *serve(void *unused)
{
    (void)unused;
    for (;;) {
        struct pollfd fds[34];
        int owner[34], slot[34], n = 0;
        pthread_mutex_lock(&g_lock);
        for (int w = 0; w < 2; w++) {
            fds[n].fd = g_endpoints[w].listener, fds[n].events = POLLIN, owner[n] = w, slot[n++] = -1;
            for (int i = 0; i < 16; i++)
                if (g_endpoints[w].clients[i] > 0)
                    fds[n].fd = g_endpoints[w].clients[i], fds[n].events = POLLIN, owner[n] = w, slot[n++] = i;
        }
        pthread_mutex_unlock(&g_lock);
        if (poll(fds, n, -1) <= 0) continue;
        pthread_mutex_lock(&g_lock);
        for (int i = 0; i < n; i++) {
            if (!fds[i].revents) continue;
            ENDPOINT *ep = &g_endpoints[owner[i]];
            if (slot[i] >= 0) {
                if (ep->clients[slot[i]] == fds[i].fd) on_readable(owner[i], slot[i]);
                continue;
            }
            int client = accept(ep->listener, NULL, NULL);
            for (int c = 0; client >= 0 && c < 16; c++)
                if (ep->clients[c] <= 0) {
                    ep->clients[c] = client, ep->used[c] = 0, client = -1;
                }
            if (client >= 0) close(client);
        }
        pthread_mutex_unlock(&g_lock);
    }
    return NULL;
}

static int listen_on(const char *variable, const char *fallback)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    const char *path = getenv(variable);
    strncpy(addr.sun_path, path && *path ? path : fallback, sizeof(addr.sun_path) - 1);
    unlink(addr.sun_path);
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (bind(fd, (struct sockaddr *)&addr, sizeof(addr)) < 0 || listen(fd, 8) < 0) {
        perror(addr.sun_path);
        close(fd);
        return -1;
    }
    return fd;
}

unsigned char StartServer(int iIsService, CSFUNCTION iCsFunction)
{
    pthread_mutex_lock(&g_lock);
    g_callbacks = iCsFunction;
    int ok = g_started;
    if (!g_started) {
        g_endpoints[PIPE].listener = listen_on("DORMELIO_PIPE", "/tmp/DORMELIO.UserIfService");
        g_endpoints[KEYS].listener = listen_on("DORMELIO_KEYS", "/tmp/DORMELIO.Keys");
        pthread_t thread;
        ok = g_started = g_endpoints[PIPE].listener >= 0 && g_endpoints[KEYS].listener >= 0
            && pthread_create(&thread, NULL, serve, NULL) == 0;
    }
    pthread_mutex_unlock(&g_lock);
    trace("StartServer, as service", iIsService);
    return (unsigned char)ok;
}

void *GetPipeJsonWaitHandle(void)
{
    return &g_pipeEvent;
}

uint32_t GetPipeJson(void *oBuf, uint32_t iSize)
{
    pthread_mutex_lock(&g_lock);
    uint32_t size = take(&g_commands, oBuf, iSize);
    if (oBuf && iSize && g_commands.head) stub_event_set(&g_pipeEvent);
    pthread_mutex_unlock(&g_lock);
    return size;
}

void SendStatus(unsigned char iCmd, unsigned char iSubCmd)
{
    char line[64];
    int size = snprintf(line, sizeof(line), "{\"CMD\":%u,\"SUBCMD\":%u}\n", iCmd, iSubCmd);
    pthread_mutex_lock(&g_lock);
    broadcast(PIPE, line, size);
    pthread_mutex_unlock(&g_lock);
    trace("SendStatus", iCmd * 256 + iSubCmd);
}

void OnConnect(unsigned char iCmd)
{
    char line[32];
    int size = snprintf(line, sizeof(line), "{\"CMD\":%u}\n", iCmd);
    pthread_mutex_lock(&g_lock);
    g_linkUp = 1;
    broadcast(PIPE, line, size);
    pthread_mutex_unlock(&g_lock);
    trace("OnConnect, role", iCmd);
}

void OnDisConnect(void)
{
    pthread_mutex_lock(&g_lock);
    g_linkUp = 0;
    pthread_mutex_unlock(&g_lock);
    trace("OnDisConnect", 0);
}

void SendDisconnectCmd(void)
{
    pthread_mutex_lock(&g_lock);
    g_linkUp = 0;
    pthread_mutex_unlock(&g_lock);
    trace("SendDisconnectCmd", 0);
}

void OnSessionChange(int iEventId)
{
    g_session = iEventId;
    trace("OnSessionChange", iEventId);
}

unsigned char ReciveData(const unsigned char *ipBuf, uint32_t iSize)
{
    pthread_mutex_lock(&g_lock);
    broadcast(KEYS, ipBuf, iSize);
    pthread_mutex_unlock(&g_lock);
    trace("ReciveData, bytes", iSize);
    return 1;
}

uint32_t PeekSendDataSize(void)
{
    pthread_mutex_lock(&g_lock);
    uint32_t size = take(&g_sendData, NULL, 0);
    pthread_mutex_unlock(&g_lock);
    return size;
}

uint32_t GetSendData(unsigned char *ipBuf, uint32_t iBufSize)
{
    pthread_mutex_lock(&g_lock);
    uint32_t size = take(&g_sendData, ipBuf, iBufSize);
    pthread_mutex_unlock(&g_lock);
    trace("GetSendData, bytes", size);
    return size;
}

void Suspend(int iSuspend)
{
    g_suspend = iSuspend;
    trace("Suspend", iSuspend);
}

unsigned char IsSuspend(void)
{
    trace("IsSuspend", g_suspend);
    return (unsigned char)g_suspend;
}

void PinInput(const uint16_t *iPin)
{
    size_t length = 0;
    while (iPin[length]) length++;
    pthread_mutex_lock(&g_lock);
    if (g_pinCount < 64) {
        g_pins[g_pinCount] = malloc((length + 1) * sizeof(uint16_t));
        memcpy(g_pins[g_pinCount++], iPin, (length + 1) * sizeof(uint16_t));
    }
    pthread_mutex_unlock(&g_lock);
    trace("PinInput, PINs kept", g_pinCount);
}

void DeleteAllPin(void)
{
    pthread_mutex_lock(&g_lock);
    while (g_pinCount > 0) free(g_pins[--g_pinCount]);
    pthread_mutex_unlock(&g_lock);
    trace("DeleteAllPin, PINs kept", g_pinCount);
}
