/* Stand-in for the Windows .NET runtime's mscoree.dll on Mono: GetFileVersion, read from the file. */
#include <stdlib.h>
#include <string.h>
#include "image.h"

/* Writes the metadata root's version string with its null; *length counts what is written. */
HRESULT GetFileVersion(const uint16_t *path, uint16_t *buffer, uint32_t cchBuffer, uint32_t *length)
{
    image img = {0};
    HRESULT hr = image_open(&img, path);
    if (hr == S_OK) {
        uint32_t n;
        uint16_t *version = utf16_from_utf8(img.version, &n);
        if (!version)
            hr = E_OUTOFMEMORY;
        else if (n + 1 > cchBuffer)
            hr = HR_INSUFFICIENT_BUFFER;
        else
            memcpy(buffer, version, (n + 1) * 2), *length = n + 1;
        free(version);
    }
    free(img.data);
    return hr;
}
