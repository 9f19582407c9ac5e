/*
 * Collects the string names shared across the program as compile-time constants, grouped into
 * nested classes by role: request and parameter keys, setting names, method names, error literals,
 * and one static list of hex strings. Only the list has state, set up once by static
 * initialisation. Every other member is a const string, so its value is copied into each place
 * that uses it, and changing a value means rebuilding every caller. Several groups hold identical
 * or near-identical values, noted where they occur.
 */
using System;
using System.Collections.Generic;

namespace GARDELIX
{
    class S
    {
        // Ключи в конфигурационном файле и в запросе от NМH/браузера
        internal class PARAM
        {
            /// <summary>
            /// Keys here mix hyphenated, snake_case, camelCase and upper-case spellings, and each
            /// must match exactly. For example, KEYID "keyId", KEY_ID "KEY_ID" and GARDELIX_KEY_ID
            /// are three distinct strings under case-sensitive comparison.
            /// </summary>
            public const String INTERFACE_LANGUAGE = "interface-language";
            /// <summary>
            /// Same value as JSON_PARAM_TOKEN below. A dictionary keyed on both sees one key, and a
            /// switch using both as case labels fails to compile as a duplicate label.
            /// </summary>
            public const String TOKEN = "token";
            public const String VERSION = "version";
            public const String HAVE_UPDATE = "have_update";
            public const String UPDATE = "update";
            public const String CLEANUP = "cleanup";
            /// <summary>
            /// A request key that is unrelated to the CONFIG class below, whose values are all
            /// different strings.
            /// </summary>
            public const String CONFIG = "config";
            /// <summary>
            /// DATA, PATH and KEYS are upper case, so under ordinal comparison KEYS does not equal
            /// JSON_PARAM_KEYS ("keys").
            /// </summary>
            public const String DATA = "DATA";
            public const String PATH = "PATH";
            public const String SIGNED_DATA = "signedData";
            public const String SIGNATURE = "signature";
            public const String CAS = "CAs";
            public const String CRLS = "CRLs";
            public const String CRLS_ZIP = "CRLs_zip";
            public const String KEYID = "keyId";
            public const String REQUEST_SIGNATURE = "requestSignature";
            public const String REQUEST_PEM = "requestPem";
            public const String KEYS = "KEYS";
            /// <summary>
            /// Equal to METHOD.EXIT, so code comparing input against either constant matches the
            /// same string.
            /// </summary>
            public const String EXIT = "exit";
            public const String STATUS = "status";
            public const String CERTIFICATE = "certificate";
            public const String CERTIFICATES = "certificates";

            public const String PROVIDER_NAME = "PROVIDER_NAME";
            public const String IS_HARDWARE = "IS_HARDWARE";

            public const String USER_ID = "USER_ID";
            public const String KEY_ID = "KEY_ID";

            public const String FILE_DATA = "FILE_DATA";
            public const String FILE_NAME = "FILE_NAME";

            public const String FILE_ID = "FILE_ID";
            public const String FILE_SIGNATURE = "FILE_SIGNATURE";

            public const String RUTOKEN_DRIVER_VERSION = "RUTOKEN_DRIVER_VERSION";

            // Внутренние параметры, формат - GARDELIX_KeyName.
            public const String GARDELIX_USER_ID = "GARDELIX_USER_ID";
            public const String GARDELIX_USER_LNAME = "GARDELIX_USER_LNAME";
            public const String GARDELIX_USER_MNAME = "GARDELIX_USER_MNAME";
            public const String GARDELIX_USER_FNAME = "GARDELIX_USER_FNAME";
            public const String GARDELIX_USER_NAME = "GARDELIX_USER_NAME";
            /// <summary>
            /// Unlike its neighbours this key is "cryptoProvider" rather than an GARDELIX_ prefixed
            /// name, so it sits in the same keyspace as the plain request keys.
            /// </summary>
            public const String GARDELIX_CRYPTO_PROVIDER = "cryptoProvider";
            public const String GARDELIX_CRYPTO_PROVIDERS = "GARDELIX_CRYPTO_PROVIDERS";
            public const String GARDELIX_CSR_DATA = "GARDELIX_CSR_DATA";
            public const String GARDELIX_LEGACY_USER_ID = "GARDELIX_LEGACY_USER_ID";
            public const String GARDELIX_LEGACY_USER_NAME = "GARDELIX_LEGACY_USER_NAME";
            public const String GARDELIX_LEGACY_KEY = "GARDELIX_LEGACY_KEY";
            public const String GARDELIX_RANDOM = "GARDELIX_RANDOM";
            /// <summary>
            /// String and string are the same System.String type, so the switch in spelling from
            /// this line on changes nothing.
            /// </summary>
            public const string GARDELIX_KEEP_CONTAINER = "GARDELIX_KEEP_CONTAINER";
            public const string GARDELIX_CONTAINER_ONLY = "GARDELIX_CONTAINER_ONLY";
            public const string GARDELIX_TOKEN = "GARDELIX_TOKEN";

