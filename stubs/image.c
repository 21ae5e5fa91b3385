/* Stand-in for the Windows .NET runtime's natives (mscorwks.dll, mscoree.dll, ole32.dll) on Mono:
 * reads a PE image with ECMA-335 metadata, and holds the COM objects that the stubs hand out. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "image.h"

/* Column kinds: below 64 an index into that table, then coded indexes, then fixed sizes and heaps. */
enum { TypeDefOrRef = 64, HasConstant, HasCustomAttribute, HasFieldMarshal, HasDeclSecurity,
       MemberRefParent, HasSemantics, MethodDefOrRef, MemberForwarded, Implementation,
       CustomAttributeType, ResolutionScope, TypeOrMethodDef, U2 = 100, U4, STRING, GUID_INDEX, BLOB };

static const uint8_t columns[TABLES][10] = {
    {U2, STRING, GUID_INDEX, GUID_INDEX, GUID_INDEX},                       /* Module */
    {ResolutionScope, STRING, STRING},                                      /* TypeRef */
    {U4, STRING, STRING, TypeDefOrRef, 0x04, 0x06},                         /* TypeDef */
    {0x04}, {U2, STRING, BLOB}, {0x06},                                     /* FieldPtr, Field, MethodPtr */
    {U4, U2, U2, STRING, BLOB, 0x08},                                       /* MethodDef */
    {0x08}, {U2, U2, STRING},                                               /* ParamPtr, Param */
    {0x02, TypeDefOrRef}, {MemberRefParent, STRING, BLOB},                  /* InterfaceImpl, MemberRef */
    {U2, HasConstant, BLOB}, {HasCustomAttribute, CustomAttributeType, BLOB}, /* Constant, CustomAttribute */
    {HasFieldMarshal, BLOB}, {U2, HasDeclSecurity, BLOB},                   /* FieldMarshal, DeclSecurity */
    {U2, U4, 0x02}, {U4, 0x04}, {BLOB},                                     /* ClassLayout, FieldLayout, StandAloneSig */
    {0x02, 0x14}, {0x14}, {U2, STRING, TypeDefOrRef},                       /* EventMap, EventPtr, Event */
    {0x02, 0x17}, {0x17}, {U2, STRING, BLOB},                               /* PropertyMap, PropertyPtr, Property */
    {U2, 0x06, HasSemantics}, {0x02, MethodDefOrRef, MethodDefOrRef},       /* MethodSemantics, MethodImpl */
    {STRING}, {BLOB}, {U2, MemberForwarded, STRING, 0x1A},                  /* ModuleRef, TypeSpec, ImplMap */
    {U4, 0x04}, {U4, U4}, {U4},                                             /* FieldRVA, ENCLog, ENCMap */
    {U4, U2, U2, U2, U2, U4, BLOB, STRING, STRING},                         /* Assembly */
    {U4}, {U4, U4, U4},                                                     /* AssemblyProcessor, AssemblyOS */
    {U2, U2, U2, U2, U4, BLOB, STRING, STRING, BLOB},                       /* AssemblyRef */
    {U4, 0x23}, {U4, U4, U4, 0x23},                                         /* AssemblyRefProcessor, AssemblyRefOS */
    {U4, STRING, BLOB},                                                     /* File */
};

/* The tables each coded index can point into, 0xFF for a tag that names none; the tag takes
 * enough bits to number them all. */
static const uint8_t coded[][23] = {
    {0x02, 0x01, 0x1B}, {0x04, 0x08, 0x17},
    {0x06, 0x04, 0x01, 0x02, 0x08, 0x09, 0x0A, 0x00, 0x0E, 0x17, 0x14, 0x11, 0x1A, 0x1B, 0x20, 0x23,
     0x26, 0x27, 0x28, 0x2A, 0x2C, 0x2B},
    {0x04, 0x08}, {0x02, 0x06, 0x20}, {0x02, 0x01, 0x1A, 0x06, 0x1B}, {0x14, 0x17}, {0x06, 0x0A},
    {0x04, 0x06}, {0x26, 0x23, 0x27}, {0xFF, 0xFF, 0x06, 0x0A, 0xFF}, {0x00, 0x1A, 0x23, 0x01},
    {0x02, 0x06},
};
static const uint8_t coded_count[] = {3, 3, 22, 2, 3, 5, 2, 2, 2, 3, 5, 4, 2};

static uint32_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | u16(p + 2) << 16; }

/* The bytes at a file offset, or NULL where they run past the end of the file. */
static const unsigned char *at(const image *img, uint32_t offset, uint32_t length)
{
    return offset <= img->size && length <= img->size - offset ? img->data + offset : NULL;
}

