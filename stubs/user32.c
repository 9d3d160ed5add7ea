/* Stand-in for the two functions of Windows' user32 that Installer.TryShutdownRunning calls.
 * This machine has no Win32 windows, so no window is ever found and no message is delivered.
 * The build compiles it into libuser32.so beside the setup exe, where Mono looks first. */
#include <stddef.h>

void *FindWindowW(const void *class_name, const void *window_name)
{
    return NULL;
}

long SendMessageW(void *window, int msg, void *wparam, void *lparam)
{
    return 0;
}
