/* Stand-in for the Windows host: what LowVisionZoom calls of user32 (low-level hooks, key
 * state), Magnification and dwmapi, linked as libuser32.so, libMagnification.so, libdwmapi.so.
 * Mag and Dwm calls print on stderr and succeed (MagInitialize fails if WINHOST_MAG_FAIL is set).
 * WINHOST_INPUT names a FIFO whose lines, "key VK down|up", "wheel DELTA X Y", "move X Y",
 * go to the installed hooks. */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*hook_proc)(int code, intptr_t wparam, void *lparam);
typedef struct { int x, y; uint32_t mouse_data, flags, time; uintptr_t extra; } mouse_info;
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } key_info;

static hook_proc hooks[15];
static unsigned char keys[256];
static pthread_t reader;
static char *reader_path;
static volatile int stopping, reader_done;

static void call(int id, int message, void *info)
{
    if (!hooks[id]) return;
    intptr_t result = hooks[id](0, message, info);
    fprintf(stderr, "hook %d message 0x%x returned %ld\n", id, message, (long)result);
}

static void *read_input(void *unused)
{
    char line[128], state[8];
    int a, b, c;
    while (!stopping) {
        FILE *in = fopen(reader_path, "r");
        if (!in) break;
        while (fgets(line, sizeof line, in)) {
            if (sscanf(line, "key %i %7s", &a, state) == 2 && a >= 0 && a < 256) {
                int down = strcmp(state, "down") == 0;
                keys[a] = down;
                key_info k = { (uint32_t)a };
                call(13, down ? 0x0100 : 0x0101, &k);
            } else if (sscanf(line, "wheel %i %i %i", &a, &b, &c) == 3) {
                mouse_info m = { b, c, (uint32_t)(a & 0xffff) << 16 };
                call(14, 0x020A, &m);
            } else if (sscanf(line, "move %i %i", &a, &b) == 2) {
                mouse_info m = { a, b };
                call(14, 0x0200, &m);
            }
        }
        fclose(in);
    }
    reader_done = 1;
    return NULL;
}

/* The reader ends with the last hook: Mono can't shut down while its thread waits on the FIFO. */
static void stop_reader(void)
{
    if (!reader_path || hooks[13] || hooks[14]) return;
    stopping = 1;
    while (!reader_done) {
        int fd = open(reader_path, O_WRONLY | O_NONBLOCK);  /* wakes a reader waiting for a writer */
        if (fd >= 0) close(fd);
        usleep(10000);
    }
    pthread_join(reader, NULL);
    free(reader_path);
    reader_path = NULL;
    stopping = reader_done = 0;
}

intptr_t SetWindowsHookEx(int id, hook_proc proc, void *module, unsigned thread)
{
    if (id != 13 && id != 14) return 0;
    hooks[id] = proc;
    const char *path = getenv("WINHOST_INPUT");
    if (path && !reader_path) {
        reader_path = strdup(path);
        pthread_create(&reader, NULL, read_input, NULL);
    }
    return id;
}

int UnhookWindowsHookEx(intptr_t handle)
{
    if (handle != 13 && handle != 14) return 0;
    hooks[handle] = NULL;
    stop_reader();
    return 1;
}

intptr_t CallNextHookEx(intptr_t handle, int code, intptr_t wparam, void *lparam)
{
    return 0;
}

short GetAsyncKeyState(int vk)
{
    /* Ctrl and Alt answer for their left and right keys too. */
    int down = vk >= 0 && vk < 256 && keys[vk];
    if (vk == 0x11) down |= keys[0xA2] | keys[0xA3];
    if (vk == 0x12) down |= keys[0xA4] | keys[0xA5];
    return down ? (short)0x8000 : 0;
}

int MagInitialize(void)
{
    int ok = getenv("WINHOST_MAG_FAIL") == NULL;
    fprintf(stderr, "MagInitialize -> %d\n", ok);
    return ok;
}

int MagUninitialize(void)
{
    fprintf(stderr, "MagUninitialize\n");
    return 1;
}

int MagSetFullscreenTransform(float level, int x, int y)
{
    fprintf(stderr, "MagSetFullscreenTransform %.2f %d %d\n", level, x, y);
    return 1;
}

int DwmSetWindowAttribute(void *hwnd, int attribute, const int *value, int size)
{
    fprintf(stderr, "DwmSetWindowAttribute %p %d %d %d\n", hwnd, attribute, *value, size);
    return 0;
}