static uint32_t column_width(const image *img, uint8_t kind)
{
    uint32_t max = 0, bits = 0;
    if (kind >= STRING)
        return img->heap_sizes & 1 << (kind - STRING) ? 4 : 2;
    if (kind >= U2)
        return kind == U2 ? 2 : 4;
    if (kind < TypeDefOrRef)
        return img->rows[kind] < 0x10000 ? 2 : 4;
    const uint8_t *tables = coded[kind - TypeDefOrRef], count = coded_count[kind - TypeDefOrRef];
    while ((1u << bits) < count)
        bits++;
    for (int i = 0; i < count; i++)
        if (tables[i] != 0xFF && img->rows[tables[i]] > max)
            max = img->rows[tables[i]];
    return max < 1u << (16 - bits) ? 2 : 4;
}

/* The bytes at a relative virtual address, found through the section table. */
static const unsigned char *from_rva(const image *img, uint32_t rva, uint32_t length)
{
    for (uint32_t i = 0; i < img->sections; i++) {
        const unsigned char *section = at(img, img->section_table + 40 * i, 40);
        if (!section)
            return NULL;
        uint32_t address = u32(section + 12);
        if (rva >= address && rva - address < u32(section + 16))
            return at(img, u32(section + 20) + (rva - address), length);
    }
    return NULL;
}

/* Reads the PE headers, the CLI header, the metadata root and its streams, and lays out the tables
 * up to File. Returns 0 where the file is not a PE image with CLI metadata. */
static int parse(image *img)
{
    const unsigned char *p = at(img, 0, 64), *optional, *cli, *root, *end, *tables = NULL;
    uint32_t pe, size, length, tables_size = 0;
    if (!p || u16(p) != 0x5A4D || !(p = at(img, pe = u32(p + 0x3C), 24)) || u32(p) != 0x4550)
        return 0;
    img->machine = u16(p + 4);
    img->sections = u16(p + 6);
    size = u16(p + 20);
    img->section_table = pe + 24 + size;
    if (!(optional = at(img, pe + 24, size)) || size < 2 || (u16(optional) != 0x10B && u16(optional) != 0x20B))
        return 0;
    img->pe32plus = u16(optional) == 0x20B;
    uint32_t directories = img->pe32plus ? 112 : 96;
    if (size < directories + 15 * 8 || u32(optional + directories - 4) < 15
        || !(cli = from_rva(img, u32(optional + directories + 14 * 8), 72)))
        return 0;
    img->cli_flags = u32(cli + 16);
    size = u32(cli + 12);
    if (!(root = from_rva(img, u32(cli + 8), size)) || size < 20 || u32(root) != 0x424A5342
        || (length = u32(root + 12)) > size - 20 || length >= sizeof img->version)
        return 0;
    memcpy(img->version, root + 16, length);
    end = root + size;
    p = root + 20 + length;
    for (uint32_t streams = u16(p - 2); streams; streams--) {
        if (p + 8 > end)
            return 0;
        uint32_t offset = u32(p), bytes = u32(p + 4);
        const char *name = (const char *)p + 8;
        if (offset > size || bytes > size - offset)
            return 0;
        if (!strcmp(name, "#~"))
            tables = root + offset, tables_size = bytes;
        else if (!strcmp(name, "#Strings"))
            img->strings = root + offset, img->strings_size = bytes;
        else if (!strcmp(name, "#Blob"))
            img->blob = root + offset, img->blob_size = bytes;
        p += 8 + ((strlen(name) + 4) & ~3u);
    }
    if (!tables || !img->strings || tables_size < 24)
        return 0;
    end = tables + tables_size;
    img->heap_sizes = tables[6];
    p = tables + 24;
    for (int t = 0; t < 64; t++)
        if ((tables[8 + t / 8] >> t % 8) & 1) {
            if (end - p < 4)
                return 0;
            img->rows[t] = u32(p);
            p += 4;
        }
    for (int t = 0; t < TABLES; t++) {
        for (int c = 0; columns[t][c]; c++)
            img->row_size[t] += img->width[t][c] = column_width(img, columns[t][c]);
        if ((uint64_t)img->rows[t] * img->row_size[t] > (uint64_t)(end - p))
            return 0;
        img->table[t] = p;
        p += img->rows[t] * img->row_size[t];
    }
    return 1;
}

