/* Stand-in support: the device file reader shared by the SDL2.dll and dinput8.dll stand-ins. */
#include "devices.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

const char *rvw_device_file(void) { return getenv("RVWHEEL_DEVICES"); }

static int read_list(const char *text, int *values, int max) {
    int n = 0;
    if (strcmp(text, "-") == 0) return 0;
    for (const char *p = text; *p && n < max; n++) {
        char *end;
        values[n] = (int)strtol(p, &end, 10);
        if (end == p) return -1;
        p = *end == ',' ? end + 1 : end;
    }
    return n;
}

int rvw_read_devices(rvw_device *out, int max) {
    const char *path = rvw_device_file();
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024], axes[256], buttons[512], hats[64];
    int count = 0, used;
    if (!f) return 0;
    while (count < max && fgets(line, sizeof line, f)) {
        rvw_device *d = &out[count];
        char *start = line + strspn(line, " \t");
        if (*start == '#' || *start == '\n' || *start == 0) continue;
        memset(d, 0, sizeof *d);
        if (sscanf(start, "%x %x %7s %255s %511s %63s %n", &d->vendor, &d->product, d->ffb, axes, buttons, hats, &used) < 6) continue;
        d->naxes = read_list(axes, d->axes, RVW_MAX_AXES);
        d->nbuttons = read_list(buttons, d->buttons, RVW_MAX_BUTTONS);
        d->nhats = read_list(hats, d->hats, RVW_MAX_HATS);
        if (d->naxes < 0 || d->nbuttons < 0 || d->nhats < 0) continue;
        snprintf(d->name, sizeof d->name, "%s", start + used);
        d->name[strcspn(d->name, "\r\n")] = 0;
        count++;
    }
    fclose(f);
    return count;
}

int rvw_same_device(const rvw_device *a, const rvw_device *b) {
    return a->vendor == b->vendor && a->product == b->product && a->naxes == b->naxes && a->nbuttons == b->nbuttons
        && a->nhats == b->nhats && strcmp(a->name, b->name) == 0;
}
