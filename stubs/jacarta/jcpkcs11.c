/*
 * Stand-in for the JaCarta-2 PKCS#11 driver jcPKCS11-2.dll: a PKCS#11 module over Debian's
 * softhsm2 (GARDELIX_TOKEN_LIBRARY names another module), whose tokens stand in for the devices.
 * A token is in its reader only while the stand-in bus lists it: a line whose device instance id
 * ends with the token's serial, in the file named by GARDELIX_USB_BUS (usb-bus.txt in the
 * working directory by default). Slots of tokens not on the bus are not reported. As on the
 * device, a data object is public unless its template says otherwise. softhsm2 has no GOST, so,
 * as in the CryptoPro stand-in, an EC key on P-256 stands in for GOST R 34.10: a GOST key pair is
 * asked of softhsm2 as an EC pair, the templates' GOST attributes turned into their EC ones (and
 * CKA_SIGN of the public key into CKA_VERIFY, which softhsm2 takes for a public key).
 * C_Finalize leaves softhsm2 initialized: the tokens are the devices, which outlive the driver,
 * and in the tests the same process reaches softhsm2 directly as well.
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
#define C_FINALIZE 1
#define C_GET_SLOT_LIST 4
#define C_GET_TOKEN_INFO 6
#define C_CREATE_OBJECT 20
#define C_GENERATE_KEY_PAIR 59
#define CKA_CLASS 0
#define CKA_PRIVATE 2
#define CKA_KEY_TYPE 0x100
#define CKA_SIGN 0x108
#define CKA_VERIFY 0x10a
#define CKA_EC_PARAMS 0x180
#define CKA_GOSTR3410_PARAMS 0x250
#define CKA_GOSTR3411_PARAMS 0x251
#define CKO_DATA 0
#define CKK_EC 3
#define CKM_EC_KEY_PAIR_GEN 0x1040
#define CKM_GOSTR3410_KEY_PAIR_GEN 0x1200

/* CK_ATTRIBUTE and CK_MECHANISM */
typedef struct {
    CK_ULONG type;
    void *value;
    CK_ULONG length;
} attribute;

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

static CK_RV create_object(CK_ULONG session, attribute *template, CK_ULONG count, CK_ULONG *object)
{
    attribute with[count + 1];
    unsigned char public = 0;
    int data = 0, privacy = 0;
    for (CK_ULONG i = 0; i < count; i++) {
        with[i] = template[i];
        if (template[i].type == CKA_CLASS && *(CK_ULONG *)template[i].value == CKO_DATA)
            data = 1;
        if (template[i].type == CKA_PRIVATE)
            privacy = 1;
    }
    with[count] = (attribute){CKA_PRIVATE, &public, 1};
    return token->functions[C_CREATE_OBJECT](session, with, count + (data && !privacy), object);
}

/* The template of an EC P-256 key for that of a GOST R 34.10 one; n attributes are left in ec. */
static CK_ULONG ec_template(const attribute *gost, CK_ULONG count, attribute *ec, int public)
{
    static const unsigned char p256[] = {0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07};
    static const CK_ULONG ec_key = CKK_EC;
    CK_ULONG n = 0;
    for (CK_ULONG i = 0; i < count; i++) {
        if (gost[i].type == CKA_GOSTR3411_PARAMS || (gost[i].type == CKA_GOSTR3410_PARAMS && !public))
            continue;
        ec[n] = gost[i];
        if (gost[i].type == CKA_GOSTR3410_PARAMS)
            ec[n] = (attribute){CKA_EC_PARAMS, (void *)p256, sizeof p256};
        if (gost[i].type == CKA_KEY_TYPE)
            ec[n].value = (void *)&ec_key;
        if (gost[i].type == CKA_SIGN && public)
            ec[n].type = CKA_VERIFY;
        n++;
    }
    return n;
}

static CK_RV generate_key_pair(CK_ULONG session, attribute *mechanism, attribute *publicTemplate, CK_ULONG publicCount,
                               attribute *privateTemplate, CK_ULONG privateCount, CK_ULONG *publicKey, CK_ULONG *privateKey)
{
    attribute ec = {CKM_EC_KEY_PAIR_GEN, NULL, 0}, publicEc[publicCount + 1], privateEc[privateCount + 1];
    if (mechanism->type != CKM_GOSTR3410_KEY_PAIR_GEN)
        return token->functions[C_GENERATE_KEY_PAIR](session, mechanism, publicTemplate, publicCount, privateTemplate, privateCount, publicKey, privateKey);
    publicCount = ec_template(publicTemplate, publicCount, publicEc, 1);
    privateCount = ec_template(privateTemplate, privateCount, privateEc, 0);
    return token->functions[C_GENERATE_KEY_PAIR](session, &ec, publicEc, publicCount, privateEc, privateCount, publicKey, privateKey);
}

static CK_RV finalize(void *reserved)
{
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
        list.functions[C_FINALIZE] = (function)finalize;
        list.functions[C_GET_SLOT_LIST] = (function)get_slot_list;
        list.functions[C_CREATE_OBJECT] = (function)create_object;
        list.functions[C_GENERATE_KEY_PAIR] = (function)generate_key_pair;
    }
    *result = &list;
    return CKR_OK;
}
