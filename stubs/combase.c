/* Stand-in for the Windows Runtime (combase.dll) and Windows Hello, for machines that have neither.
 *
 * It holds only what the spike calls: HSTRINGs, the activation factory of
 * Windows.Security.Credentials.UI.UserConsentVerifier, and its availability check, which stands for a
 * machine with no verification device: the operation completes with DeviceNotPresent (1). Slots
 * the spike doesn't reach return E_NOTIMPL. Build: gcc -shared -fPIC -o stubs/libcombase.so stubs/combase.c
 */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uint32_t length; char16_t chars[]; } *HSTRING;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_ILLEGAL_METHOD_CALL ((HRESULT)0x8000000E)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

enum { ASYNC_COMPLETED = 1, DEVICE_NOT_PRESENT = 1 };

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IInspectable = {0xAF86E2E0, 0xB12D, 0x4C6A, {0x9C, 0x5A, 0xD7, 0xAA, 0x65, 0x10, 0x1E, 0x90}};
static const GUID IID_IUserConsentVerifierStatics =
    {0xAF4F3F91, 0x564C, 0x4DDC, {0xB8, 0xB5, 0x97, 0x34, 0x47, 0x62, 0x7C, 0x65}};
static const GUID IID_IAsyncInfo = {0x00000036, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUserConsentVerifierOperation =
    {0x7A900AF8, 0xB975, 0x45F7, {0x8C, 0x93, 0x3A, 0xE1, 0x7D, 0xF5, 0xC5, 0xD0}};

static const char16_t verifier_class_id[] = u"Windows.Security.Credentials.UI.UserConsentVerifier";

/* One object layout serves the factory and the operation; iids lists what QueryInterface answers.
 * The operation's IAsyncInfo is a second interface pointer, info_vtable, as in the Windows Runtime. */
typedef struct object {
    void *const *vtable;
    void *const *info_vtable;
    uint32_t references;
    const GUID *const *iids;
    int closed;
    int32_t result;
} object;

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static uint32_t add_ref(object *self) { return ++self->references; }

static uint32_t release(object *self)
{
    uint32_t left = --self->references;
    if (left == 0) free(self);
    return left;
}

static HRESULT query_interface(object *self, const GUID *iid, void **result)
{
    if (!result) return E_POINTER;
    for (const GUID *const *known = self->iids; *known; known++) {
        if (memcmp(*known, iid, sizeof(GUID)) == 0) {
            add_ref(self);
            *result = *known == &IID_IAsyncInfo ? (void *)&self->info_vtable : self;
            return S_OK;
        }
    }
    *result = NULL;
    return E_NOINTERFACE;
}

static object *create(void *const *vtable, const GUID *const *iids)
{
    object *self = calloc(1, sizeof(object));
    if (self) {
        self->vtable = vtable;
        self->references = 1;
        self->iids = iids;
    }
    return self;
}

static object *from_info(void *info) { return (object *)((char *)info - offsetof(object, info_vtable)); }

static HRESULT info_query_interface(void *info, const GUID *iid, void **result)
{
    return query_interface(from_info(info), iid, result);
}

static uint32_t info_add_ref(void *info) { return add_ref(from_info(info)); }

static uint32_t info_release(void *info) { return release(from_info(info)); }

static HRESULT operation_get_status(void *info, int32_t *status)
{
    object *self = from_info(info);
    if (self->closed) return E_ILLEGAL_METHOD_CALL;
    *status = ASYNC_COMPLETED;
    return S_OK;
}

static HRESULT operation_close(void *info)
{
    from_info(info)->closed = 1;
    return S_OK;
}

static HRESULT operation_get_results(object *self, int32_t *value)
{
    if (self->closed) return E_ILLEGAL_METHOD_CALL;
    *value = self->result;
    return S_OK;
}

/* IUnknown, IInspectable (3), put_Completed, get_Completed, GetResults. */
static void *const operation_vtable[] = {
    query_interface, add_ref, release,
    not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, operation_get_results,
};
/* IUnknown, IInspectable (3), GetId, GetStatus, GetErrorCode, Cancel, Close. */
static void *const operation_info_vtable[] = {
    info_query_interface, info_add_ref, info_release,
    not_implemented, not_implemented, not_implemented,
    not_implemented, operation_get_status, not_implemented, not_implemented, operation_close,
};
static const GUID *const operation_iids[] = {
    &IID_IUnknown, &IID_IAsyncInfo, &IID_IUserConsentVerifierOperation, NULL};

static HRESULT factory_check_availability_async(object *self, void **operation)
{
    (void)self;
    object *created = create(operation_vtable, operation_iids);
    if (!created) return E_OUTOFMEMORY;
    created->info_vtable = operation_info_vtable;
    created->result = DEVICE_NOT_PRESENT;
    *operation = created;
    return S_OK;
}

/* IUnknown, IInspectable (3), CheckAvailabilityAsync, RequestVerificationAsync. */
static void *const factory_vtable[] = {
    query_interface, add_ref, release,
    not_implemented, not_implemented, not_implemented,
    factory_check_availability_async, not_implemented,
};
static const GUID *const factory_iids[] = {
    &IID_IUnknown, &IID_IInspectable, &IID_IUserConsentVerifierStatics, NULL};

HRESULT WindowsCreateString(const char16_t *source, uint32_t length, HSTRING *string)
{
    if (!string) return E_INVALIDARG;
    *string = NULL;
    if (length == 0) return S_OK;
    if (!source) return E_POINTER;
    HSTRING created = malloc(sizeof(*created) + length * sizeof(char16_t));
    if (!created) return E_OUTOFMEMORY;
    created->length = length;
    memcpy(created->chars, source, length * sizeof(char16_t));
    *string = created;
    return S_OK;
}

HRESULT WindowsDeleteString(HSTRING string)
{
    free(string);
    return S_OK;
}

HRESULT RoGetActivationFactory(HSTRING class_id, const GUID *iid, void **factory)
{
    if (!factory) return E_POINTER;
    *factory = NULL;
    uint32_t length = sizeof(verifier_class_id) / sizeof(char16_t) - 1;
    if (!class_id || class_id->length != length ||
        memcmp(class_id->chars, verifier_class_id, sizeof(verifier_class_id) - sizeof(char16_t)) != 0)
        return REGDB_E_CLASSNOTREG;
    object *created = create(factory_vtable, factory_iids);
    if (!created) return E_OUTOFMEMORY;
    HRESULT hr = query_interface(created, iid, factory);
    release(created);
    return hr;
}
