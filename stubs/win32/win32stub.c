/*
 * Stand-in for the two Windows-only natives that Updater.exe calls, for running it under Mono.
 * setup.sh installs it for the whole machine, as wininet.dll and gdi32.dll are on Windows, and maps
 * both names to it for every copy of Updater.exe (a Mono dllmap in Updater.config).
 *
 * InternetGetCookieW: WinINet's cookie store does not exist here, so there is never a cookie.
 * AddFontMemResourceEx: the fonts are loaded through System.Drawing's PrivateFontCollection
 * (libgdiplus) right after this call, which is what the windows draw with; this only counts them.
 */
#include <stddef.h>
#include <stdint.h>

int InternetGetCookieW(const uint16_t *url, const uint16_t *cookieName, uint16_t *cookieData, uint32_t *size)
{
    (void)url;
    (void)cookieName;
    (void)cookieData;
    if (size != NULL)
    {
        *size = 0;
    }
    return 0;
}

void *AddFontMemResourceEx(void *font, uint32_t length, void *reserved, uint32_t *fonts)
{
    (void)reserved;
    if (font == NULL || length == 0 || fonts == NULL)
    {
        return NULL;
    }
    *fonts = 1;
    return font;
}
