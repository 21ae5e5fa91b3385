/* Stand-in for ole32.dll's COM activation on Mono: CoCreateInstance makes the metadata dispenser,
 * whose OpenScope hands out an IMetaDataAssemblyImport that lists the File table of the file. */
#include <stdlib.h>
#include <string.h>
#include "image.h"

static const GUID CLSID_CorMetaDataDispenser = {0xE5CB7A31, 0x7512, 0x11D2, {0x89, 0xCE, 0x00, 0x80, 0xC7, 0x92, 0xE5, 0xD8}};
static const GUID IID_IMetaDataDispenser = {0x809C652E, 0x7396, 0x11D2, {0x97, 0x71, 0x00, 0xA0, 0xC9, 0xB4, 0xD5, 0x0C}};
static const GUID IID_IMetaDataAssemblyImport = {0xEE62470B, 0xE94B, 0x424E, {0x9B, 0x7C, 0x2F, 0x00, 0xC9, 0x24, 0x9F, 0x93}};

/* The enumeration is the number of File rows handed out so far. */
static HRESULT enum_files(object *self, uint32_t **phEnum, uint32_t *rFiles, uint32_t cMax, uint32_t *pcTokens)
{
    uint32_t n = 0;
    if (!*phEnum && !(*phEnum = calloc(1, sizeof **phEnum)))
        return E_OUTOFMEMORY;
    while (n < cMax && **phEnum < self->img.rows[FILE_TABLE])
        rFiles[n++] = FILE_TABLE << 24 | ++**phEnum;
    *pcTokens = n;
    return n ? S_OK : S_FALSE;
}

static HRESULT close_enum(object *self, uint32_t *hEnum)
{
    (void)self;
    free(hEnum);
    return S_OK;
}

static HRESULT get_file_props(object *self, uint32_t mdf, uint16_t *szName, uint32_t cchName, uint32_t *pchName,
                              const void **ppbHashValue, uint32_t *pcbHashValue, uint32_t *pdwFileFlags)
{
    const image *img = &self->img;
    uint32_t row = mdf & 0xFFFFFF, length;
    if (mdf >> 24 != FILE_TABLE || !row || row > img->rows[FILE_TABLE])
        return E_INVALIDARG;
    uint16_t *name = utf16_from_utf8(image_string(img, image_cell(img, FILE_TABLE, row, 1)), &length);
    if (!name)
        return E_OUTOFMEMORY;
    if (cchName) {
        uint32_t n = length < cchName ? length : cchName - 1;
        memcpy(szName, name, n * 2);
        szName[n] = 0;
    }
    free(name);
    *pchName = length + 1;
    *ppbHashValue = image_blob(img, image_cell(img, FILE_TABLE, row, 2), pcbHashValue);
    *pdwFileFlags = image_cell(img, FILE_TABLE, row, 0);
    return S_OK;
}

/* In the order Program.cs declares IMetaDataAssemblyImport. */
static void *const import_vtbl[] = {
    object_query, object_add_ref, object_release,
    not_implemented, not_implemented, get_file_props, not_implemented, not_implemented, not_implemented,
    enum_files, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    close_enum, not_implemented,
};

static HRESULT open_scope(object *self, const uint16_t *szScope, uint32_t dwOpenFlags, const GUID *riid, void **ppv)
{
    (void)self, (void)dwOpenFlags;
    return object_create(import_vtbl, &IID_IMetaDataAssemblyImport, szScope, 0, riid, ppv);
}

static void *const dispenser_vtbl[] = {object_query, object_add_ref, object_release, not_implemented, open_scope};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *riid, void **ppv)
{
    (void)outer, (void)context;
    if (memcmp(clsid, &CLSID_CorMetaDataDispenser, sizeof *clsid)) {
        *ppv = NULL;
        return HR_CLASS_NOT_REGISTERED;
    }
    return object_create(dispenser_vtbl, &IID_IMetaDataDispenser, NULL, 0, riid, ppv);
}
