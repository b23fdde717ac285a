/* Stand-in for dinput8.dll (DirectInput 8, ANSI or wide as the caller asks): DirectInput8Create
   and, slot by slot, the COM objects that the program calls, over the devices of the file named by
   RVWHEEL_DEVICES. Each line is an attached device; ffb pid or other reports force feedback and the
   constant-force effect. It refuses what DirectInput refuses in the calls it serves, and writes each
   device's force, started or stopped with its magnitude, to the device file's path plus ".force". */
#include "devices.h"
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
#define OK 0
#define NOEFFECT 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define DIERR_INVALIDPARAM ((HRESULT)0x80070057)
#define DIERR_ACQUIRED ((HRESULT)0x8007001E)
#define DIERR_DEVICENOTREG ((HRESULT)0x80040154)
#define DIERR_NOTEXCLUSIVEACQUIRED ((HRESULT)0x80040205)
#define DIERR_UNSUPPORTED E_NOTIMPL
#define NAME_CHARS 260

static const GUID ConstantForce = {0x13541C20, 0x8E33, 0x11D0, {0x9A, 0xD0, 0x00, 0xA0, 0xC9, 0xA0, 0x6E, 0x35}};
static const GUID HidPidDriver = {0xEEC6993A, 0xB3FD, 0x11D2, {0xA9, 0x16, 0x00, 0xC0, 0x4F, 0xB9, 0x86, 0x38}};
static const GUID DirectInput8A = {0xBF798030, 0x483A, 0x4DA2, {0xAA, 0x99, 0x5D, 0x64, 0xED, 0x36, 0x97, 0x00}};
static const GUID DirectInput8W = {0xBF798031, 0x483A, 0x4DA2, {0xAA, 0x99, 0x5D, 0x64, 0xED, 0x36, 0x97, 0x00}};
static const GUID OtherDriver = {0x0F0F0F0F, 0, 0, {'O', 'T', 'H', 'E', 'R', 'D', 'R', 'V'}};

typedef struct { uint32_t size, object_size, flags, data_size, objects; void *formats; } DataFormat;
typedef struct {
    uint32_t size, flags, duration, sample_period, gain, trigger_button, trigger_repeat, axis_count;
    void *axes, *directions, *envelope;
    uint32_t type_specific_size;
    void *type_specific;
    uint32_t start_delay;
} Effect;
typedef struct { uint32_t size, flags, type, axes, buttons, povs, rest[5]; } Caps;
typedef int (*EnumCallback)(const void *record, void *context);

typedef struct { void **vtable; int refs; int wide; } Object;
typedef struct { void **vtable; int refs; int wide; rvw_device device; GUID instance; int format, exclusive, acquired; } Device;
typedef struct { void **vtable; int refs; Device *device; } EffectObject;

/* Each device's force, by instance GUID. */
typedef struct { GUID instance; char name[128]; int started, magnitude; } Force;
static Force forces[RVW_MAX_DEVICES];
static int force_count;

static GUID instance_of(const rvw_device *d) {
    uint32_t hash = 2166136261u;
    for (const char *p = d->name; *p; p++) hash = (hash ^ (uint8_t)*p) * 16777619u;
    GUID g = {hash, (uint16_t)d->vendor, (uint16_t)d->product, {'I', 'N', 'S', 'T', 'A', 'N', 'C', 'E'}};
    return g;
}

static GUID product_of(const rvw_device *d) {
    GUID g = {d->product << 16 | d->vendor, 0, 0, {0, 0, 'P', 'I', 'D', 'V', 'I', 'D'}};
    return g;
}

/* Writes a name of NAME_CHARS characters, ANSI or UTF-16 (device file names are ASCII), and returns
   the offset after it. */
static int put_name(unsigned char *record, int offset, const char *name, int wide) {
    for (int i = 0; name[i] && i < NAME_CHARS - 1; i++) record[offset + (wide ? 2 * i : i)] = (unsigned char)name[i];
    return offset + (wide ? 2 : 1) * NAME_CHARS;
}

static void write_forces(void) {
    char path[1024], temporary[1100];
    if (!rvw_device_file()) return;
    snprintf(path, sizeof path, "%s.force", rvw_device_file());
    snprintf(temporary, sizeof temporary, "%s.tmp", path);
    FILE *f = fopen(temporary, "w");
    if (!f) return;
    for (int i = 0; i < force_count; i++) {
        const GUID *g = &forces[i].instance;
        fprintf(f, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x %s %d %s\n", g->data1, g->data2, g->data3,
                g->data4[0], g->data4[1], g->data4[2], g->data4[3], g->data4[4], g->data4[5], g->data4[6], g->data4[7],
                forces[i].started ? "started" : "stopped", forces[i].magnitude, forces[i].name);
    }
    fclose(f);
    rename(temporary, path);
}

