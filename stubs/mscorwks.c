/* Stand-in for the Windows .NET runtime's mscorwks.dll on Mono: GetAssemblyIdentityFromFile and the
 * IReferenceIdentity it hands out, read from the file itself. */
#include <openssl/sha.h>
#include <stdio.h>
#include "image.h"

static const GUID IID_IReferenceIdentity = {0x6EAF5ACE, 0x7917, 0x4F3C, {0xB1, 0x29, 0xE0, 0x46, 0xA9, 0x70, 0x47, 0x66}};

static int is(const uint16_t *name, const char *ascii)
{
    while (*ascii && *name == (unsigned char)*ascii)
        name++, ascii++;
    return !*ascii && !*name;
}

/* The last 8 bytes of the SHA-1 of the public key, in reverse order; NULL where there is no key. */
static const char *public_key_token(const image *img, char *text)
{
    unsigned char hash[SHA_DIGEST_LENGTH];
    uint32_t length;
    const unsigned char *key = image_blob(img, image_cell(img, ASSEMBLY, 1, 6), &length);
    if (!length)
        return NULL;
    SHA1(key, length, hash);
    for (int i = 0; i < 8; i++)
        sprintf(text + 2 * i, "%02x", hash[SHA_DIGEST_LENGTH - 1 - i]);
    return text;
}

static HRESULT get_attribute(object *self, const uint16_t *space, const uint16_t *name, uint16_t **value)
{
    const image *img = &self->img;
    const char *answer = NULL;
    char text[64];
    uint32_t length;
    (void)space;
    *value = NULL;
    if (is(name, "Name"))
        answer = image_string(img, image_cell(img, ASSEMBLY, 1, 7));
    else if (is(name, "Version"))
        snprintf(text, sizeof text, "%u.%u.%u.%u", image_cell(img, ASSEMBLY, 1, 1), image_cell(img, ASSEMBLY, 1, 2),
                 image_cell(img, ASSEMBLY, 1, 3), image_cell(img, ASSEMBLY, 1, 4)), answer = text;
    else if (is(name, "Culture")) {
        answer = image_string(img, image_cell(img, ASSEMBLY, 1, 8));
        if (!*answer)
            answer = NULL; /* culture-neutral */
    }
    else if (is(name, "PublicKeyToken"))
        answer = public_key_token(img, text);
    else if (is(name, "ProcessorArchitecture"))
        answer = img->pe32plus ? (img->machine == 0x200 ? "IA64" : "AMD64")
               : (img->cli_flags & 3) == 1 ? "MSIL" : "x86"; /* ILONLY without 32BITREQUIRED */
    if (answer && !(*value = utf16_from_utf8(answer, &length)))
        return E_OUTOFMEMORY;
    return S_OK;
}

static void *const identity_vtbl[] = {object_query, object_add_ref, object_release, get_attribute};

HRESULT GetAssemblyIdentityFromFile(const uint16_t *path, const GUID *riid, void **ppv)
{
    return object_create(identity_vtbl, &IID_IReferenceIdentity, path, 1, riid, ppv);
}