static void utf8_from_utf16(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s && n + 5 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10 | (*++s - 0xDC00));
        if (c < 0x80)
            out[n++] = c;
        else if (c < 0x800)
            out[n++] = 0xC0 | c >> 6, out[n++] = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            out[n++] = 0xE0 | c >> 12, out[n++] = 0x80 | (c >> 6 & 0x3F), out[n++] = 0x80 | (c & 0x3F);
        else
            out[n++] = 0xF0 | c >> 18, out[n++] = 0x80 | (c >> 12 & 0x3F), out[n++] = 0x80 | (c >> 6 & 0x3F),
            out[n++] = 0x80 | (c & 0x3F);
    }
    out[n] = 0;
}

HRESULT image_open(image *img, const uint16_t *path)
{
    char name[4096];
    long size;
    utf8_from_utf16(path, name, sizeof name);
    FILE *f = fopen(name, "rb");
    if (!f)
        return HR_FILE_NOT_FOUND;
    /* Four nulls after the file end every string in it and let a blob's length be read safely. */
    if (fseek(f, 0, SEEK_END) == 0 && (size = ftell(f)) >= 0 && size < 0x7FFFFFFF && fseek(f, 0, SEEK_SET) == 0
        && (img->data = calloc(size + 4, 1)) && fread(img->data, 1, size, f) == (size_t)size) {
        img->size = size;
        if (parse(img)) {
            fclose(f);
            return S_OK;
        }
    }
    fclose(f);
    free(img->data);
    img->data = NULL;
    return HR_BAD_FORMAT;
}

/* A cell of a table, the row counted from 1. */
uint32_t image_cell(const image *img, int table, uint32_t row, int column)
{
    const unsigned char *p = img->table[table] + (row - 1) * img->row_size[table];
    for (int c = 0; c < column; c++)
        p += img->width[table][c];
    return img->width[table][column] == 2 ? u16(p) : u32(p);
}

const char *image_string(const image *img, uint32_t index)
{
    return index < img->strings_size ? (const char *)img->strings + index : "";
}

/* A blob, after its compressed length; an index out of the heap gives an empty one. */
const unsigned char *image_blob(const image *img, uint32_t index, uint32_t *length)
{
    uint32_t head = 1, n;
    *length = 0;
    if (index >= img->blob_size)
        return NULL;
    const unsigned char *p = img->blob + index;
    if (!(p[0] & 0x80))
        n = p[0];
    else if (!(p[0] & 0x40))
        n = (p[0] & 0x3F) << 8 | p[1], head = 2;
    else
        n = (uint32_t)(p[0] & 0x1F) << 24 | p[1] << 16 | p[2] << 8 | p[3], head = 4;
    if (head <= img->blob_size - index && n <= img->blob_size - index - head)
        *length = n;
    return p + head;
}

/* UTF-16 with a null after it, from malloc; *length counts the units before the null. */
uint16_t *utf16_from_utf8(const char *s, uint32_t *length)
{
    const unsigned char *p = (const unsigned char *)s;
    uint16_t *out = malloc((strlen(s) + 1) * 2);
    uint32_t n = 0;
    while (out && *p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        for (; extra && (*p & 0xC0) == 0x80; extra--)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
            out[n++] = 0xD800 | (c - 0x10000) >> 10, out[n++] = 0xDC00 | (c & 0x3FF);
        else
            out[n++] = c;
    }
    if (out)
        out[n] = 0;
    *length = n;
    return out;
}

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

HRESULT object_query(object *self, const GUID *riid, void **ppv)
{
    if (memcmp(riid, &IID_IUnknown, sizeof *riid) && memcmp(riid, self->iid, sizeof *riid)) {
        *ppv = NULL;
        return E_NOINTERFACE;
    }
    object_add_ref(self);
    *ppv = self;
    return S_OK;
}

uint32_t object_add_ref(object *self)
{
    return ++self->refs;
}

uint32_t object_release(object *self)
{
    uint32_t refs = --self->refs;
    if (!refs) {
        free(self->img.data);
        free(self);
    }
    return refs;
}

HRESULT not_implemented(object *self)
{
    (void)self;
    return E_NOTIMPL;
}

HRESULT object_create(void *const *vtbl, const GUID *iid, const uint16_t *path, int need_assembly,
                      const GUID *riid, void **ppv)
{
    object *self = calloc(1, sizeof *self);
    HRESULT hr = !self ? E_OUTOFMEMORY : path ? image_open(&self->img, path) : S_OK;
    *ppv = NULL;
    if (hr == S_OK && need_assembly && !self->img.rows[ASSEMBLY])
        hr = HR_NO_ASSEMBLY;
    if (self) {
        self->vtbl = vtbl;
        self->iid = iid;
        self->refs = 1;
        if (hr == S_OK)
            hr = object_query(self, riid, ppv);
        object_release(self);
    }
    return hr;
}
