/* Stand-in support: reads the device file that the SDL2.dll and dinput8.dll stand-ins share.
   The file is named by RVWHEEL_DEVICES. One device a line, # for comments:
   vendor product ffb axes buttons hats name...
   vendor and product in hex, ffb one of pid, other or none, and axes, buttons and hats as comma
   lists of values whose length is the count (- for none). */
#ifndef RVW_DEVICES_H
#define RVW_DEVICES_H

#define RVW_MAX_DEVICES 16
#define RVW_MAX_AXES 16
#define RVW_MAX_BUTTONS 64
#define RVW_MAX_HATS 4

typedef struct {
    unsigned vendor, product;
    char ffb[8];
    int naxes, nbuttons, nhats;
    int axes[RVW_MAX_AXES], buttons[RVW_MAX_BUTTONS], hats[RVW_MAX_HATS];
    char name[128];
} rvw_device;

/* The device file's path, or NULL when RVWHEEL_DEVICES is not set. */
const char *rvw_device_file(void);
/* Reads up to max devices; returns how many, 0 when there is no file. */
int rvw_read_devices(rvw_device *out, int max);
/* Whether two lines describe the same device: ids, name and counts, not the values. */
int rvw_same_device(const rvw_device *a, const rvw_device *b);

#endif
