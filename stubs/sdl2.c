/* Stand-in for SDL2.dll (the wheel devices): hands every SDL call on to Debian's libSDL2 and only
   adds the devices of the file named by RVWHEEL_DEVICES as SDL virtual joysticks. SDL_Init attaches
   them, and every SDL_JoystickUpdate reads the file again: it sets each device's axes, buttons and
   hats, and attaches or detaches the devices whose lines were added or removed. */
#include "devices.h"
#include <SDL.h>
#include <dlfcn.h>
#include <string.h>

typedef struct { rvw_device device; SDL_Joystick *joystick; } attached;
static attached list[RVW_MAX_DEVICES];
static int count;

static void *real(const char *name) {
    static void *library;
    if (!library) library = dlopen("libSDL2-2.0.so.0", RTLD_NOW);
    return library ? dlsym(library, name) : NULL;
}

static void detach(int i) {
    SDL_JoystickID id = SDL_JoystickInstanceID(list[i].joystick);
    SDL_JoystickClose(list[i].joystick);
    for (int index = 0; index < SDL_NumJoysticks(); index++)
        if (SDL_JoystickGetDeviceInstanceID(index) == id) { SDL_JoystickDetachVirtual(index); break; }
    list[i] = list[--count];
}

static void attach(const rvw_device *d) {
    SDL_VirtualJoystickDesc desc;
    memset(&desc, 0, sizeof desc);
    desc.version = SDL_VIRTUAL_JOYSTICK_DESC_VERSION;
    desc.type = SDL_JOYSTICK_TYPE_UNKNOWN;
    desc.naxes = d->naxes; desc.nbuttons = d->nbuttons; desc.nhats = d->nhats;
    desc.vendor_id = d->vendor; desc.product_id = d->product; desc.name = d->name;
    int index = SDL_JoystickAttachVirtualEx(&desc);
    SDL_Joystick *joystick = index < 0 ? NULL : SDL_JoystickOpen(index);
    if (!joystick) return;
    list[count].device = *d;
    list[count++].joystick = joystick;
}

static void sync_devices(void) {
    rvw_device now[RVW_MAX_DEVICES];
    int n = rvw_read_devices(now, RVW_MAX_DEVICES), matched[RVW_MAX_DEVICES] = {0};
    for (int i = count - 1; i >= 0; i--) {
        int found = -1;
        for (int j = 0; j < n && found < 0; j++) if (!matched[j] && rvw_same_device(&list[i].device, &now[j])) found = j;
        if (found < 0) { detach(i); continue; }
        matched[found] = 1;
        list[i].device = now[found];
    }
    for (int j = 0; j < n; j++) if (!matched[j] && count < RVW_MAX_DEVICES) attach(&now[j]);
    for (int i = 0; i < count; i++) {
        const rvw_device *d = &list[i].device;
        for (int a = 0; a < d->naxes; a++) SDL_JoystickSetVirtualAxis(list[i].joystick, a, (Sint16)d->axes[a]);
        for (int b = 0; b < d->nbuttons; b++) SDL_JoystickSetVirtualButton(list[i].joystick, b, d->buttons[b] != 0);
        for (int h = 0; h < d->nhats; h++) SDL_JoystickSetVirtualHat(list[i].joystick, h, (Uint8)d->hats[h]);
    }
}

int SDL_Init(Uint32 flags) {
    int result = ((int (*)(Uint32))real("SDL_Init"))(flags);
    if (result == 0 && (flags & SDL_INIT_JOYSTICK)) sync_devices();
    return result;
}

void SDL_JoystickUpdate(void) {
    if (SDL_WasInit(SDL_INIT_JOYSTICK)) sync_devices();
    ((void (*)(void))real("SDL_JoystickUpdate"))();
}

void SDL_Quit(void) {
    while (count > 0) detach(count - 1);
    ((void (*)(void))real("SDL_Quit"))();
}
