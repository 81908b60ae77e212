/* Stand-in for the pen maker's SDK, DrateRo.dll, and for the pen that it drives over HID.
 * It is not the SDK: it is written from DigitalPenHID's own declarations, so that the
 * library's code can run here. Its licence check always refuses. The pen side, penSend,
 * penHoverMode and penDataRequests, is called only by tests and tries, in place of a real pen. */
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>

typedef void (*pen_fn) (unsigned long long time, const char *penSerial, int penType);
typedef void (*page_fn) (unsigned long long time, const char *penSerial, int penType, const char *pageSerial);
typedef void (*coordinate_fn) (unsigned long long time, const char *penSerial, int penType, const char *pageSerial, int cx, int cy, unsigned char force);
typedef void (*info_fn) (unsigned long long time, const char *penSerial, int penType, const char *productName, const char *bluetoothAddr, const char *sw, const char *hw, unsigned short pid, unsigned short vid);
typedef void (*level_fn) (unsigned long long time, const char *penSerial, int penType, unsigned char level);

#define MAX_PENS 16
#define MAX_WORDS 8

struct pen {
    char serial[64];
    int type, hoverMode, dataRequests;
    unsigned char batteryCapacity, memoryFillLevel;
};

struct sdk {
    unsigned char *licence;
    int licenceLength;
    pen_fn connect, disconnect, up, down, error, batteryWarning;
    page_fn newPage;
    coordinate_fn coordinate;
    info_fn info;
    level_fn batteryCapacity, memoryFillLevel;
    struct pen pens[MAX_PENS];
    int penCount;
};

/* The pen talks to the latest SDK instance made. */
static struct sdk *latest;

static unsigned long long now (void) {
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return (unsigned long long)tv.tv_sec * 1000 + tv.tv_usec / 1000;
}

static struct pen *findPen (struct sdk *p, const char *serial) {
    for (int i = 0; p && serial && i < p->penCount; ++i) {
        if (strcmp(p->pens[i].serial, serial) == 0) {
            return &p->pens[i];
        }
    }
    return NULL;
}

void *getDigitalPenHIDInstance (const unsigned char *dat, int nlen) {
    struct sdk *p = calloc(1, sizeof *p);
    p->licence = malloc(nlen > 0 ? nlen : 1);
    if (nlen > 0) {
        memcpy(p->licence, dat, nlen);
    }
    p->licenceLength = nlen;
    latest = p;
    return p;
}

void destoryDigitalPenHID (void **p) {
    struct sdk *sdk = *p;
    if (sdk) {
        if (latest == sdk) {
            latest = NULL;
        }
        free(sdk->licence);
        free(sdk);
    }
    *p = NULL;
}

/* ERROR_LICENSE_VALIDATION_FAILED, whatever the licence. */
int startPen (void *p) {
    return -3;
}

void stopPen (void *p) {
    if (p) {
        ((struct sdk *)p)->penCount = 0;
    }
}

void setPenConnectEventHandler (struct sdk *p, pen_fn fn) { p->connect = fn; }
void setPenDisonnectEventHandler (struct sdk *p, pen_fn fn) { p->disconnect = fn; }
void setPenUpEventHandler (struct sdk *p, pen_fn fn) { p->up = fn; }
void setPenDownEventHandler (struct sdk *p, pen_fn fn) { p->down = fn; }
void setPenErrorEventHandler (struct sdk *p, pen_fn fn) { p->error = fn; }
void setPenBatteryWarningEventHandler (struct sdk *p, pen_fn fn) { p->batteryWarning = fn; }
void setPenNewPageEventHandler (struct sdk *p, page_fn fn) { p->newPage = fn; }
void setPenCoordinateEventHandler (struct sdk *p, coordinate_fn fn) { p->coordinate = fn; }
void setPenInfoEventHandler (struct sdk *p, info_fn fn) { p->info = fn; }
void setPenBatteryCapacityEventHandler (struct sdk *p, level_fn fn) { p->batteryCapacity = fn; }
void setPenMemoryFillLevelEventHandler (struct sdk *p, level_fn fn) { p->memoryFillLevel = fn; }

