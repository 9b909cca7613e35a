/*
 * Loads the system OpenSSL shared libraries through libdl when the type is first used. It fills
 * static delegate fields with the native functions they export and adds OpenSSL constants, plus
 * managed helpers for C macros and for functions that 1.0.x libraries lack. The static constructor
 * nulls the delegate fields, then BindLibraries tries the soname pairs newest first and checks a
 * set of required symbols. It then picks the 1.1.0-and-later path or the 1.0.x path by which entry
 * points resolved, sets lib_version and points missing delegates at *_10 helpers that read native
 * structs by offset. SetupBio runs last to fill the BIO method and data hooks. Fields marked
 * optional may still be null afterwards, so callers test them before use.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace ObtaLio
{
    // Many SSL functions are actually #define macros encoding certain 'idiomatic'
    // usages, so for example SSL_CTX_set_options() where the 'cmd' is known to be
    // CTRL_SSL_OPTIONS.  Such macros are written here as helpers around the
    // generic ctrl entry points.

    internal partial class OpenSSL
    {
        #region "idiomatic" macros

        /// <summary>
        /// Handshake state bits as returned by the 1.0.x SSL_state call. SSL_ST_INIT works out to
        /// 0x3000 and SSL_ST_RENEGOTIATE to 0x3004, and SSL_in_init_10 masks states against
        /// SSL_ST_INIT.
        /// </summary>
        public const int SSL_ST_CONNECT = 0x1000;
        public const int SSL_ST_ACCEPT = 0x2000;
        public const int SSL_ST_MASK = 0x0FFF;
        public const int SSL_ST_INIT = SSL_ST_CONNECT | SSL_ST_ACCEPT;
        public const int SSL_ST_BEFORE = 0x4000;
        /// <summary>
        /// SSL_is_init_finished_10 compares against the literal 3, which equals this value.
        /// </summary>
        public const int SSL_ST_OK = 0x03;
        public const int SSL_ST_RENEGOTIATE = (0x0004 | SSL_ST_INIT);
        public const int SSL_ST_ERR = 0x05;

        /// <summary>
        /// Server-side 1.0.x states built as the accept bit plus a step, giving 0x2114 and 0x2130.
        /// SSL3_ST_SW_SRVR_HELLO_A becomes the DTLS server's initial state on the 1.0.x path.
        /// </summary>
        public const int DTLS1_ST_SW_HELLO_VERIFY_REQUEST_B = 0x2000 | 0x0114;
        public const int SSL3_ST_SW_SRVR_HELLO_A = 0x2000 | 0x0130;

        /// <summary>
        /// Option bits are ORed together and passed to SSL_CTX_set_options, which becomes
        /// SSL_CTX_set_options_10 on 1.0.x.
        /// </summary>
        public const int SSL_OP_COOKIE_EXCHANGE = 0x00002000;
        public const int SSL_OP_NO_TICKET = 0x00004000;
        // XXX: Linux' openssl does not update headers to accommodate with latest op codes
        public static int SSL_OP_NO_SSLv2;
        public const int SSL_OP_NO_SSLv3 = 0x02000000;
        public const int SSL_OP_CIPHER_SERVER_PREFERENCE = 0x00400000;

        /// <summary>
        /// Mode bits are ORed together and passed through SSL_CTX_set_mode; for example,
        /// ENABLE_PARTIAL_WRITE | AUTO_RETRY gives 5.
        /// </summary>
        public const int SSL_MODE_ENABLE_PARTIAL_WRITE = 1;
        public const int SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER = 2;
        public const int SSL_MODE_AUTO_RETRY = 4;
        public const int SSL_MODE_NO_AUTO_CHAIN = 8;
        public const int SSL_MODE_RELEASE_BUFFERS = 0x10;
        public const int SSL_MODE_SEND_CLIENTHELLO_TIME = 0x0020;
        public const int SSL_MODE_SEND_SERVERHELLO_TIME = 0x0040;

        /// <summary>
        /// These are the mode argument of SSL_CTX_set_verify and SSL_set_verify.
        /// FAIL_IF_NO_PEER_CERT and CLIENT_ONCE only have meaning when combined with
        /// SSL_VERIFY_PEER.
        /// </summary>
        public const int SSL_VERIFY_NONE = 0x00;
        public const int SSL_VERIFY_PEER = 0x01;
        public const int SSL_VERIFY_FAIL_IF_NO_PEER_CERT = 0x02;
        public const int SSL_VERIFY_CLIENT_ONCE = 0x04;

        /// <summary>
        /// Cache mode bits for SSL_CTX_set_session_cache_mode. BOTH is 3, and for example SERVER |
        /// NO_INTERNAL_STORE gives 0x0202.
        /// </summary>
        public const int SSL_SESS_CACHE_OFF = 0x0000;
        public const int SSL_SESS_CACHE_CLIENT = 0x0001;
        public const int SSL_SESS_CACHE_SERVER = 0x0002;
        public const int SSL_SESS_CACHE_BOTH = (SSL_SESS_CACHE_CLIENT | SSL_SESS_CACHE_SERVER);
        public const int SSL_SESS_CACHE_NO_AUTO_CLEAR = 0x0080;
        public const int SSL_SESS_CACHE_NO_INTERNAL_LOOKUP = 0x0100;
        public const int SSL_SESS_CACHE_NO_INTERNAL_STORE = 0x0200;

        /// <summary>
        /// These go in the cmd argument of SSL_ctrl and SSL_CTX_ctrl. SSL_CTX_set_options_10 and
        /// DTLSv1_listen_10 use the literals 32 and 75, which equal SSL_CTRL_OPTIONS and
        /// DTLS_CTRL_LISTEN.
        /// </summary>
        public const int SSL_CTRL_SET_MSG_CALLBACK_ARG = 16;
        public const int SSL_CTRL_OPTIONS = 32;
        public const int SSL_CTRL_MODE = 33;

        public const int SSL_CTRL_SET_READ_AHEAD = 41;
        public const int SSL_CTRL_SET_SESS_CACHE_MODE = 44;
        public const int DTLS_CTRL_LISTEN = 75;
        /// <summary>
        /// For these two commands the larg argument carries one of the protocol version numbers
        /// defined below.
        /// </summary>
        public const int SSL_CTRL_SET_MIN_PROTO_VERSION = 123;
        public const int SSL_CTRL_SET_MAX_PROTO_VERSION = 124;

        /// <summary>
        /// These are the wire version numbers. DTLS values count downward, so 0xFEFD for DTLS 1.2
        /// is smaller than 0xFEFF for DTLS 1.0, while the TLS values rise with each revision.
        /// </summary>
        public const int DTLS1_VERSION = 0xFEFF;
        public const int DTLS1_2_VERSION = 0xFEFD;
        public const int TLS1_VERSION = 0x0301;
        public const int TLS1_1_VERSION = 0x0302;
        public const int TLS1_2_VERSION = 0x0303;
        public const int TLS1_3_VERSION = 0x0304;

        /// <summary>
        /// Numeric object identifiers passed to native calls. EVP_PKEY_assign_RSA passes
        /// rsaEncryption (6) as the key type, and the extension ids suit X509V3_EXT_conf_nid.
        /// </summary>
        public enum NID
        {
            rsaEncryption = 6,
            netscape_cert_type = 71,
            netscape_comment = 78,
            subject_key_identifier = 82,
            key_usage = 83,
            basic_constraints = 87,
        };
        #endregion

        /// <summary>
        /// Tags each native delegate field with the library it comes from (1 in the libssl region,
        /// 2 in the libcrypto region), the exported symbol name, and whether the symbol may be
        /// absent.
        /// </summary>
        private class FuncImportAttribute : Attribute
        {
            public int libnum;
            public string name;
            public bool optional;

            /// <summary>
            /// Symbols are required unless the optional argument is passed as true; the optional
            /// fields are the ones the rest of this class tests for null before use.
            /// </summary>
            public FuncImportAttribute(int libnum, string name, bool optional = false)
            {
                this.libnum = libnum;
                this.name = name;
                this.optional = optional;
            }
        }

        /// <summary>
        /// Library code for errors raised by this program, placed above the user range base: 128 +
        /// 42 = 170.
        /// </summary>
        public const int ERR_LIB_USER = 128;
        public const int ERR_LIB_OBTALIO = ERR_LIB_USER + 42;

        /// <summary>
        /// String type codes for the int type argument of X509_NAME_add_entry_by_txt. UTF8 is
        /// 0x1000, ASC 0x1001, BMP 0x1002 and UNIV 0x1004.
        /// </summary>
        public const int MBSTRING_FLAG = 0x1000;
        public const int MBSTRING_UTF8 = MBSTRING_FLAG;
        public const int MBSTRING_ASC = MBSTRING_FLAG | 1;
        public const int MBSTRING_BMP = MBSTRING_FLAG | 2;
        public const int MBSTRING_UNIV = MBSTRING_FLAG | 4;

        /// <summary>
        /// Codes returned by SSL_get_error after an SSL_read, SSL_write, SSL_connect, SSL_accept or
        /// SSL_shutdown result of zero or less. WANT_READ and WANT_WRITE mean the call should be
        /// retried once the transport is ready.
        /// </summary>
        public const int SSL_ERROR_NONE = 0;
        public const int SSL_ERROR_SSL = 1;
        public const int SSL_ERROR_WANT_READ = 2;
        public const int SSL_ERROR_WANT_WRITE = 3;
        public const int SSL_ERROR_WANT_X509_LOOKUP = 4;
        public const int SSL_ERROR_SYSCALL = 5;
        public const int SSL_ERROR_ZERO_RETURN = 6;
        public const int SSL_ERROR_WANT_CONNECT = 7;
        public const int SSL_ERROR_WANT_ACCEPT = 8;

        /// <summary>
        /// Type selector passed to OpenSSL_version or SSLeay_version to get the library's version
        /// text as a native string pointer.
        /// </summary>
        public const int OPENSSL_VERSION = 0;

        #region Stated dependencies on native libraries

        #region libcrypto dependences

        /// <summary>
        /// Every field in this region is null until the static constructor's binding step assigns
        /// it. Calling one that stayed null throws NullReferenceException.
        /// </summary>
        [FuncImport(2, "CRYPTO_free")] public static ssl_ip_v CRYPTO_free;
        [FuncImport(2, "X509_free")] public static ssl_ip_v X509_free;
        [FuncImport(2, "d2i_X509")] public static ssl_ipripi_ip d2i_X509;
        [FuncImport(2, "i2d_X509")] public static ssl_iprip_i i2d_X509;
        [FuncImport(2, "X509_STORE_CTX_get_ex_data")] public static ssl_ipi_ip X509_STORE_CTX_get_ex_data;
        [FuncImport(2, "X509_STORE_CTX_get_current_cert")] public static ssl_ip_ip X509_STORE_CTX_get_current_cert;
        [FuncImport(2, "X509_STORE_CTX_get0_cert", true)] public static ssl_ip_ip X509_STORE_CTX_get0_cert; // 1.1.0
        [FuncImport(2, "X509_NAME_add_entry_by_txt")] public static ssl_ipsioiii_i X509_NAME_add_entry_by_txt;
        [FuncImport(2, "X509_add_ext")] public static ssl_ipipi_i X509_add_ext;
        [FuncImport(2, "X509_new")] public static ssl_na_ip X509_new;

        /// <summary>
        /// The getm symbols are bound into fields with the get names. On the 1.0.x path both fields
        /// are overwritten with the struct-walking helpers, whatever was bound.
        /// </summary>
        [FuncImport(2, "X509_getm_notBefore", true)] public static ssl_ip_ip X509_get_notBefore;
        [FuncImport(2, "X509_getm_notAfter", true)] public static ssl_ip_ip X509_get_notAfter;

        [FuncImport(2, "X509_get_subject_name")] public static ssl_ip_ip X509_get_subject_name;
        [FuncImport(2, "X509_get_serialNumber")] public static ssl_ip_ip X509_get_serialNumber;

        [FuncImport(2, "X509_gmtime_adj")] public static ssl_ipi_ip X509_gmtime_adj;
        [FuncImport(2, "X509_set_issuer_name")] public static ssl_ipip_i X509_set_issuer_name;
        [FuncImport(2, "X509_set_pubkey")] public static ssl_ipip_i X509_set_pubkey;
        [FuncImport(2, "X509_set_version")] public static ssl_ipi_i X509_set_version;
        [FuncImport(2, "X509_sign")] public static ssl_ipipip_i X509_sign;

        [FuncImport(2, "X509V3_set_ctx")] public static ssl_ipipipipipi_v X509V3_set_ctx;
        [FuncImport(2, "X509V3_EXT_conf_nid")] public static ssl_ipipis_ip X509V3_EXT_conf_nid;
        [FuncImport(2, "X509_EXTENSION_free")] public static ssl_ip_v X509_EXTENSION_free;

        /// <summary>
        /// The pem_password_cb parameter lets a managed callback supply the decryption passphrase.
        /// The delegate must stay referenced for as long as native code may call it.
        /// </summary>
        [FuncImport(2, "d2i_PKCS8PrivateKey_bio")] public static ssl_ipipppcip_ip d2i_PKCS8PrivateKey_bio;
        [FuncImport(2, "PKCS8_PRIV_KEY_INFO_free")] public static ssl_ip_v PKCS8_PRIV_KEY_INFO_free;
        [FuncImport(2, "d2i_PKCS8_PRIV_KEY_INFO_bio")] public static ssl_ipip_ip d2i_PKCS8_PRIV_KEY_INFO_bio;

        [FuncImport(2, "i2d_PKCS8PrivateKey_bio")] public static ssl_ipipipsippcip_i i2d_PKCS8PrivateKey_bio;
        [FuncImport(2, "i2d_PrivateKey_bio")] public static ssl_ipip_i i2d_PrivateKey_bio;
        [FuncImport(2, "i2d_X509_bio")] public static ssl_ipip_i i2d_X509_bio;

        [FuncImport(2, "EVP_PKCS82PKEY")] public static ssl_ip_ip EVP_PKCS82PKEY;
        [FuncImport(2, "EVP_PKEY_new")] public static ssl_na_ip EVP_PKEY_new;
        [FuncImport(2, "EVP_PKEY_free")] public static ssl_ip_v EVP_PKEY_free;
        [FuncImport(2, "EVP_PKEY_assign")] public static ssl_ipiip_i EVP_PKEY_assign;
        [FuncImport(2, "EVP_PKEY_set1_RSA")] public static ssl_ipip_i EVP_PKEY_set1_RSA;
        [FuncImport(2, "EVP_PKEY_get0")] public static ssl_ip_ip EVP_PKEY_get0;
        /// <summary>
        /// EVP_PKEY_get_RSA uses whether this optional symbol resolved to choose between the
        /// parameter-based lookup and the RSA_get0_key route.
        /// </summary>
        [FuncImport(2, "EVP_PKEY_get_bn_param", true)] public static ssl_ipsrip_i EVP_PKEY_get_bn_param;
        [FuncImport(2, "EVP_sha256")] public static ssl_na_ip EVP_sha256;

        // on OpenSSL BIO_s_mem is a symbol whose value is a pointer to a struct... on LibreSSL it's a function.
        [FuncImport(2, "BIO_new")] public static ssl_ip_ip BIO_new;
        [FuncImport(2, "BIO_free_all")] public static ssl_ip_i BIO_free_all;
        [FuncImport(2, "BIO_test_flags")] public static ssl_ipi_i BIO_test_flags;
        [FuncImport(2, "BIO_set_flags")] public static ssl_ipi_i BIO_set_flags;
        [FuncImport(2, "BIO_clear_flags")] public static ssl_ipi_i BIO_clear_flags;
        [FuncImport(2, "BIO_new_mem_buf")] public static ssl_ipi_ip BIO_new_mem_buf;
        [FuncImport(2, "BIO_ctrl")] public static ssl_ipiiip_ip BIO_ctrl;
        /// <summary>
        /// Bound as a function: call it and hand the returned method pointer to BIO_new to create a
        /// memory BIO.
        /// </summary>
        [FuncImport(2, "BIO_s_mem")] public static ssl_na_ip BIO_s_mem;

        /// <summary>
        /// These accessors are optional. When BIO_meth_new or BIO_get_data is absent, SetupBio
        /// replaces the related group with helpers that write into the 1.0.x structs directly.
        /// </summary>
        [FuncImport(2, "BIO_get_data", true)] public static ssl_ip_ip BIO_get_data;
        [FuncImport(2, "BIO_set_data", true)] public static ssl_ipip_v BIO_set_data;
        [FuncImport(2, "BIO_set_init", true)] public static ssl_ipi_v BIO_set_init;
        [FuncImport(2, "BIO_meth_new", true)] public static ssl_is_ip BIO_meth_new;
        [FuncImport(2, "BIO_meth_set_write", true)] public static ssl_ipip_v BIO_meth_set_write;
        [FuncImport(2, "BIO_meth_set_read", true)] public static ssl_ipip_v BIO_meth_set_read;
        [FuncImport(2, "BIO_meth_set_write_ex", true)] public static ssl_ipip_v BIO_meth_set_write_ex;
        [FuncImport(2, "BIO_meth_set_read_ex", true)] public static ssl_ipip_v BIO_meth_set_read_ex;
        [FuncImport(2, "BIO_meth_set_destroy", true)] public static ssl_ipip_v BIO_meth_set_destroy;
        [FuncImport(2, "BIO_meth_set_ctrl", true)] public static ssl_ipip_v BIO_meth_set_ctrl;

        /// <summary>
        /// The line number and the data pointer are written through out parameters, and flags
        /// through ref. The file and data pointers refer to library-owned memory and must not be
        /// freed here.
        /// </summary>
        [FuncImport(2, "ERR_get_error_line_data")] public static ssl_oipoioipri_i ERR_get_error_line_data;
        [FuncImport(2, "ERR_error_string_n")] public static ssl_isbi_v ERR_error_string_n; // size guaranteed

        [FuncImport(2, "BN_new")] public static ssl_na_ip BN_new;
        [FuncImport(2, "BN_free")] public static ssl_ip_v BN_free;
        [FuncImport(2, "BN_value_one")] public static ssl_na_ip BN_value_one;
        /// <summary>
        /// The byte array is marshalled as a pointer for the call. The length argument must not
        /// exceed the array's length.
        /// </summary>
        [FuncImport(2, "BN_bin2bn")] public static ssl_baiip_ip BN_bin2bn; // size guaranteed
        [FuncImport(2, "BN_num_bits")] public static ssl_ip_i BN_num_bits;
        [FuncImport(2, "BN_bn2bin")] public static ssl_ipa_i BN_bn2bin;

        [FuncImport(2, "RSA_new")] public static ssl_na_ip RSA_new;
        [FuncImport(2, "RSA_free")] public static ssl_ip_v RSA_free;
        [FuncImport(2, "RSA_check_key")] public static ssl_ip_i RSA_check_key;
        /// <summary>
        /// These four optional RSA accessors are replaced with the *_10 struct-editing helpers on
        /// the 1.0.x path.
        /// </summary>
        [FuncImport(2, "RSA_set0_key", true)] public static ssl_ipipipip_i RSA_set0_key;
        [FuncImport(2, "RSA_get0_key", true)] public static ssl_ipripriprip_v RSA_get0_key;
        [FuncImport(2, "RSA_set0_factors", true)] public static ssl_ipipip_i RSA_set0_factors;
        [FuncImport(2, "RSA_set0_crt_params", true)] public static ssl_ipipipip_i RSA_set0_crt_params;

        [FuncImport(2, "ASN1_INTEGER_set")] public static ssl_ipi_i ASN1_INTEGER_set;

        /// <summary>
        /// Both symbols are optional and take OPENSSL_VERSION as the selector. A caller needs
        /// whichever one resolved.
        /// </summary>
        [FuncImport(2, "SSLeay_version", true)] public static ssl_i_ip SSLeay_version;
        [FuncImport(2, "OpenSSL_version", true)] public static ssl_i_ip OpenSSL_version;

        #endregion

        #region libssl dependencies

        /// <summary>
        /// SSL_library_init and SSL_load_error_strings are called only on the 1.0.x initialization
        /// path; OPENSSL_init_ssl replaces both on 1.1.0 and later.
        /// </summary>
        [FuncImport(1, "SSL_library_init", true)] public static ssl_na_ip SSL_library_init; // Ignore Linux OpenSSL's 4 byte zero return as intptr
        [FuncImport(1, "OPENSSL_init_ssl", true)] public static ssl_u8ip_i OPENSSL_init_ssl;
        [FuncImport(1, "SSL_load_error_strings", true)] public static ssl_na_ip SSL_load_error_strings;
        /// <summary>
        /// Takes a method pointer from one of the *_method functions below and returns a new
        /// context, or zero on failure. Release the context with SSL_CTX_free.
        /// </summary>
        [FuncImport(1, "SSL_CTX_new")] public static ssl_ip_ip SSL_CTX_new;
        [FuncImport(1, "SSL_CTX_free")] public static ssl_ip_v SSL_CTX_free;
        [FuncImport(1, "SSL_CTX_use_certificate_ASN1")] public static ssl_ipiip_i SSL_CTX_use_certificate_ASN1;
        [FuncImport(1, "SSL_CTX_use_PrivateKey")] public static ssl_ipip_i SSL_CTX_use_PrivateKey;
        [FuncImport(1, "SSL_CTX_use_PrivateKey_ASN1")] public static ssl_ipiip_i SSL_CTX_use_PrivateKey_ASN1;

        [FuncImport(1, "SSL_CTX_set_verify")] public static ssl_ipivcb_v SSL_CTX_set_verify;
        [FuncImport(1, "SSL_CTX_set_cert_verify_callback")] public static ssl_ipavcip_v SSL_CTX_set_cert_verify_callback;
        [FuncImport(1, "SSL_CTX_get_security_level", true)] public static ssl_ip_i SSL_CTX_get_security_level;
        [FuncImport(1, "SSL_CTX_set_security_level", true)] public static ssl_ipi_i SSL_CTX_set_security_level;
        [FuncImport(1, "SSL_CTX_set_cookie_generate_cb")] public static ssl_ipagcc_v SSL_CTX_set_cookie_generate_cb;
        [FuncImport(1, "SSL_CTX_set_cookie_verify_cb")] public static ssl_ipavcc_v SSL_CTX_set_cookie_verify_cb;
        [FuncImport(1, "SSL_CTX_ctrl")] public static ssl_ipiiip_ip SSL_CTX_ctrl;
        /// <summary>
        /// Optional because it is a macro on 1.0.x. There the field is pointed at
        /// SSL_CTX_set_options_10, which goes through SSL_CTX_ctrl.
        /// </summary>
        [FuncImport(1, "SSL_CTX_set_options", true)] public static ssl_ipi_i SSL_CTX_set_options;

        [FuncImport(1, "TLSv1_2_client_method")] public static ssl_na_ip TLSv1_2_client_method;
        /// <summary>
        /// On the 1.0.x path TLS_server_method is reassigned to SSLv23_server_method, so callers
        /// can always use TLS_server_method after initialization.
        /// </summary>
        [FuncImport(1, "SSLv23_server_method", true)] public static ssl_na_ip SSLv23_server_method;
        [FuncImport(1, "TLS_server_method", true)] public static ssl_na_ip TLS_server_method;
        [FuncImport(1, "TLSv1_server_method")] public static ssl_na_ip TLSv1_server_method;
        [FuncImport(1, "TLSv1_2_server_method")] public static ssl_na_ip TLSv1_2_server_method;

        [FuncImport(1, "DTLSv1_client_method")] public static ssl_na_ip DTLSv1_client_method; // 1.0.1
        [FuncImport(1, "DTLS_client_method", true)] public static ssl_na_ip DTLS_client_method; // 1.0.2, 1.1.0

        [FuncImport(1, "DTLSv1_server_method")] public static ssl_na_ip DTLSv1_server_method; // 1.0.1
        [FuncImport(1, "DTLS_server_method", true)] public static ssl_na_ip DTLS_server_method; // 1.0.2, 1.1.0

        /// <summary>
        /// When this optional symbol is missing, DTLSv1_listen_10 reaches the same operation
        /// through SSL_ctrl with DTLS_CTRL_LISTEN.
        /// </summary>
        [FuncImport(1, "DTLSv1_listen", true)] public static ssl_ipip_i DTLSv1_listen;
        /// <summary>
        /// Optional; the 1.1.0 branch sets up nothing in its place, so callers must test it for
        /// null.
        /// </summary>
        [FuncImport(1, "DTLS_set_timer_cb",true)] public static ssl_iptcb_v DTLS_set_timer_cb;

        [FuncImport(1, "SSL_new")] public static ssl_ip_ip SSL_new;
        [FuncImport(1, "SSL_clear")] public static ssl_ip_v SSL_clear;
        [FuncImport(1, "SSL_free")] public static ssl_ip_v SSL_free;
        [FuncImport(1, "SSL_get_rbio")] public static ssl_ip_ip SSL_get_rbio;
        /// <summary>
        /// Attaches read and write BIOs to an SSL object. The SSL object then takes ownership of
        /// them, so they are released by SSL_free.
        /// </summary>
        [FuncImport(1, "SSL_set_bio")] public static ssl_ipipip_ip SSL_set_bio;
        [FuncImport(1, "SSL_set_verify")] public static ssl_ipivcb_v SSL_set_verify;
        [FuncImport(1, "SSL_connect")] public static ssl_ip_i SSL_connect;
        [FuncImport(1, "SSL_accept")] public static ssl_ip_i SSL_accept;
        [FuncImport(1, "SSL_read")] public static ssl_ipipi_i SSL_read;
        [FuncImport(1, "SSL_write")] public static ssl_ipipi_i SSL_write;
        [FuncImport(1, "SSL_ctrl")] public static ssl_ipiiip_ip SSL_ctrl;
        /// <summary>
        /// Whether SSL_get1_peer_certificate resolved is what raises lib_version to 300.
        /// SSL_get_peer_certificate is also one of the symbols BindLibraries requires.
        /// </summary>
        [FuncImport(1, "SSL_get_peer_certificate", true)] public static ssl_ip_ip SSL_get_peer_certificate; // 1.0.2, 1.1.0
        [FuncImport(1, "SSL_get1_peer_certificate", true)] public static ssl_ip_ip SSL_get1_peer_certificate; // 3.0
        [FuncImport(1, "SSL_get_current_cipher")] public static ssl_ip_ip SSL_get_current_cipher;
        [FuncImport(1, "SSL_get_version")] public static ssl_ip_ip SSL_get_version;
        /// <summary>
        /// Bound to the SSL_state symbol, but overwritten with SSL_get_state on 1.1.0 and later.
        /// All state reads go through the SSL_state wrapper, which calls this field.
        /// </summary>
        [FuncImport(1, "SSL_state", true)] public static ssl_ip_i _SSL_state;
        [FuncImport(1, "SSL_get_state", true)] public static ssl_ip_i SSL_get_state;
        [FuncImport(1, "SSL_get_ex_data_X509_STORE_CTX_idx")] public static ssl_na_i SSL_get_ex_data_X509_STORE_CTX_idx;
        /// <summary>
        /// Both are optional natively. On 1.0.x they are replaced with SSL_in_init_10 and
        /// SSL_is_init_finished_10, which derive the answer from SSL_state.
        /// </summary>
        [FuncImport(1, "SSL_in_init", true)] public static ssl_ip_b SSL_in_init;
        [FuncImport(1, "SSL_is_init_finished", true)] public static ssl_ip_b SSL_is_init_finished;
        /// <summary>
        /// Has the message-callback signature, so it can be passed to SSL_set_msg_callback. The
        /// trace sink goes in through SSL_set_msg_callback_arg.
        /// </summary>
        [FuncImport(1, "SSL_trace", true)] public static ssl_iiiipipipip_v SSL_trace;
        [FuncImport(1, "SSL_set_msg_callback", true)] public static ssl_ipftrc_v SSL_set_msg_callback;
        [FuncImport(1, "SSL_CIPHER_get_name")] public static ssl_ip_ip SSL_CIPHER_get_name;
        [FuncImport(1, "SSL_get_error")] public static ssl_ipi_i SSL_get_error;
        [FuncImport(1, "SSL_shutdown")] public static ssl_ip_i SSL_shutdown;

        #endregion

        #endregion

        #region Generic BIO methods

        /// <summary>
        /// Bit flags tested and changed with BIO_test_flags, BIO_set_flags and BIO_clear_flags.
        /// BIO_FLAGS_RWS is 7, the three I/O bits together.
        /// </summary>
        public const int BIO_FLAGS_READ = 1; // probably not used
        public const int BIO_FLAGS_WRITE = 2;
        public const int BIO_FLAGS_IO_SPECIAL = 4;
        public const int BIO_FLAGS_RWS = BIO_FLAGS_READ | BIO_FLAGS_WRITE | BIO_FLAGS_IO_SPECIAL;
        public const int BIO_FLAGS_SHOULD_RETRY = 8;

        /// <summary>
        /// Command numbers that BIO_ctrl sends and that a custom BIO's ctrl callback receives in
        /// its val argument.
        /// </summary>
        public const int BIO_CTRL_INFO = 3; // opt - extra tit-bits
        public const int BIO_CTRL_PUSH = 6; // opt - internal, used to signify change
        public const int BIO_CTRL_POP = 7; // opt - internal, used to signify change
        public const int BIO_CTRL_FLUSH = 11; // BIO_flush()
        public const int BIO_CTRL_WPENDING = 13;
        public const int BIO_CTRL_DGRAM_QUERY_MTU = 40; // as per BIO_ctrl, returns new MTU
        public const int BIO_CTRL_DGRAM_GET_FALLBACK_MTU = 47; // optimised MTU against possible IP path blackholing
        public const int BIO_CTRL_DGRAM_GET_MTU = 41; // retrieve current MTU
        public const int BIO_CTRL_DGRAM_SET_MTU = 42; // set MTU
        public const int BIO_CTRL_DGRAM_MTU_EXCEEDED = 43; // check whether MTU was exceeded by last pkt
        public const int BIO_CTRL_DGRAM_SET_PEER = 44; // set peer to ptr
        public const int BIO_CTRL_DGRAM_GET_PEER = 46;
        public const int BIO_CTRL_DGRAM_SET_NEXT_TIMEOUT = 45; // set timeout (optimised version)
        public const int BIO_CTRL_DGRAM_GET_MTU_OVERHEAD = 49; // Get the MTU overhead, or estimated overhead
        public const int BIO_CTRL_DGRAM_SET_PEEK_MODE = 71; // Request peek mode on next read

        /// <summary>
        /// Laid out like the 1.0.x native method table so that BIO_meth_new10 can allocate one and
        /// the setters can write its function slots by field offset. Field order and types must not
        /// change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public class BIO_METHOD10
        {
            public int type;
            public string name;
            public IntPtr bwrite;
            public IntPtr bread;
            public IntPtr bputs;
            public IntPtr bgets;
            public IntPtr ctrl;
            public IntPtr create;
            public IntPtr destroy;
            public IntPtr callback_ctrl;
        }
        /// <summary>
        /// Byte offsets of the init and ptr fields inside a native 1.0.x BIO, computed by SetupBio.
        /// They are zero until then, and the BIO_*10 helpers depend on them.
        /// </summary>
        static int _bio_init_offset10;
        static int _bio_ptr_offset10;

        /// <summary>
        /// Mirrors the 1.0.x BIO struct only so that Marshal.OffsetOf can find init and ptr. On a
        /// 64-bit process init lands at 24 and ptr at 48, since ptr is aligned to 8 after num ends
        /// at 44.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BIO10
        {
            public IntPtr method;
            public bio_info_cb callback;
            public IntPtr cb_arg;
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public int init;
            public int shutdown;
            public int flags;
            public int retry_reason;
            public int num;
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public IntPtr ptr;
            public IntPtr next_bio;
            public IntPtr prev_bio;
            public int references;
        }
        #endregion

        #region OpenSSL1.1.0 call helper functions

        /// <summary>
        /// Used as SSL_CTX_set_options on 1.0.x. It sends command 32 (SSL_CTRL_OPTIONS) and returns
        /// the resulting option mask, truncated to int.
        /// </summary>
        public static int SSL_CTX_set_options_10(IntPtr ctx, int op)
        {
            return SSL_CTX_ctrl(ctx, 32, op, IntPtr.Zero).ToInt32();
        }

        /// <summary>
        /// Returns the mode bitmask the context holds after the new bits are ORed in.
        /// </summary>
        public static int SSL_CTX_set_mode(IntPtr ctx, int op)
        {
            return SSL_CTX_ctrl(ctx, SSL_CTRL_MODE, op, IntPtr.Zero).ToInt32();
        }

        /// <summary>
        /// Returns what SSL_CTX_ctrl gives for this command, which is the previous cache mode.
        /// </summary>
        public static int SSL_CTX_set_session_cache_mode(IntPtr ctx, int mode)
        {
            return SSL_CTX_ctrl(ctx, SSL_CTRL_SET_SESS_CACHE_MODE, mode, IntPtr.Zero).ToInt32();
        }

        /// <summary>
        /// True when the last BIO operation failed only temporarily and may be retried, tested
        /// through bit 8 (BIO_FLAGS_SHOULD_RETRY).
        /// </summary>
        public static bool BIO_should_retry (IntPtr bio)
        {
            return BIO_test_flags(bio, BIO_FLAGS_SHOULD_RETRY) != 0;
        }

        /// <summary>
        /// Calls whichever function _SSL_state holds: the native SSL_state on 1.0.x, or
        /// SSL_get_state on 1.1.0 and later, where the numbering differs.
        /// </summary>
        public static int SSL_state (IntPtr ssl)
        {
            return _SSL_state(ssl);
        }

        /// <summary>
        /// On 1.0.x a state of exactly 3 (SSL_ST_OK) means the handshake completed. Any other
        /// state, including renegotiation, gives false.
        /// </summary>
        public static bool SSL_is_init_finished_10 (IntPtr ssl)
        {
            return SSL_state(ssl) == 3;
        }

        /// <summary>
        /// A 1.0.x state is in the handshake if either the connect or the accept bit is set. For
        /// example, 0x2130 &amp; 0x3000 = 0x2000 gives true, while 3 &amp; 0x3000 = 0 gives false.
        /// </summary>
        public static bool SSL_in_init_10 (IntPtr ssl)
        {
            return (SSL_state(ssl) & SSL_ST_INIT) != 0;
        }

        /// <summary>
        /// Compares against the value the static constructor picked: 0x2130 on 1.0.x, or 0 on 1.1.0
        /// and later. It is only meaningful after type initialization.
        /// </summary>
        public static bool SSL_DTLS_srvr_initial_state (IntPtr ssl)
        {
            return SSL_state(ssl) == _ssl_dtls_srvr_initial_state;
        }

        /// <summary>
        /// Sends DTLS_CTRL_LISTEN (75) through SSL_ctrl. The long result is narrowed to int, so the
        /// caller sees the listen status code.
        /// </summary>
        public static int DTLSv1_listen_10 (IntPtr ssl)
        {
            return (int) SSL_ctrl(ssl, 75, 0, IntPtr.Zero).ToInt64();
        }

        /// <summary>
        /// The bool is converted to the 1 or 0 that the ctrl call expects in larg.
        /// </summary>
        public static void SSL_set_read_ahead (IntPtr ssl, bool state)
        {
            SSL_ctrl(ssl, SSL_CTRL_SET_READ_AHEAD, (state? 1: 0), IntPtr.Zero);
        }

        /// <summary>
        /// Passes the argument in parg with larg 0. Native code later hands this pointer to the
        /// message callback installed with SSL_set_msg_callback.
        /// </summary>
        public static void SSL_set_msg_callback_arg (IntPtr ssl, IntPtr arg)
        {
            SSL_ctrl(ssl, SSL_CTRL_SET_MSG_CALLBACK_ARG, 0, arg);
        }

        /// <summary>
        /// Managed form of a passphrase callback. It receives the native buffer and its size, plus
        /// an arbitrary object in place of a raw user pointer.
        /// </summary>
        public delegate int PemPasswordCallback (IntPtr buf, int len, int rwflag, object param);

        /// <summary>
        /// Pairs the managed callback with its argument so that both can travel through native code
        /// as one GCHandle pointer.
        /// </summary>
        private class PemPasswordData
        {
            public PemPasswordCallback callback;
            public object param;
        }

        /// <summary>
        /// Matches pem_password_cb. userdata must come from GCHandle.ToIntPtr on a live handle to a
        /// PemPasswordData, and the result is the callback's passphrase length, or zero or less on
        /// failure.
        /// </summary>
        private static int PemPasswordWrapper(IntPtr buf, int size, int rwflag, IntPtr userdata)
        {
            var data = (PemPasswordData) GCHandle.FromIntPtr(userdata).Target;
            return data.callback( buf, size, rwflag, data.param );
        }

        #endregion

        /// <summary>
        /// The native passphrase callback. It writes at most size bytes into buf and returns how
        /// many it wrote.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int pem_password_cb (IntPtr buf, int size, int rwflag, IntPtr userdata);

        #region Native function signatures

        /// <summary>
        /// DTLS cookie generator. It writes the cookie into the native buffer, stores the length
        /// through cookie_len, and returns nonzero on success.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int app_gen_cookie_callback (IntPtr ssl, IntPtr cookie_buf, ref int cookie_len);
        /// <summary>
        /// Replaces the library's whole certificate chain check. A nonzero return accepts the peer.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int app_verify_callback (IntPtr x509_store_ctx, IntPtr arg);
        /// <summary>
        /// Checks a cookie received from a DTLS client; a nonzero return accepts it.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int app_verify_cookie_callback (IntPtr ssl, IntPtr cookie_buf, int cookie_len);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int bcbctrl_func (IntPtr bio, bio_info_cb cb);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr bctrl_func (IntPtr bio, int val, int arg, IntPtr buf);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int bio_func (IntPtr bio);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void bio_info_cb (IntPtr bio, int mode, IntPtr argp, int argi, long argl, long ret);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void bio_info_cb_ex (IntPtr bio, int mode, IntPtr argp, IntPtr len, int argi, long argl, int ret, ref IntPtr processed);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int bputs_func (IntPtr bio, IntPtr buf);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int brw_func (IntPtr bio, IntPtr buf, int len);
        /// <summary>
        /// Read/write callback in the size_t style: the length arrives as a pointer-sized value,
        /// and the number of bytes handled is written back through the ref argument.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int brw_new_func (IntPtr bio, IntPtr buf, IntPtr datal, ref IntPtr written);

        /// <summary>
        /// The byte array is marshalled as a native pointer. That pointer is only valid during the
        /// call, so native code must not keep it.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_baiip_ip ([MarshalAs(UnmanagedType.LPArray)] byte[] arg, int arg2, IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_i_ip (int arg);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_iiiipipipip_v (int write_p, int version, int content_type, IntPtr buf, IntPtr len, IntPtr ssl, IntPtr arg);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_iiisi_v (int lib, int func, int reason, [MarshalAs(UnmanagedType.LPStr)] string file, int line);
        /// <summary>
        /// A bool return is marshalled as a 4-byte integer, which matches the int that SSL_in_init
        /// and SSL_is_init_finished return.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate bool ssl_ip_b (IntPtr ssl);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ip_i (IntPtr arg);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ip_ip (IntPtr arg);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ip_v (IntPtr arg);
        /// <summary>
        /// The destination array must hold at least BN_num_bytes(bn) bytes, because the native side
        /// writes that many bytes without a length argument.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipa_i (IntPtr arg, [MarshalAs(UnmanagedType.LPArray)] byte[] dest);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipagcc_v (IntPtr arg, app_gen_cookie_callback callback);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipavcc_v (IntPtr arg, app_verify_cookie_callback callback);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipavcip_v (IntPtr arg, app_verify_callback callback, IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipftrc_v (IntPtr ssl, ssl_iiiipipipip_v cb);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipi_i (IntPtr arg, int arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipi_ip (IntPtr arg, int arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipi_v (IntPtr arg, int arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipiiip_ip (IntPtr arg, int arg2, int arg3, IntPtr arg4);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipiip_i (IntPtr arg, int arg2, IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipip_i (IntPtr arg, IntPtr arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipip_ip (IntPtr arg, IntPtr arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipip_v (IntPtr arg1, IntPtr arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipipi_i (IntPtr arg, IntPtr arg2, int arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipipip_i (IntPtr arg, IntPtr arg2, IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipipip_ip (IntPtr arg, IntPtr arg2, IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipipipip_i (IntPtr arg, IntPtr arg2, IntPtr arg3, IntPtr arg4);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipipipip_ip (IntPtr arg, IntPtr arg2, IntPtr arg3, IntPtr arg4);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipipipipip_i (IntPtr arg, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipipipipipi_v (IntPtr arg, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, int arg6);
        /// <summary>
        /// kstr and klen give the passphrase used to encrypt the PKCS8 output. cb is only consulted
        /// when kstr is null.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipipipsippcip_i (IntPtr arg, IntPtr arg2, IntPtr arg3, string kstr, int klen, pem_password_cb cb, IntPtr arg4);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipipis_ip (IntPtr arg, IntPtr arg2, int arg3, string arg4);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipipppcip_ip (IntPtr arg, IntPtr arg2, pem_password_cb cb, IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipivcb_i (IntPtr arg, int arg2, verify_callback callback);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipivcb_v (IntPtr arg, int arg2, verify_callback callback);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_iprip_i (IntPtr arg, ref IntPtr arg2);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_ipripi_ip (IntPtr arg, ref IntPtr arg2, int arg3);
        /// <summary>
        /// The three out values receive the RSA key's own BIGNUM pointers, and RSA_get0_key_10
        /// fills them the same way.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_ipripriprip_v (IntPtr arg, out IntPtr arg2, out IntPtr arg3, out IntPtr arg4);
        /// <summary>
        /// The byte array and the following int form the entry value and its length; a length of -1
        /// makes the library take the string length. The last two ints are position and set.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipsioiii_i (IntPtr arg1, string arg2, int arg3, [MarshalAs(UnmanagedType.LPArray)] byte[] arg4, int arg5, int arg6, int arg7);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_ipsrip_i (IntPtr arg, string arg2, out IntPtr arg3);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate bool ssl_iptcb_v (IntPtr ssl, timer_cb cb);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_is_ip (int arg1, string arg2);
        /// <summary>
        /// The native side writes a NUL-terminated message into the StringBuilder, so its capacity
        /// must be at least len.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate void ssl_isbi_v (int e, StringBuilder buf, int len);
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_na_i ();
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate IntPtr ssl_na_ip ();
        /// <summary>
        /// file, line and data are written by the native side and flags is read back by ref. A
        /// return of 0 means the error queue is empty.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_oipoioipri_i (out IntPtr file, out int line, out IntPtr data, ref int flags);
        /// <summary>
        /// The options are a 64-bit mask, hence ulong. The constructor passes a null settings
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int ssl_u8ip_i (ulong opts, IntPtr settings);
        /// <summary>
        /// Given the current timeout in microseconds, returns the next DTLS retransmission timeout
        /// in microseconds.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate uint timer_cb (IntPtr buf, uint timer_us);
        /// <summary>
        /// ok carries the library's own verdict for the certificate being checked. Returning
        /// nonzero continues verification and zero stops it.
        /// </summary>
        [UnmanagedFunctionPointer(ssl_cc)]
        public delegate int verify_callback (int ok, IntPtr x509_store_ctx);

        #endregion

        // Implementation
        const int RTLD_LAZY = 0x00001;
        /// <summary>
        /// RTLD_GLOBAL exposes libcrypto's symbols to libraries loaded afterwards, and RTLD_LAZY
        /// defers symbol resolution until first use.
        /// </summary>
        const int RTLD_GLOBAL = 0x00100;

        /// <summary>
        /// Opens a shared library by soname and returns zero if it cannot be loaded.
        /// </summary>
        [DllImport(libdl_path, EntryPoint="dlopen", CharSet=CharSet.Ansi)]
        static extern IntPtr dlopen (string libname, int flag);

        /// <summary>
        /// Named after the Windows call, but bound to dlsym: it returns the symbol's address, or
        /// zero if the symbol is not exported.
        /// </summary>
        [DllImport(libdl_path, EntryPoint="dlsym", CharSet=CharSet.Ansi)]
        static extern IntPtr GetProcAddress (IntPtr libhandle, string name);

        /// <summary>
        /// Bound to dlclose, which releases a handle returned by dlopen.
        /// </summary>
        [DllImport(libdl_path, EntryPoint="dlclose")]
        static extern void FreeLibrary (IntPtr libhandle);

        /// <summary>
        /// Every library is opened with lazy, global binding, so one opened earlier can satisfy
        /// later symbol lookups.
        /// </summary>
        static IntPtr LoadLibrary(string libname)
        {
            IntPtr handle = OpenSSL.dlopen( libname, RTLD_LAZY | RTLD_GLOBAL );
            return handle;
        }

        /// <summary>
        /// Walks libs_to_try in order, handing each libssl/libcrypto pair to the two-argument
        /// overload. The first pair it accepts ends the search, whether or not the required symbols
        /// resolved.
        /// </summary>
        static void BindLibraries()
        {
            foreach( string[] libpair in libs_to_try ) {
                if( BindLibraries(libpair[0], libpair[1]) ) {
                    // These entries must have bound whatever the library version. If any is null
                    // the whole load fails, and later pairs are not tried.
                    if( BIO_free_all == null
                            || SSL_clear == null
                            || SSL_CTX_set_verify == null
                            || X509_free == null
                            || X509_STORE_CTX_get_current_cert == null
                            || SSL_get_peer_certificate == null
                            || SSL_CTX_use_PrivateKey_ASN1 == null
                            || d2i_X509 == null )
                        throw new Exception("Missing symbols");
                    return;
                }
            }
            // Reached only when no soname pair was accepted.
            throw new Exception("Failed to attach to OpenSSL libraries");
        }

        /// <summary>
        /// Every native delegate in this class uses this calling convention.
        /// </summary>
        const CallingConvention ssl_cc = CallingConvention.StdCall;

        /// <summary>
        /// libdl is opened by this soname for the dlopen, dlsym and dlclose imports.
        /// </summary>
        const string libdl_path = "libdl.so.2";

        // soname's to probe
        static string[][] libs_to_try = {
            new string[] { "libssl.so.3",    "libcrypto.so.3" },     // Newer OpenSSL
            new string[] { "libssl.so.1.1",  "libcrypto.so.1.1" },   // Newer OpenSSL
            new string[] { "libssl.so.1.0.0", "libcrypto.so.1.0.0" }, // Older OpenSSL
            new string[] { "libssl.so.10",   "libcrypto.so.10" },
            new string[] { "libssl.so.1.0.2", "libcrypto.so.1.0.2" },
        };

        static IntPtr[] ssl_libhandles;

        /// <summary>
        /// Set by the static constructor to 100 for the 1.0.x path, 110 for 1.1.0 and later, or 300
        /// when SSL_get1_peer_certificate resolved.
        /// </summary>
        public static int lib_version;
        public static string lib_version_str;

        /// <summary>
        /// Head of the 1.0.x certificate-info struct, laid out so that X509_get_notBefore_10 and
        /// X509_get_notAfter_10 can read the validity pointer. Field order must stay as written.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509_CINF
        {
            public IntPtr version;
            public IntPtr serialNumber;
            public IntPtr signature;
            public IntPtr issuer;
            public IntPtr validity;
            public IntPtr subject;
            public IntPtr key;
            public IntPtr issuerUID;
            public IntPtr subjectUID;
        }

        /// <summary>
        /// Holds the two ASN1_TIME pointers of a certificate's validity period.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509_VAL
        {
            public IntPtr notBefore;
            public IntPtr notAfter;
        }

        /// <summary>
        /// Leading fields of the 1.0.x certificate struct; only cert_info is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509
        {
            public IntPtr cert_info;
            public IntPtr sig_alg;
            public IntPtr signature;
            public int valid;
            public int references;
        }

        /// <summary>
        /// Gives the cert field's offset for 1.0.x. On 64-bit, ctx takes 0 to 8 and current_method
        /// 8 to 12, so cert aligns to 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509_STORE_CTX10
        {
            public IntPtr ctx;
            public int current_method;
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public IntPtr cert;
        }

        /// <summary>
        /// In 1.1.0 and later cert directly follows ctx, at offset 8 on 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509_STORE_CTX11
        {
            public IntPtr ctx;
            // Yeah, lets move the offset around in upstream OpenSSL 1.1.0
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public IntPtr cert;
        }

        /// <summary>
        /// Chosen in the static constructor from whichever X509_STORE_CTX layout matches the bound
        /// library.
        /// </summary>
        static int _x509_store_ctx_cert_offset;

        // Can avoid a binding call if we POINT at the store-CTX stuff directly
        public static IntPtr X509_STORE_CTX_get_cert(IntPtr x509_store_ctx)
        {
            // Reads the pointer stored at that byte offset inside the native context. The result
            // belongs to the context and is not a new reference.
            return Marshal.ReadIntPtr(IntPtr.Add(x509_store_ctx, _x509_store_ctx_cert_offset));
        }

        /// <summary>
        /// Sequential mirror of the extension context: an int flags field followed by six pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509V3_CTX
        { // extension context
            public int flags;
            public IntPtr issuer_cert;
            public IntPtr subject_cert;
            public IntPtr subject_req;
            public IntPtr crl;
            public IntPtr db_meth;
            public IntPtr db;
        }

        // RSA
        public const string OSSL_PKEY_PARAM_RSA_N = "n";
        /// <summary>
        /// Parameter names that EVP_PKEY_get_RSA passes to EVP_PKEY_get_bn_param for the modulus
        /// and the public and private exponents.
        /// </summary>
        public const string OSSL_PKEY_PARAM_RSA_E = "e";
        public const string OSSL_PKEY_PARAM_RSA_D = "d";

        /// <summary>
        /// EVP_PKEY_assign gives the RSA object to the EVP_PKEY, so the RSA is freed together with
        /// it and must not be freed separately.
        /// </summary>
        public static int EVP_PKEY_assign_RSA(IntPtr evp, IntPtr rsa)
        {
            return EVP_PKEY_assign(evp, (int) NID.rsaEncryption, rsa);
        }

        // ptrs are: N,E,D BIGNUMs
        public static int EVP_PKEY_get_RSA(IntPtr evp, out IntPtr bn_n, out IntPtr bn_e, out IntPtr bn_d)
        {
            // This branch is taken when the parameter API exists. The three native return codes
            // are discarded, so 0 comes back even if a lookup fails, and the BIGNUMs obtained this
            // way belong to the caller.
            if( EVP_PKEY_get_bn_param != null ) {
                EVP_PKEY_get_bn_param(evp, OSSL_PKEY_PARAM_RSA_N, out bn_n);
                EVP_PKEY_get_bn_param(evp, OSSL_PKEY_PARAM_RSA_E, out bn_e);
                EVP_PKEY_get_bn_param(evp, OSSL_PKEY_PARAM_RSA_D, out bn_d);
                return 0;
            }
            IntPtr rsa = EVP_PKEY_get0(evp); // actually obtains an RSA pointer
            // With no key attached, all three outputs are zeroed and -1 tells the caller nothing
            // was read.
            if( rsa == IntPtr.Zero ) {
                bn_n = IntPtr.Zero;
                bn_e = IntPtr.Zero;
                bn_d = IntPtr.Zero;
                return -1;
            }
            // These are pointers into the RSA key itself (the _10 helper on 1.0.x), so they stay
            // valid only as long as the key and must not be freed.
            RSA_get0_key(rsa, out bn_n, out bn_e, out bn_d);
            return 0;
        }

        /// <summary>
        /// Rounds the bit count up to whole bytes: 2048 bits gives 256, 9 bits gives 2, and 0 gives
        /// 0. BN_bn2bin needs at least this much room.
        /// </summary>
        public static int BN_num_bytes(IntPtr bn)
        {
            return (BN_num_bits(bn) + 7) / 8;
        }

        /// <summary>
        /// Mirrors the 1.0.x RSA struct up to the CRT values, so the *_10 helpers can read and
        /// write n through iqmp by field position. Changing field order corrupts native keys.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class RSA
        {
            public int pad;
            public IntPtr version;
            public IntPtr meth;

            /* functional reference if 'meth' is ENGINE-provided */
            public IntPtr engine;
            public IntPtr n;
            public IntPtr e;
            public IntPtr d;
            public IntPtr p;
            public IntPtr q;
            public IntPtr dmp1;
            public IntPtr dmq1;
            public IntPtr iqmp;
        }

        /// <summary>
        /// Copies the native struct into a managed RSA and returns the three BIGNUM pointers it
        /// holds. No ownership changes.
        /// </summary>
        public static void RSA_get0_key_10(IntPtr rsa, out IntPtr n, out IntPtr e, out IntPtr d)
        {
            var rref = (RSA) Marshal.PtrToStructure(rsa, typeof(RSA));
            n = rref.n; e = rref.e; d = rref.d;
        }

        /// <summary>
        /// Read-modify-write of the whole leading struct. Each of the three pointers is
        /// overwritten, even when the argument is zero, and 1 is always returned.
        /// </summary>
        public static int RSA_set0_key_10(IntPtr rsa, IntPtr n, IntPtr e, IntPtr d)
        {
            var rref = (RSA) Marshal.PtrToStructure(rsa, typeof(RSA));
            rref.n = n; rref.e = e; rref.d = d;
            // fDeleteOld is false because every field is a raw pointer or integer with nothing to
            // free on the managed side.
            Marshal.StructureToPtr(rref, rsa, false);
            return 1;
        }
        /// <summary>
        /// Same read-modify-write as RSA_set0_key_10, applied to the prime factors p and q.
        /// </summary>
        public static int RSA_set0_factors_10(IntPtr rsa, IntPtr p, IntPtr q)
        {
            var rref = (RSA) Marshal.PtrToStructure(rsa, typeof(RSA));
            rref.p = p; rref.q = q;
            Marshal.StructureToPtr(rref, rsa, false);
            return 1;
        }

        /// <summary>
        /// Same read-modify-write, storing the three CRT values dmp1, dmq1 and iqmp.
        /// </summary>
        public static int RSA_set0_crt_params_10(
                IntPtr rsa,
                IntPtr dmp1,
                IntPtr dmq1,
                IntPtr iqmp)
        {
            var rref = (RSA) Marshal.PtrToStructure(rsa, typeof(RSA));
            rref.dmp1 = dmp1; rref.dmq1 = dmq1; rref.iqmp = iqmp;
            Marshal.StructureToPtr(rref, rsa, false);
            return 1;
        }

        /// <summary>
        /// State value SSL_DTLS_srvr_initial_state compares against, set during type
        /// initialization.
        /// </summary>
        static int _ssl_dtls_srvr_initial_state;

        /// <summary>
        /// Follows certificate, then cert_info, then validity, and returns the native notBefore
        /// pointer. The time stays owned by the certificate and lives only as long as it does.
        /// </summary>
        public static IntPtr X509_get_notBefore_10(IntPtr x509)
        {
            var xx = new X509();
            Marshal.PtrToStructure(x509, xx);
            var ci = new X509_CINF();
            Marshal.PtrToStructure(xx.cert_info, ci);
            var val = new X509_VAL();
            Marshal.PtrToStructure(ci.validity, val);
            return val.notBefore;
        }

        /// <summary>
        /// Same pointer walk as X509_get_notBefore_10, ending at notAfter.
        /// </summary>
        public static IntPtr X509_get_notAfter_10(IntPtr x509)
        {
            var xx = new X509();
            Marshal.PtrToStructure(x509, xx);
            var ci = new X509_CINF();
            Marshal.PtrToStructure(xx.cert_info, ci);
            var val = new X509_VAL();
            Marshal.PtrToStructure(ci.validity, val);
            return val.notAfter;
        }

        /// <summary>
        /// Runs once, before the first use of any OpenSSL member. The binding must finish before
        /// any delegate is called.
        /// </summary>
        static OpenSSL()
        {
            // Given its 1.0.x bit here, then set to 0 if the 1.1.0 path is taken.
            SSL_OP_NO_SSLv2 = 0x01000000;

            // Please keep in order and keep in sync with the attributes.
            SSL_library_init = null;
            OPENSSL_init_ssl = null;
            SSL_load_error_strings = null;
            SSL_CTX_new = null;
            SSL_CTX_free = null;
            SSL_CTX_use_certificate_ASN1 = null;
            SSL_CTX_use_PrivateKey = null;
            SSL_CTX_use_PrivateKey_ASN1 = null;
            SSL_CTX_set_verify = null;
            SSL_CTX_set_cert_verify_callback = null;
            SSL_CTX_get_security_level = null;
            SSL_CTX_set_security_level = null;
            SSL_CTX_set_cookie_generate_cb = null;
            SSL_CTX_set_cookie_verify_cb = null;
            SSL_CTX_ctrl = null;
            SSL_CTX_set_options = null;
            TLSv1_2_client_method = null;
            SSLv23_server_method = null;
            TLS_server_method = null;
            TLSv1_server_method = null;
            TLSv1_2_server_method = null;
            DTLSv1_client_method = null;
            DTLS_client_method = null;
            DTLSv1_server_method = null;
            DTLS_server_method = null;
            DTLSv1_listen = null;
            DTLS_set_timer_cb = null;
            SSL_new = null;
            SSL_clear = null;
            SSL_free = null;
            SSL_get_rbio = null;
            SSL_set_bio = null;
            SSL_set_verify = null;
            SSL_connect = null;
            SSL_accept = null;
            SSL_read = null;
            SSL_write = null;
            SSL_ctrl = null;
            SSL_get_peer_certificate = null;
            SSL_get1_peer_certificate = null;
            SSL_get_current_cipher = null;
            SSL_get_version = null;
            _SSL_state = null;
            SSL_get_state = null;
            SSL_get_ex_data_X509_STORE_CTX_idx = null;
            SSL_in_init = null;
            SSL_is_init_finished = null;
            SSL_trace = null;
            SSL_set_msg_callback = null;
            SSL_CIPHER_get_name = null;
            SSL_get_error = null;
            SSL_shutdown = null;
            CRYPTO_free = null;
            X509_free = null;
            d2i_X509 = null;
            i2d_X509 = null;
            X509_STORE_CTX_get_ex_data = null;
            X509_STORE_CTX_get_current_cert = null;
            X509_STORE_CTX_get0_cert = null;
            X509_NAME_add_entry_by_txt = null;
            X509_add_ext = null;
            X509_new = null;
            X509_get_notBefore = null;
            X509_get_notAfter = null;
            X509_get_subject_name = null;
            X509_get_serialNumber = null;
            X509_gmtime_adj = null;
            X509_set_issuer_name = null;
            X509_set_pubkey = null;
            X509_set_version = null;
            X509_sign = null;
            X509V3_set_ctx = null;
            X509V3_EXT_conf_nid = null;
            X509_EXTENSION_free = null;
            d2i_PKCS8PrivateKey_bio = null;
            PKCS8_PRIV_KEY_INFO_free = null;
            d2i_PKCS8_PRIV_KEY_INFO_bio = null;
            i2d_PKCS8PrivateKey_bio = null;
            i2d_PrivateKey_bio = null;
            i2d_X509_bio = null;
            EVP_PKCS82PKEY = null;
            EVP_PKEY_new = null;
            EVP_PKEY_free = null;
            EVP_PKEY_assign = null;
            EVP_PKEY_set1_RSA = null;
            EVP_PKEY_get0 = null;
            EVP_PKEY_get_bn_param = null;
            EVP_sha256 = null;
            BIO_new = null;
            BIO_free_all = null;
            BIO_test_flags = null;
            BIO_set_flags = null;
            BIO_clear_flags = null;
            BIO_new_mem_buf = null;
            BIO_ctrl = null;
            BIO_s_mem = null;
            BIO_get_data = null;
            BIO_set_data = null;
            BIO_set_init = null;
            BIO_meth_new = null;
            BIO_meth_set_write = null;
            BIO_meth_set_read = null;
            BIO_meth_set_write_ex = null;
            BIO_meth_set_read_ex = null;
            BIO_meth_set_destroy = null;
            BIO_meth_set_ctrl = null;
            ERR_get_error_line_data = null;
            ERR_error_string_n = null;
            BN_new = null;
            BN_free = null;
            BN_value_one = null;
            BN_bin2bn = null;
            BN_num_bits = null;
            BN_bn2bin = null;
            RSA_new = null;
            RSA_free = null;
            RSA_check_key = null;
            RSA_set0_key = null;
            RSA_get0_key = null;
            RSA_set0_factors = null;
            RSA_set0_crt_params = null;
            ASN1_INTEGER_set = null;
            SSLeay_version = null;
            OpenSSL_version = null;

            // Any failure in binding or setup goes to the catch below, which logs the exception
            // and rethrows it.
            try {
                BindLibraries();
                // All five of these symbols must resolve for the 1.1.0-and-later path. Otherwise
                // the 1.0.x checks are tried.
                if(OPENSSL_init_ssl != null
                        && TLS_server_method != null
                        && SSL_get_state != null
                        && SSL_in_init != null
                        && SSL_is_init_finished != null) {
                    // 1.1.0 or above
                    OPENSSL_init_ssl(0x00200000UL /* LOAD_SSL_STRINGS */
                            | 0x00000002UL /* LOAD_CRYPTO_STRINGS */
                            | 0x00080000UL /* NO_ATEXIT: a process that exits mid-handshake would crash in the cleanup */
                            , IntPtr.Zero);
                    // From here on, SSL_state reads the 1.1.0 state enumeration through this
                    // assignment.
                    _SSL_state = SSL_get_state;
                    OpenSSL.SSL_OP_NO_SSLv2 = 0; // undefined in openssl
                    // lib_version stays 110 unless SSL_get1_peer_certificate resolved, in which
                    // case it becomes 300.
                    lib_version = 110;
                    if( SSL_get1_peer_certificate != null ) { // 3.0
                        lib_version = 300;
                    }
                    // The cert offset comes from the layout where cert follows ctx.
                    _x509_store_ctx_cert_offset = Marshal.OffsetOf<X509_STORE_CTX11>("cert").ToInt32();
                    // With this value SSL_DTLS_srvr_initial_state is true while the 1.1.0 state
                    // number is 0.
                    _ssl_dtls_srvr_initial_state = 0;
                    // DTLS_set_timer_cb not supported, but optional.
                }
                else if(SSL_library_init != null
                        && SSL_load_error_strings != null
                        && SSLv23_server_method != null
                        && _SSL_state != null) {
                    // 1.0.1 or above.
                    SSL_library_init();
                    SSL_load_error_strings();
                    // Lets callers use TLS_server_method with either library family.
                    TLS_server_method = SSLv23_server_method;
                    lib_version = 100;
                    // The macro-style and struct-walking helpers are installed in the fields the
                    // native symbols would otherwise fill.
                    SSL_in_init = SSL_in_init_10;
                    SSL_is_init_finished = SSL_is_init_finished_10;
                    SSL_CTX_set_options = SSL_CTX_set_options_10;
                    // 1.0.x puts an int between ctx and cert, so the offset comes from
                    // X509_STORE_CTX10.
                    _x509_store_ctx_cert_offset = Marshal.OffsetOf<X509_STORE_CTX10>("cert").ToInt32();
                    // A DTLS server on 1.0.x counts as being in its initial state while it sits in
                    // the 0x2130 server-hello state.
                    _ssl_dtls_srvr_initial_state = OpenSSL.SSL3_ST_SW_SRVR_HELLO_A;
                    // These overwrite any getm symbols bound earlier, so 1.0.x always reads
                    // validity through the struct walk.
                    X509_get_notBefore = X509_get_notBefore_10;
                    X509_get_notAfter = X509_get_notAfter_10;
                    // The RSA accessors become the struct editors defined above.
                    RSA_get0_key = RSA_get0_key_10;
                    RSA_set0_key = RSA_set0_key_10;
                    RSA_set0_factors = RSA_set0_factors_10;
                    RSA_set0_crt_params = RSA_set0_crt_params_10;
                }
                else
                    throw new Exception("Library initialization method not found");

                if( lib_version >= 300 )
                    // We can use this flag with OpenSSL 3.0.0 to reenable the sha1 signatures
                    // which are forbidden by default. This is a known issue with dotnet and other
                    // managed languages tied to the OS default configuration.
                    // https://github.com/dotnet/runtime/issues/54130
                    DxComSecurityContext.setenv("OPENSSL_ENABLE_SHA1_SIGNATURES", "1", 0);
                // Runs after a path is chosen, because SetupBio's null checks decide whether the
                // BIO hooks are native or managed.
                SetupBio ();
            }
            catch(Exception e) {
                // Rethrowing makes type initialization fail, so every later access to OpenSSL
                // raises TypeInitializationException.
                Console.WriteLine ("Caught exception initializing OpenSSL: {0}", e.ToString ());
                throw;
            }
        }

        // we can safely assume this was populated since bio_new_method required a BIO_METHOD anyway or NULL will
        // render this function useless.
        static IntPtr BIO_get_data10(IntPtr bio)
        {
            // Reads the application pointer from the 1.0.x BIO at the offset SetupBio computed.
            var ptrr = Marshal.ReadIntPtr(bio, OpenSSL._bio_ptr_offset10);
            return ptrr;
        }

        static void BIO_set_data10(IntPtr bio, IntPtr val)
        {
            // Writes the application pointer straight into the native BIO's ptr field.
            Marshal.WriteIntPtr(IntPtr.Add(bio, OpenSSL._bio_ptr_offset10), val);
        }

        static void BIO_set_init10(IntPtr bio, int val)
        {
            // Writes the 32-bit init flag into the native BIO, marking it ready for I/O.
            Marshal.WriteInt32(IntPtr.Add(bio, OpenSSL._bio_init_offset10), val);
        }

        /// <summary>
        /// Creates a 1.0.x method table in unmanaged memory with every slot zero, then sets the
        /// type and name. The caller owns the returned block.
        /// </summary>
        static IntPtr BIO_meth_new10(int btype, string name)
        {
            var meth = (BIO_METHOD10) Activator.CreateInstance(typeof(BIO_METHOD10));
            var meth_ptr = Marshal.AllocHGlobal(Marshal.SizeOf<BIO_METHOD10>());
            // The managed instance has only default values, so this fills the block with zeros
            // before the two writes below.
            Marshal.StructureToPtr(meth, meth_ptr, false);

            Marshal.WriteInt32(IntPtr.Add(meth_ptr, Marshal.OffsetOf(typeof(BIO_METHOD10), "type").ToInt32()), btype);
            // The name is copied to unmanaged ANSI memory, and its pointer is stored in the name
            // slot.
            Marshal.WriteIntPtr(IntPtr.Add(meth_ptr, Marshal.OffsetOf(typeof(BIO_METHOD10), "name").ToInt32()), Marshal.StringToHGlobalAnsi(name));
            return meth_ptr;
        }

        /// <summary>
        /// Each setter writes a function pointer into one slot of a table made by BIO_meth_new10.
        /// The delegate behind that pointer must stay referenced while the method is in use.
        /// </summary>
        static void BIO_meth_set_write10(IntPtr meth, IntPtr func)
        {
            Marshal.WriteIntPtr(IntPtr.Add(meth, Marshal.OffsetOf(typeof(BIO_METHOD10), "bwrite").ToInt32()), func);
        }

        static void BIO_meth_set_read10(IntPtr meth, IntPtr func)
        {
            Marshal.WriteIntPtr(IntPtr.Add(meth, Marshal.OffsetOf(typeof(BIO_METHOD10), "bread").ToInt32()), func);
        }

        static void BIO_meth_set_ctrl10(IntPtr meth, IntPtr func)
        {
            Marshal.WriteIntPtr(IntPtr.Add(meth, Marshal.OffsetOf(typeof(BIO_METHOD10), "ctrl").ToInt32()), func);
        }

        static void BIO_meth_set_destroy10(IntPtr meth, IntPtr func)
        {
            Marshal.WriteIntPtr(IntPtr.Add(meth, Marshal.OffsetOf(typeof(BIO_METHOD10), "destroy").ToInt32()), func);
        }

        /// <summary>
        /// Computes the BIO field offsets, then installs managed helpers for any BIO method or data
        /// API the library did not export.
        /// </summary>
        static void SetupBio()
        {
            // We can't put the openssl bio struct type in because it changes per version...
            // But, it is after all just a set of pointers followed by ints
            OpenSSL._bio_init_offset10 = Marshal.OffsetOf<BIO10>("init").ToInt32();
            // For example, on 64-bit these come to 24 for init and 48 for ptr.
            OpenSSL._bio_ptr_offset10 = Marshal.OffsetOf<BIO10>("ptr").ToInt32();

            // The _ex read and write setters have no managed counterpart, so those fields keep
            // whatever binding gave them.
            if( BIO_meth_new == null ) {
                BIO_meth_new = BIO_meth_new10;
                BIO_meth_set_write = BIO_meth_set_write10;
                BIO_meth_set_read = BIO_meth_set_read10;
                BIO_meth_set_ctrl = BIO_meth_set_ctrl10;
                BIO_meth_set_destroy = BIO_meth_set_destroy10;
            }
            // BIO_set_data and BIO_set_init are replaced along with BIO_get_data, based on
            // BIO_get_data alone.
            if( BIO_get_data == null ) {
                BIO_get_data = BIO_get_data10;
                BIO_set_data = BIO_set_data10;
                BIO_set_init = BIO_set_init10;
            }
        }
    };
}
