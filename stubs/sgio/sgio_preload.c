/*
 * Stand-in for a SCSI LUN's SG_IO interface, for machines without a SCSI layer (an LD_PRELOAD library).
 *
 *   SGIO_STUB_DEVICE=/dev/loopN  SG_IO ioctls on this block device are answered here: INQUIRY (standard page,
 *                                VPD 0x00, 0x80, 0x83), PERSISTENT RESERVE IN (READ KEYS, READ RESERVATION) and
 *                                PERSISTENT RESERVE OUT (REGISTER, REGISTER AND IGNORE EXISTING KEY, RESERVE, RELEASE,
 *                                CLEAR, PREEMPT). Every other ioctl goes to the C library.
 *   SGIO_STUB_STATE=<file>       the LUN's reservation state, kept under flock; each process is one initiator
 *                                (I_T nexus), so processes sharing the file see one LUN.
 *
 * .NET binds P/Invoke calls with dlsym(handle, "ioctl"), which LD_PRELOAD alone does not reach, so dlsym hands out
 * this ioctl too. Identity (serial, NAA id) is derived from the state file's path.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <scsi/sg.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_REGISTRATIONS 32

struct lun_state {
    uint32_t generation;
    int count;
    long nexus[MAX_REGISTRATIONS];
    unsigned long long key[MAX_REGISTRATIONS];
    long holder;
    unsigned long long holder_key;
    int type;
};

static void *(*real_dlsym)(void *, const char *);
static int (*real_ioctl)(int, unsigned long, void *);

static void bind_real(void)
{
    if (!real_dlsym) real_dlsym = dlvsym(RTLD_NEXT, "dlsym", "GLIBC_2.34");
    if (!real_dlsym) real_dlsym = dlvsym(RTLD_NEXT, "dlsym", "GLIBC_2.17");
    if (!real_dlsym) real_dlsym = dlvsym(RTLD_NEXT, "dlsym", "GLIBC_2.2.5");
    if (!real_ioctl) real_ioctl = real_dlsym(RTLD_NEXT, "ioctl");
}

static int is_stub_device(int fd)
{
    const char *device = getenv("SGIO_STUB_DEVICE");
    struct stat target, actual;
    return device && getenv("SGIO_STUB_STATE") && stat(device, &target) == 0 && fstat(fd, &actual) == 0 &&
           S_ISBLK(actual.st_mode) && actual.st_rdev == target.st_rdev;
}

static uint64_t identity(void)
{
    uint64_t hash = 14695981039346656037ULL;
    for (const char *p = getenv("SGIO_STUB_STATE"); *p; p++) hash = (hash ^ (unsigned char)*p) * 1099511628211ULL;
    return hash;
}

static void put_be(unsigned char *at, unsigned long long value, int bytes)
{
    for (int i = bytes - 1; i >= 0; i--, value >>= 8) at[i] = value & 0xff;
}

static unsigned long long get_be(const unsigned char *at, int bytes)
{
    unsigned long long value = 0;
    for (int i = 0; i < bytes; i++) value = value << 8 | at[i];
    return value;
}

static void check_condition(sg_io_hdr_t *h, int sense_key, int asc)
{
    unsigned char sense[18] = { 0x70, 0, sense_key, 0, 0, 0, 0, 10, 0, 0, 0, 0, asc, 0 };
    int length = h->mx_sb_len < sizeof sense ? h->mx_sb_len : sizeof sense;
    if (h->sbp) memcpy(h->sbp, sense, length);
    h->sb_len_wr = length;
    h->status = 0x02;
    h->masked_status = 0x01;
    h->driver_status = 0x08;
}

static int inquiry(const unsigned char *cdb, unsigned char *out, sg_io_hdr_t *h)
{
    char serial[20];
    snprintf(serial, sizeof serial, "DXS%016llx", (unsigned long long)identity());
    if (!(cdb[1] & 1)) {
        out[2] = 6; out[3] = 2; out[4] = 31;
        memcpy(out + 8, "DXSTUB  SGIO LUN        0001", 28);
        return 36;
    }
    out[1] = cdb[2];
    switch (cdb[2]) {
    case 0x00:
        out[3] = 3; out[5] = 0x80; out[6] = 0x83;
        return 7;
    case 0x80:
        out[3] = strlen(serial);
        memcpy(out + 4, serial, out[3]);
        return 4 + out[3];
    case 0x83:
        out[3] = 12;
        out[4] = 0x01; out[5] = 0x03; out[7] = 8;     /* binary, LUN, NAA */
        put_be(out + 8, 0x5000000000000000ULL | (identity() >> 4), 8);
        return 16;
    }
    check_condition(h, 5, 0x24);
    return 0;
}

static void load(FILE *file, struct lun_state *s)
{
    char line[128];
    long nexus;
    unsigned long long key;
    int type;
    memset(s, 0, sizeof *s);
    rewind(file);
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "generation %u", &s->generation) == 1) continue;
        if (sscanf(line, "registration %ld %llx", &nexus, &key) == 2 && s->count < MAX_REGISTRATIONS) {
            s->nexus[s->count] = nexus;
            s->key[s->count++] = key;
        } else if (sscanf(line, "reservation %ld %llx %d", &nexus, &key, &type) == 3) {
            s->holder = nexus; s->holder_key = key; s->type = type;
        }
    }
}

