/* Stand-in for the Windows .NET runtime's natives (mscorwks.dll, mscoree.dll, ole32.dll) on Mono:
 * reads a PE image with ECMA-335 metadata, and holds the COM objects that the stubs hand out. */
#ifndef IMAGE_H
#define IMAGE_H

#include <stdint.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HR_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define HR_BAD_FORMAT ((HRESULT)0x8007000B)
#define HR_INSUFFICIENT_BUFFER ((HRESULT)0x8007007A)
#define HR_NO_ASSEMBLY ((HRESULT)0x80131018)
#define HR_CLASS_NOT_REGISTERED ((HRESULT)0x80040154)

enum { ASSEMBLY = 0x20, FILE_TABLE = 0x26, TABLES = 0x27 };

typedef struct {
    unsigned char *data; /* the whole file, with four nulls after it */
    uint32_t size;
    int pe32plus;
    uint16_t machine;
    uint32_t cli_flags;
    uint32_t section_table, sections;
    uint8_t heap_sizes;
    char version[256]; /* the metadata root's version string */
    const unsigned char *strings, *blob;
    uint32_t strings_size, blob_size;
    uint32_t rows[64];
    const unsigned char *table[TABLES]; /* the first row of each table up to File */
    uint32_t row_size[TABLES];
    uint8_t width[TABLES][10]; /* the size of each column */
} image;

/* A COM object: its vtable, the one interface it answers beside IUnknown, and the image it reads. */
typedef struct {
    void *const *vtbl;
    const GUID *iid;
    uint32_t refs;
    image img;
} object;

HRESULT image_open(image *img, const uint16_t *path);
uint32_t image_cell(const image *img, int table, uint32_t row, int column);
const char *image_string(const image *img, uint32_t index);
const unsigned char *image_blob(const image *img, uint32_t index, uint32_t *length);
uint16_t *utf16_from_utf8(const char *s, uint32_t *length);

HRESULT object_query(object *self, const GUID *riid, void **ppv);
uint32_t object_add_ref(object *self);
uint32_t object_release(object *self);
HRESULT not_implemented(object *self);

/* Makes an object and hands it out through riid. With a path, it reads that file as its image;
 * need_assembly then refuses metadata without an Assembly row. */
HRESULT object_create(void *const *vtbl, const GUID *iid, const uint16_t *path, int need_assembly,
                      const GUID *riid, void **ppv);

#endif
