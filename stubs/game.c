/* Stand-in for the game, built as Ride-Win64-Shipping (the process name the setup window looks
   for) and started with the folder of RVWheelSetup.exe. It opens an X window with its _NET_WM_PID
   and takes the input focus, then about every 16 ms reads input.txt (the RVW6 line) and writes
   game-status.txt (what it received), action-status.txt (the action counts) and ffb-output.txt
   (an FFB2 sample whose torque is a centring spring from the received steering, 0 when not live). */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static const char *folder;

static void write_file(const char *name, const char *text) {
    char path[4096], temporary[4200];
    snprintf(path, sizeof path, "%s/%s", folder, name);
    snprintf(temporary, sizeof temporary, "%s.game.tmp", path);
    FILE *f = fopen(temporary, "w");
    if (!f) return;
    fputs(text, f);
    fclose(f);
    rename(temporary, path);
}

int main(int argc, char **argv) {
    folder = argc > 1 ? argv[1] : ".";
    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "Ride-Win64-Shipping stand-in: no X display\n"); return 1; }
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 320, 200, 0, 0, 0);
    unsigned long pid = (unsigned long)getpid();
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    XStoreName(d, w, "Ride-Win64-Shipping stand-in");
    XSelectInput(d, w, StructureNotifyMask);
    XMapRaised(d, w);
    for (XEvent e; XNextEvent(d, &e), e.type != MapNotify;) {}
    XSetInputFocus(d, w, RevertToParent, CurrentTime);
    XFlush(d);
    for (long sequence = 1;; sequence++) {
        char line[1024] = "", session[64] = "", counts[256] = "", text[1024], path[4096];
        long input_sequence = 0, engine = 0;
        int live = 0, gear = -99, ffb = 0, strength = 0;
        double steering = 0, throttle = 0, brake = 0;
        snprintf(path, sizeof path, "%s/input.txt", folder);
        FILE *f = fopen(path, "r");
        if (f) { if (!fgets(line, sizeof line, f)) line[0] = 0; fclose(f); }
        int fields = sscanf(line, "RVW6 %63s %ld %d %lf %lf %lf %*f %*f %ld %d %*d %*d %*d %*d %255s %*d %*f %d %d",
                            session, &input_sequence, &live, &steering, &throttle, &brake, &engine, &gear, counts, &ffb, &strength);
        if (fields < 11) live = 0;
        snprintf(text, sizeof text, "%s steering=%.3f throttle=%.3f brake=%.3f gear=%d engine presses=%ld\n",
                 fields < 11 ? "no input" : live ? "live" : "not live", steering, throttle, brake, gear, engine);
        write_file("game-status.txt", text);
        snprintf(text, sizeof text, "%s\n", fields < 11 ? "0,0,0,0,0" : counts);
        write_file("action-status.txt", text);
        double torque = live && ffb ? -steering * strength / 100.0 : 0;
        snprintf(text, sizeof text, "FFB2 %d %ld %.6f 0.0 0 0\n", (int)pid, sequence, torque);
        write_file("ffb-output.txt", text);
        while (XPending(d)) { XEvent e; XNextEvent(d, &e); }
        struct timespec tick = {0, 16000000};
        nanosleep(&tick, NULL);
    }
}