void setHoverMode (struct sdk *p, int mode, const char *serial) {
    struct pen *pen = findPen(p, serial);
    if (pen) {
        pen->hoverMode = mode ? 1 : 0;
    }
}

void clearMemory (struct sdk *p, const char *serial) {
    struct pen *pen = findPen(p, serial);
    if (pen) {
        pen->memoryFillLevel = 0;
    }
}

void getBatteryCapacity (struct sdk *p, const char *serial) {
    struct pen *pen = findPen(p, serial);
    if (pen && p->batteryCapacity) {
        p->batteryCapacity(now(), pen->serial, pen->type, pen->batteryCapacity);
    }
}

void getMemoryFillLevel (struct sdk *p, const char *serial) {
    struct pen *pen = findPen(p, serial);
    if (pen && p->memoryFillLevel) {
        p->memoryFillLevel(now(), pen->serial, pen->type, pen->memoryFillLevel);
    }
}

void getPenData (struct sdk *p, const char *serial) {
    struct pen *pen = findPen(p, serial);
    if (pen) {
        ++pen->dataRequests;
    }
}

/* The pen side: one message of words split by spaces, delivered at once on the caller's thread. */
void penSend (const char *message) {
    char text[512], *w[MAX_WORDS] = { 0 }, *rest = text;
    int n = 0;
    strncpy(text, message ? message : "", sizeof text - 1);
    text[sizeof text - 1] = 0;
    while (n < MAX_WORDS && (w[n] = strtok_r(n ? NULL : text, " ", &rest)) != NULL) {
        ++n;
    }
    struct sdk *p = latest;
    if (!p || n < 2) {
        return;
    }
    struct pen *pen = findPen(p, w[1]);
    if (strcmp(w[0], "connect") == 0 && n >= 5) {
        if (!pen && p->penCount < MAX_PENS) {
            pen = &p->pens[p->penCount++];
            memset(pen, 0, sizeof *pen);
            strncpy(pen->serial, w[1], sizeof pen->serial - 1);
        }
        if (!pen) {
            return;
        }
        pen->type = atoi(w[2]);
        pen->batteryCapacity = (unsigned char)atoi(w[3]);
        pen->memoryFillLevel = (unsigned char)atoi(w[4]);
        if (p->connect) {
            p->connect(now(), pen->serial, pen->type);
        }
        return;
    }
    if (!pen) {
        return;
    }
    if (strcmp(w[0], "disconnect") == 0) {
        struct pen gone = *pen;
        *pen = p->pens[--p->penCount];
        if (p->disconnect) {
            p->disconnect(now(), gone.serial, gone.type);
        }
    } else if (strcmp(w[0], "down") == 0 && p->down) {
        p->down(now(), pen->serial, pen->type);
    } else if (strcmp(w[0], "up") == 0 && p->up) {
        p->up(now(), pen->serial, pen->type);
    } else if (strcmp(w[0], "error") == 0 && p->error) {
        p->error(now(), pen->serial, pen->type);
    } else if (strcmp(w[0], "battery-warning") == 0 && p->batteryWarning) {
        p->batteryWarning(now(), pen->serial, pen->type);
    } else if (strcmp(w[0], "page") == 0 && n >= 3 && p->newPage) {
        p->newPage(now(), pen->serial, pen->type, w[2]);
    } else if (strcmp(w[0], "coordinate") == 0 && n >= 6 && p->coordinate) {
        p->coordinate(now(), pen->serial, pen->type, w[2], atoi(w[3]), atoi(w[4]), (unsigned char)atoi(w[5]));
    } else if (strcmp(w[0], "info") == 0 && n >= 8 && p->info) {
        p->info(now(), pen->serial, pen->type, w[2], w[3], w[4], w[5], (unsigned short)atoi(w[6]), (unsigned short)atoi(w[7]));
    }
}

/* The hover mode last set on that pen; -1 for a serial that no connected pen has. */
int penHoverMode (const char *serial) {
    struct pen *pen = findPen(latest, serial);
    return pen ? pen->hoverMode : -1;
}

/* How many times its data was asked for since that pen connected; -1 for no such pen. */
int penDataRequests (const char *serial) {
    struct pen *pen = findPen(latest, serial);
    return pen ? pen->dataRequests : -1;
}