            public const string GARDELIX_SESSION_ID = "GARDELIX_SESSION_ID";
            public const string GARDELIX_KEY_COUNT = "GARDELIX_KEY_COUNT";
            public const string GARDELIX_KEY_ID = "GARDELIX_KEY_ID";

            public const string GARDELIX_FILE_ID = "GARDELIX_FILE_ID";

            public const string GARDELIX_MAC_ADDRESS = "GARDELIX_MAC_ADDRESS";
            public const string GARDELIX_MAC_ADDRESS_LIST = "GARDELIX_MAC_ADDRESS_LIST";

            public const string GARDELIX_CONTENT = "GARDELIX_CONTENT";

            public const string GARDELIX_CONTEXT = "GARDELIX_CONTEXT";

            public const string GARDELIX_SHOW_SIGN_DIALOG = "GARDELIX_SHOW_SIGN_DIALOG";

            public const string GARDELIX_FILES = "GARDELIX_FILES";
            public const string GARDELIX_SYSINFO = "GARDELIX_SYSINFO";
            public const string GARDELIX_SIGNATURE = "GARDELIX_SIGNATURE";

            public const string GARDELIX_FILE_SIGNATURES = "GARDELIX_FILE_SIGNATURES";

            public const string GARDELIX_BATCH_ID = "GARDELIX_BATCH_ID";
            public const string GARDELIX_ERROR_CODE = "GARDELIX_ERROR_CODE";
            public const string GARDELIX_DOCUMENT_COUNT = "GARDELIX_DOCUMENT_COUNT";
            public const string GARDELIX_DOCUMENT_INDEX = "GARDELIX_DOCUMENT_INDEX";

            public const string GARDELIX_GET_URL = "GARDELIX_GET_URL";
            public const string GARDELIX_PUT_URL = "GARDELIX_PUT_URL";
            public const string GARDELIX_FILE_URL = "GARDELIX_FILE_URL";
            public const string GARDELIX_CANCEL_URL = "GARDELIX_CANCEL_URL";

            /// <summary>
            /// These three drop the GARDELIX_ prefix in their values even though the constant names
            /// carry it, so they can collide with request keys of the same spelling.
            /// </summary>
            public const string GARDELIX_PASSWORD_CONTEXT_ID = "CONTEXT_ID";
            public const string GARDELIX_WEAK_PASSWORD = "WEAK_PASSWORD";
            public const string GARDELIX_PASSWORD_HASH_RESULT = "HASH_RESULT";

            /// <summary>
            /// Keys used in the JSON message envelope, in camelCase or lower case. Changing a value
            /// changes the key written or looked up, so every side that reads these messages must
            /// use the same spelling.
            /// </summary>
            public const string JSON_METHOD_NAME = "methodName";
            public const string JSON_REQUEST_ID = "requestId";
            public const string JSON_ERROR = "error";
            public const string JSON_ERROR_MESSAGE = "message";
            public const string JSON_ERROR_CODE = "code";
            public const string JSON_DATA = "data";
            public const string JSON_HAS_ERROR = "hasError";
            public const string JSON_SESSION_ID = "sessionId";
            public const string JSON_PARAM_TOKEN = "token";
            public const string JSON_PARAM_KEYS = "keys";
            public const string JSON_PARAM_UPDATE_TO = "update_to";
            public const string JSON_PARAM_URL = "url";
            public const string JSON_PARAM_HASH = "hash";

        }

        internal class CONFIG
        {
            /// <summary>
            /// Setting names kept apart from PARAM; none of these values occurs there. The first
            /// three use camelCase, while the password_ entries share one snake_case prefix, and
            /// lookups must use each spelling as written.
            /// </summary>
            public const string DENY_RT_ECP_2 = "denyRTECP2";
            public const string DISABLE_PREVIEW_FORM = "disablePreviewForm";
            public const string PASSWORD_POLICY = "passwordPolicy";
            public const string SYMBOL_GROUP_MIN_COUNT = "password_min_symbol_groups";
            public const string SYMBOL_GROUPS = "password_symbol_groups";
            public const string PASSWORD_MIN_LENGTH = "password_min_length";
            public const string PASSWORD_MAX_RECURRING_SYMBOLS = "password_max_recurring_symbols";
            public const string PASSWORD_MAX_ADJACENT_KEYS = "password_max_adjacent_keys";

            /// <summary>
            /// Unlike the other members this is a file name with an extension, not a setting key.
            /// </summary>
            public const string NO_UKEP_FILE = "no-ukep.txt";
        }

        internal class METHOD
        {
            /// <summary>
            /// Method names are lower-case and hyphenated. All values in this class are distinct,
            /// so they can share one switch as case labels without conflict.
            /// </summary>
            public const String PRE_OPEN_SESSION = "pre-open-session";
            public const String OPEN_SESSION = "open-session";

