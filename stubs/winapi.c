/* Stand-in for the three Windows functions that LauncherForm imports from dwmapi.dll and
 * user32.dll, which Mono looks up here as libdwmapi.so and libuser32.so. There are no native
 * rounded corners, so DwmSetWindowAttribute fails and the form keeps its own region; SendMessage
 * does not move Mono's X11 window. */
#include <stdint.h>

int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    return (int)0x80004001; /* E_NOTIMPL */
}

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