static Force *force_of(Device *d) {
    for (int i = 0; i < force_count; i++) if (!memcmp(&forces[i].instance, &d->instance, sizeof(GUID))) return &forces[i];
    return NULL;
}

static void set_force(Device *d, int started, int magnitude) {
    Force *force = force_of(d);
    if (!force && force_count < RVW_MAX_DEVICES) {
        force = &forces[force_count++];
        force->instance = d->instance;
        snprintf(force->name, sizeof force->name, "%s", d->device.name);
    }
    if (!force || (force->started == started && force->magnitude == magnitude)) return;
    force->started = started; force->magnitude = magnitude;
    write_forces();
}

/* Starts or stops a device's force, keeping its magnitude. */
static void set_started(Device *d, int started) {
    Force *force = force_of(d);
    set_force(d, started, force ? force->magnitude : 0);
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }
static HRESULT query_interface(Object *self, const GUID *iid, void **out) { (void)self; (void)iid; *out = NULL; return E_NOINTERFACE; }
static uint32_t add_ref(Object *self) { return ++self->refs; }

static uint32_t device_release(Device *self);

/* IDirectInputEffect: it holds a reference on its device, as COM objects do. */
static uint32_t effect_release(EffectObject *self) {
    if (--self->refs > 0) return self->refs;
    set_force(self->device, 0, 0);
    device_release(self->device);
    free(self);
    return 0;
}

static int read_magnitude(const Effect *p, int *magnitude) {
    if (!p || p->size != sizeof(Effect) || p->type_specific_size != 4 || !p->type_specific) return 0;
    *magnitude = *(const int32_t *)p->type_specific;
    return 1;
}

static HRESULT set_parameters(EffectObject *self, const Effect *p, uint32_t flags) {
    Force *force = force_of(self->device);
    int magnitude = force ? force->magnitude : 0;
    if ((flags & 0x100) && !read_magnitude(p, &magnitude)) return DIERR_INVALIDPARAM;
    set_force(self->device, (force && force->started) || (flags & 0x20000000), magnitude);
    return OK;
}

static HRESULT start(EffectObject *self, uint32_t iterations, uint32_t flags) {
    (void)iterations; (void)flags;
    set_started(self->device, 1);
    return OK;
}

static HRESULT stop(EffectObject *self) {
    set_started(self->device, 0);
    return OK;
}

static void *effect_vtable[13] = {query_interface, add_ref, effect_release, not_implemented, not_implemented,
    not_implemented, set_parameters, start, stop, not_implemented, not_implemented, not_implemented, not_implemented};

/* IDirectInputDevice8A and 8W */
static HRESULT unacquire(Device *self) {
    if (!self->acquired) return NOEFFECT;
    self->acquired = 0;
    if (force_of(self)) set_started(self, 0);
    return OK;
}

static uint32_t device_release(Device *self) {
    if (--self->refs > 0) return self->refs;
    unacquire(self);
    free(self);
    return 0;
}

static HRESULT get_capabilities(Device *self, Caps *caps) {
    if (!caps || caps->size != sizeof(Caps)) return DIERR_INVALIDPARAM;
    memset((char *)caps + 4, 0, sizeof(Caps) - 4);
    caps->flags = 0x1 | (strcmp(self->device.ffb, "none") ? 0x100 : 0);
    caps->type = 0x0116;
    caps->axes = self->device.naxes; caps->buttons = self->device.nbuttons; caps->povs = self->device.nhats;
    return OK;
}

static HRESULT acquire(Device *self) {
    if (!self->format) return DIERR_INVALIDPARAM;
    if (self->acquired) return NOEFFECT;
    self->acquired = 1;
    return OK;
}

static HRESULT set_data_format(Device *self, const DataFormat *format) {
    if (self->acquired) return DIERR_ACQUIRED;
    if (!format || format->size != sizeof(DataFormat) || format->object_size != 24 || format->data_size % 4 || (format->objects && !format->formats)) return DIERR_INVALIDPARAM;
    self->format = 1;
    return OK;
}

static HRESULT set_cooperative_level(Device *self, void *window, uint32_t flags) {
    if (self->acquired) return DIERR_ACQUIRED;
    if (!window || ((flags & 1) != 0) == ((flags & 2) != 0) || ((flags & 4) != 0) == ((flags & 8) != 0)) return DIERR_INVALIDPARAM;
    self->exclusive = flags & 1;
    return OK;
}