            public const String UPDATE_CA = "update-ca";
            public const String UPDATE_CRL = "update-crl";

            public const String GET_PROVIDERS = "get-providers";
            public const String SELECT_PROVIDER = "select-provider";

            public const String GET_MAC_ADDRESS = "get-mac-address";

            public const String ENUMERATE_KEYS = "enumerate-keys";
            public const String GET_LOADED_KEY = "get-loaded-key";
            public const String LOAD_KEY = "load-key";
            public const String LOAD_KEY_WITH_PASSWORD = "load-key-with-password";
            public const String PRELOAD_KEY = "preload-key";
            public const String CHANGE_PASSWORD_INIT = "change-password-init";
            public const String CHANGE_PASSWORD_FINISH = "change-password-finish";
            public const String ASK_PASSWORD = "ask-password";
            public const String UNLOAD_KEY = "unload-key";
            public const String SIGN = "sign";
            public const String SIGN_ASYNC = "sign-async";
            public const String GET_INFO = "get-info";
            public const String EXIT = "exit";

            /// <summary>
            /// Some constant names differ from their values: IMPORT_KEY is "import-legacy-key",
            /// PRE_IMPORT_KEY is "preimport-legacy-key" and GET_CERT_FIELDS is
            /// "get-certificate-fields". Search by value when tracing where a method name arrives
            /// from.
            /// </summary>
            public const string IMPORT_KEY = "import-legacy-key";
            public const string GET_1C_PATH = "get-1c-path";
            public const string SET_1C_PATH = "set-1c-path";
            public const string READ_1C_FILE = "read-1c-file";
            public const string WRITE_1C_FILE = "write-1c-file";

            public const string CREATE_CSR = "create-csr";
            public const string CREATE_CSR_WITH_PASSWORD = "create-csr-with-password";
            public const string PREPARE_CSR = "prepare-csr";

            public const string DELETE_KEY = "delete-key";
            public const string FINALIZE_KEY = "finalize-key";
            public const string CLOSE_SESSION = "close-session";
            public const string FETCH_NEW_VERSION = "fetch-new-version";
            public const string START_UPDATE = "start-update";
            public const string PRE_IMPORT_KEY = "preimport-legacy-key";
            public const string GET_CERT_FIELDS = "get-certificate-fields";

            public const string SET_LANGUAGE = "set-language";
        }

        internal class ERROR_LITERAL
        {
            /// <summary>
            /// Each of the twelve values is spelled exactly like its constant name, so a literal
            /// seen in output maps straight back to its constant.
            /// </summary>
            public const string DELETE_FAILED = "DELETE_FAILED";
            public const string SESSION_NOT_OPENED = "SESSION_NOT_OPENED";
            public const string INTERNAL_ERROR = "INTERNAL_ERROR";
            public const string UNKNOWN_CRYPTO_PROVIDER = "UNKNOWN_CRYPTO_PROVIDER";
            public const string SLOT_NOT_FOUND = "SLOT_NOT_FOUND";
            public const string CREATE_CSR_FAILED = "CREATE_CSR_FAILED";
            public const string KEY_NOT_FOUND = "KEY_NOT_FOUND";
            public const string CANCELED_BY_USER = "CANCELED_BY_USER";
            public const string TOKEN_UNPLUGGED = "TOKEN_UNPLUGGED";
            public const string CALL_CHANGE_PASSWORD = "CALL_CHANGE_PASSWORD";
            public const string CALL_ASK_PASSWORD = "CALL_ASK_PASSWORD";
            public const string TOKEN_IS_BLOCKED = "TOKEN_IS_BLOCKED";
        }

        internal class LIST
        {
            /// <summary>
            /// The constructor has an empty body and the class holds only static data, so an
            /// instance carries nothing beyond what the type already exposes.
            /// </summary>
            public LIST() { }
            /// <summary>
            /// The static initializer builds the list once, before the field is first used.
            /// readonly fixes only the reference; the list itself stays mutable, so an Add or
            /// Remove anywhere changes it for every user. Each entry is 64 uppercase hex
            /// characters, so an ordinal Contains check matches only input in that exact form; the
            /// same value in lowercase hex would not match.
            /// </summary>
            public static readonly List<string> TRIVIAL_PASSWORDS = new List<string>
            {
                "EF797C8118F02DFB649607DD5D3F8C7623048C9C063D532CC95C5ED7A898A64F",
                "C775E7B757EDE630CD0AA1113BD102661AB38829CA52A6422AB782862F268646",
                "7619EE8CEA49187F309616E30ECF54BE072259B43760F1F550A644945D5572F2",
                "84D89877F0D4041EFB6BF91A16F0248F2FD573E6AF05C19F96BEDB9F882F7882"
            };
        }
    }
}
