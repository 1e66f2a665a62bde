/* SellaNor: a stand-in for Windows' user32 under Mono. It keeps the extended style bits that
   App.SetThrough sets, per window handle and index, but does not make X11 pass clicks through.
   Built into libuser32.so beside SellaNor.exe, where Mono finds it for DllImport("user32.dll"). */
#include <stdint.h>
#include <stdlib.h>

struct slot { intptr_t h; int i, v; struct slot *next; };
static struct slot *slots;

static struct slot *find(intptr_t h, int i, int make) {
    struct slot *s;
    for (s = slots; s; s = s->next) if (s->h == h && s->i == i) return s;
    if (!make || !(s = calloc(1, sizeof *s))) return NULL;
    s->h = h; s->i = i; s->next = slots; slots = s;
    return s;
}

int GetWindowLong(intptr_t h, int i) { struct slot *s = find(h, i, 0); return s ? s->v : 0; }

int SetWindowLong(intptr_t h, int i, int v) {
    struct slot *s = find(h, i, 1);
    int old = s ? s->v : 0;
    if (s) s->v = v;
    return old;
}
