/*
 * Stand-in for the few kernel32 and user32 functions the Quetzal window calls, which don't exist
 * under Mono; QuetzalWindow.exe.config maps both DLL names here.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Reports the package full name that QUETZAL_PACKAGE_FULL_NAME gives, as UTF-16 with its
 * terminator; a null or short buffer gets the needed length and ERROR_INSUFFICIENT_BUFFER (122).
 * Without the setting the process has no package: APPMODEL_ERROR_NO_PACKAGE (15700). */
int32_t GetCurrentPackageFullName(int32_t *length, uint16_t *fullName)
{
    const char *name = getenv("QUETZAL_PACKAGE_FULL_NAME");
    if (name == NULL || *name == '\0') {
        *length = 0;
        return 15700;
    }
    int32_t needed = (int32_t)strlen(name) + 1;
    if (fullName == NULL || *length < needed) {
        *length = needed;
        return 122;
    }
    for (int32_t i = 0; i < needed; i++) {
        fullName[i] = (unsigned char)name[i];
    }
    *length = needed;
    return 0;
}

int32_t SetWindowPos(void *window, void *after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags)
{
    return 1;
}

int32_t PostMessage(void *window, int32_t message, intptr_t wParam, intptr_t lParam)
{
    return 1;
}

/* The window is never maximized. */
int32_t IsZoomed(void *window)
{
    return 0;
}

/* No monitor is found, so GetMonitorInfo has none to describe. */
void *MonitorFromRect(const void *rect, uint32_t flags)
{
    return NULL;
}

int32_t GetMonitorInfo(void *monitor, void *info)
{
    return 0;
}
