/*
 * Stand-in for the JaCarta-2 PKCS#11 driver jcPKCS11-2.dll: a PKCS#11 module over Debian's
 * softhsm2 (GARDELIX_TOKEN_LIBRARY names another module), whose tokens stand in for the devices.
 * A token is in its reader only while the stand-in bus lists it: a line whose device instance id
 * ends with the token's serial, in the file named by GARDELIX_USB_BUS (usb-bus.txt in the
 * working directory by default). Slots of tokens not on the bus are not reported.
 *
 * Mono finds it as pkcs11/jcPKCS11-2.dll through LD_LIBRARY_PATH; the jcPKCS11-2.dll beside the
 * program is the driver's version resource, which is what Jacarta2.Init reads.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef unsigned long CK_ULONG;
typedef CK_ULONG CK_RV;
typedef CK_RV (*function)();

/* CK_FUNCTION_LIST: the version, then the functions in the order of the standard. */
typedef struct {
    unsigned char version[2];
    function functions[68];
} function_list;

#define CKR_OK 0
#define CKR_GENERAL_ERROR 5
#define CKR_BUFFER_TOO_SMALL 0x150
#define C_GET_SLOT_LIST 4
#define C_GET_TOKEN_INFO 6

static function_list *token;
static function_list list;

/* The serial of the token in the slot, without the padding, or "" without a token. */
static void serial_of(CK_ULONG slot, char *serial)
{
    unsigned char info[512];
    serial[0] = 0;
    if (token->functions[C_GET_TOKEN_INFO](slot, info) != CKR_OK)
        return;
    memcpy(serial, info + 80, 16); /* label, manufacturer and model come before it */
    serial[16] = 0;
    for (int i = 15; i >= 0 && serial[i] == ' '; i--)
        serial[i] = 0;
}

static int on_bus(const char *serial)
{
    const char *path = getenv("GARDELIX_USB_BUS");
    FILE *f = fopen(path && *path ? path : "usb-bus.txt", "r");
    char line[600];
    int found = 0;
    size_t n = strlen(serial);
    while (!found && n && f && fgets(line, sizeof line, f)) {
        char *bar = strchr(line, '|');
        if (bar && (size_t)(bar - line) >= n && strncasecmp(bar - n, serial, n) == 0)
            found = 1;
    }
    if (f)
        fclose(f);
    return found;
}

static CK_RV get_slot_list(unsigned char tokenPresent, CK_ULONG *slots, CK_ULONG *count)
{
    CK_ULONG all[64], n = 64, plugged = 0;
    CK_RV rv = token->functions[C_GET_SLOT_LIST](tokenPresent, all, &n);
    if (rv != CKR_OK)
        return rv;
    for (CK_ULONG i = 0; i < n; i++) {
        char serial[17];
        serial_of(all[i], serial);
        if (on_bus(serial))
            all[plugged++] = all[i];
    }
    if (slots && *count < plugged) {
        *count = plugged;
        return CKR_BUFFER_TOO_SMALL;
    }
    if (slots)
        memcpy(slots, all, plugged * sizeof(CK_ULONG));
    *count = plugged;
    return CKR_OK;
}

CK_RV C_GetFunctionList(function_list **result)
{
    if (!token) {
        const char *name = getenv("GARDELIX_TOKEN_LIBRARY");
        void *library = dlopen(name && *name ? name : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL);
        CK_RV (*get)(function_list **) = library ? (CK_RV (*)(function_list **))dlsym(library, "C_GetFunctionList") : NULL;
        if (!get || get(&token) != CKR_OK)
            return CKR_GENERAL_ERROR;
        list = *token;
        list.functions[C_GET_SLOT_LIST] = (function)get_slot_list;
    }
    *result = &list;
    return CKR_OK;
}
