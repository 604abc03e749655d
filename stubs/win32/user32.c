/* STAND-IN for the few user32.dll entry points that the program's forms call directly and do not
 * guard (TaskbarPresenceForm's system menu, DarkCardForm's title-bar drag and resize border),
 * where user32 does not exist: under Mono on Linux. SELVILOR.exe.config maps just these entries
 * here off Windows (App.config); every other user32 call keeps going to NativeMethods and its
 * idle-desktop fallback (stubs/desktop). It answers as a desktop without those features would:
 * no system menu, no native move loop, no sizing border. Built by the program's build with gcc.
 * It also holds kernel32's SetErrorMode (NativeErrorMode, around llama-server --list-devices),
 * and GetLastInputInfo (UserActivity, before an update restarts the program).
 */
#include <stdint.h>
#include <time.h>

typedef intptr_t handle;

/* No system menu to edit: a null menu handle, and RemoveMenu fails as on a null handle. */
handle GetSystemMenu(handle window, int revert) { (void)window; (void)revert; return 0; }
int RemoveMenu(handle menu, unsigned position, unsigned flags) { (void)menu; (void)position; (void)flags; return 0; }

/* No native frame metrics. */
int GetSystemMetrics(int index) { (void)index; return 0; }

/* Nothing holds the mouse capture for the window manager, and no message starts a move loop. */
int ReleaseCapture(void) { return 1; }
handle SendMessage(handle window, int message, handle wparam, handle lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* kernel32: no critical-error dialogs exist here to suppress; the previous mode was none. */
unsigned SetErrorMode(unsigned mode) { (void)mode; return 0; }

/* No keyboard or mouse input ever arrives: the last one was when this library was loaded, on the
 * clock that Mono's Environment.TickCount reads (milliseconds of CLOCK_MONOTONIC). */
typedef struct { unsigned size; unsigned time; } last_input_info;
static unsigned loaded_at;

__attribute__((constructor)) static void remember_load_time(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    loaded_at = (unsigned)(now.tv_sec * 1000ull + now.tv_nsec / 1000000);
}

int GetLastInputInfo(last_input_info *info) { info->time = loaded_at; return 1; }