static HRESULT create_effect(Device *self, const GUID *type, const Effect *p, EffectObject **out, void *outer) {
    int magnitude;
    (void)outer;
    *out = NULL;
    if (!strcmp(self->device.ffb, "none")) return DIERR_UNSUPPORTED;
    if (memcmp(type, &ConstantForce, sizeof(GUID))) return DIERR_DEVICENOTREG;
    if (!read_magnitude(p, &magnitude) || p->axis_count < 1 || !p->axes) return DIERR_INVALIDPARAM;
    if (!self->acquired || !self->exclusive) return DIERR_NOTEXCLUSIVEACQUIRED;
    EffectObject *effect = calloc(1, sizeof *effect);
    effect->vtable = effect_vtable; effect->refs = 1; effect->device = self; self->refs++;
    set_force(self, 0, magnitude);
    *out = effect;
    return OK;
}

static HRESULT enum_effects(Device *self, EnumCallback callback, void *context, uint32_t type) {
    unsigned char info[32 + 2 * NAME_CHARS] = {0};
    uint32_t size = put_name(info, 32, "Constant Force", self->wide), constant = 0x1;
    if (!strcmp(self->device.ffb, "none") || (type != 0 && (type & 0xFF) != constant)) return OK;
    memcpy(info, &size, 4); memcpy(info + 4, &ConstantForce, 16); memcpy(info + 20, &constant, 4);
    callback(info, context);
    return OK;
}

static void *device_vtable[32] = {query_interface, add_ref, device_release, get_capabilities, not_implemented,
    not_implemented, not_implemented, acquire, unacquire, not_implemented, not_implemented, set_data_format,
    not_implemented, set_cooperative_level, not_implemented, not_implemented, not_implemented, not_implemented,
    create_effect, enum_effects, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented};

/* IDirectInput8A and 8W */
static uint32_t release(Object *self) {
    if (--self->refs > 0) return self->refs;
    free(self);
    return 0;
}

static HRESULT create_device(Object *self, const GUID *instance, Device **out, void *outer) {
    rvw_device devices[RVW_MAX_DEVICES];
    int n = rvw_read_devices(devices, RVW_MAX_DEVICES);
    (void)outer;
    *out = NULL;
    for (int i = 0; i < n; i++) {
        GUID g = instance_of(&devices[i]);
        if (memcmp(&g, instance, sizeof g)) continue;
        Device *d = calloc(1, sizeof *d);
        d->vtable = device_vtable; d->refs = 1; d->wide = self->wide; d->device = devices[i]; d->instance = g;
        *out = d;
        return OK;
    }
    return DIERR_DEVICENOTREG;
}

static HRESULT enum_devices(Object *self, uint32_t type, EnumCallback callback, void *context, uint32_t flags) {
    rvw_device devices[RVW_MAX_DEVICES];
    int n = rvw_read_devices(devices, RVW_MAX_DEVICES);
    (void)type; (void)flags;
    for (int i = 0; i < n; i++) {
        unsigned char record[56 + 4 * NAME_CHARS] = {0};
        int driver_offset = put_name(record, put_name(record, 40, devices[i].name, self->wide), devices[i].name, self->wide);
        /* The driver GUID is followed by the two 16-bit usage words that end the record. */
        uint32_t size = driver_offset + 20, device_type = 0x0116;
        GUID instance = instance_of(&devices[i]), product = product_of(&devices[i]);
        const GUID *driver = !strcmp(devices[i].ffb, "pid") ? &HidPidDriver : !strcmp(devices[i].ffb, "other") ? &OtherDriver : NULL;
        memcpy(record, &size, 4); memcpy(record + 4, &instance, 16); memcpy(record + 20, &product, 16);
        memcpy(record + 36, &device_type, 4);
        if (driver) memcpy(record + driver_offset, driver, 16);
        if (!callback(record, context)) break;
    }
    return OK;
}

static void *directinput_vtable[11] = {query_interface, add_ref, release, create_device, enum_devices,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented};

HRESULT DirectInput8Create(void *instance, uint32_t version, const GUID *iid, Object **out, void *outer) {
    (void)instance; (void)outer;
    *out = NULL;
    if (version != 0x0800) return DIERR_INVALIDPARAM;
    if (memcmp(iid, &DirectInput8A, sizeof(GUID)) && memcmp(iid, &DirectInput8W, sizeof(GUID))) return E_NOINTERFACE;
    Object *di = calloc(1, sizeof *di);
    di->vtable = directinput_vtable; di->refs = 1; di->wide = !memcmp(iid, &DirectInput8W, sizeof(GUID));
    *out = di;
    return OK;
}