static void save(FILE *file, const struct lun_state *s)
{
    fflush(file);
    if (ftruncate(fileno(file), 0) != 0) return;
    fprintf(file, "generation %u\n", s->generation);
    for (int i = 0; i < s->count; i++) fprintf(file, "registration %ld %llx\n", s->nexus[i], s->key[i]);
    if (s->type) fprintf(file, "reservation %ld %llx %d\n", s->holder, s->holder_key, s->type);
    fflush(file);
}

static void unregister(struct lun_state *s, int index)
{
    if (s->type && s->holder == s->nexus[index]) s->type = 0;
    s->nexus[index] = s->nexus[--s->count];
    s->key[index] = s->key[s->count];
}

/* PERSISTENT RESERVE OUT: returns the SCSI status (0 GOOD, 0x18 RESERVATION CONFLICT, 2 CHECK CONDITION). */
static int reserve_out(struct lun_state *s, int action, int type, unsigned long long key, unsigned long long service_key, sg_io_hdr_t *h)
{
    long me = getpid();
    int index = -1;
    for (int i = 0; i < s->count; i++) if (s->nexus[i] == me) index = i;

    if (action == 6 || action == 0) {
        if (action == 0 && key != (index < 0 ? 0 : s->key[index])) return 0x18;
        if (service_key == 0) {
            if (index < 0) return 0;
            unregister(s, index);
        } else if (index >= 0) {
            s->key[index] = service_key;
            if (s->type && s->holder == me) s->holder_key = service_key;
        } else if (s->count < MAX_REGISTRATIONS) {
            s->nexus[s->count] = me;
            s->key[s->count++] = service_key;
        }
        s->generation++;
        return 0;
    }
    if (index < 0 || s->key[index] != key) return 0x18;
    switch (action) {
    case 1:
        if (s->type && (s->holder != me || s->type != type)) return 0x18;
        s->holder = me; s->holder_key = key; s->type = type;
        return 0;
    case 2:
        if (s->type && s->holder == me) s->type = 0;
        return 0;
    case 3:
        s->count = 0; s->type = 0; s->generation++;
        return 0;
    case 4:
    case 5:
        if (service_key == 0) { check_condition(h, 5, 0x26); return 2; }
        for (int i = s->count - 1; i >= 0; i--) if (s->key[i] == service_key && s->nexus[i] != me) unregister(s, i);
        if (s->type && s->holder_key == service_key) { s->holder = me; s->holder_key = key; s->type = type; }
        s->generation++;
        return 0;
    }
    check_condition(h, 5, 0x24);
    return 2;
}

static int persistent_reserve(const unsigned char *cdb, unsigned char *out, sg_io_hdr_t *h)
{
    FILE *file = fopen(getenv("SGIO_STUB_STATE"), "a+");
    struct lun_state s;
    int length = 0;
    if (!file) { check_condition(h, 4, 0x44); return 0; }
    flock(fileno(file), LOCK_EX);
    load(file, &s);
    put_be(out, s.generation, 4);
    if (cdb[0] == 0x5f) {
        const unsigned char *parameters = h->dxferp;
        int status = h->dxfer_len < 24 ? (check_condition(h, 5, 0x1a), 2)
            : reserve_out(&s, cdb[1] & 0x1f, cdb[2] & 0x0f, get_be(parameters, 8), get_be(parameters + 8, 8), h);
        if (status == 0) save(file, &s);
        else if (status == 0x18) { h->status = 0x18; h->masked_status = 0x0c; }
    } else if ((cdb[1] & 0x1f) == 0) {
        put_be(out + 4, s.count * 8, 4);
        for (int i = 0; i < s.count; i++) put_be(out + 8 + i * 8, s.key[i], 8);
        length = 8 + s.count * 8;
    } else if ((cdb[1] & 0x1f) == 1) {
        length = 8;
        if (s.type) {
            put_be(out + 4, 16, 4);
            put_be(out + 8, s.holder_key, 8);
            out[21] = s.type;
            length = 24;
        }
    } else {
        check_condition(h, 5, 0x24);
    }
    flock(fileno(file), LOCK_UN);
    fclose(file);
    return length;
}

static int answer(sg_io_hdr_t *h)
{
    unsigned char out[8 + 8 * MAX_REGISTRATIONS] = { 0 };
    const unsigned char *cdb = h->cmdp;
    int length = 0;
    h->status = h->masked_status = h->msg_status = h->sb_len_wr = 0;
    h->host_status = h->driver_status = 0;
    h->resid = 0; h->duration = 0; h->info = 0;

    if (cdb[0] == 0x12) length = inquiry(cdb, out, h);
    else if (cdb[0] == 0x5e || cdb[0] == 0x5f) length = persistent_reserve(cdb, out, h);
    else check_condition(h, 5, 0x20);

    if (h->dxfer_direction == SG_DXFER_FROM_DEV && h->status == 0) {
        unsigned int copied = length < (int)h->dxfer_len ? length : h->dxfer_len;
        memset(h->dxferp, 0, h->dxfer_len);
        memcpy(h->dxferp, out, copied);
        h->resid = h->dxfer_len - copied;
    }
    return 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    bind_real();
    if ((unsigned int)request == SG_IO && is_stub_device(fd)) return answer(argument);
    return real_ioctl(fd, request, argument);
}

void *dlsym(void *handle, const char *name)
{
    bind_real();
    if (handle != RTLD_NEXT && strcmp(name, "ioctl") == 0) return (void *)ioctl;
    return real_dlsym(handle, name);
}
