/*
 * Binds this class to the OpenSSL shared libraries at run time and hides the differences between
 * library generations behind one set of static delegate fields. The static constructor tries a
 * list of ssl/crypto file-name pairs in order, stops at the first pair that loads, and throws if
 * that pair lacks any of a set of required delegates. It then picks an initialization path. The
 * newer path needs OPENSSL_init_ssl, TLS_server_method and the state-query exports; otherwise the
 * older SSL_library_init path runs and swaps in managed replacements for exports that library
 * lacks. Those replacements read and write native structures through the layout mirrors declared
 * near the end of the class. All state is static, so every caller shares the resolved delegates,
 * ProtocolLevel and the layout offsets computed once in the constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NatTraversal {
    /// <summary>Interface to necessary OpenSSL functions.</summary>
    internal partial class OpenSslLoader {
        /// <summary>
        /// Left writable on purpose: the static constructor sets it to 0 on the newer library path,
        /// so ORing it into context options adds no bit there, while the older path keeps
        /// 0x1000000.
        /// </summary>
        public static int SSL_OP_NO_SSLv2 = 0x1000000;

        /// <summary>
        /// State codes read through GetStateCode. IsInInit10 masks with SSL_ST_INIT (0x3000), so
        /// CONNECT 0x1000, ACCEPT 0x2000 and RENEGOTIATE 0x3004 all count as in-init. SSL_ST_OK (3)
        /// gives 3 &amp; 0x3000 = 0 and counts as not in init.
        /// </summary>
        public const int SSL_ST_CONNECT = 0x1000;
        public const int SSL_ST_ACCEPT = 0x2000;
        public const int SSL_ST_MASK = 0xfff;
        public const int SSL_ST_INIT = 0x3000;
        public const int SSL_ST_BEFORE = 0x4000;
        public const int SSL_ST_OK = 3;
        public const int SSL_ST_RENEGOTIATE = 0x3004;
        public const int SSL_ST_ERR = 5;
        public const int DTLS1_ST_SW_HELLO_VERIFY_REQUEST_B = 0x2114;
        /// <summary>
        /// Becomes DtlsServerInitialState on the older path; IsDtlsServerInitialState compares the
        /// current state code against it.
        /// </summary>
        public const int SSL3_ST_SW_SRVR_HELLO_A = 0x2130;
        public const int SSL_OP_COOKIE_EXCHANGE = 0x2000;
        public const int SSL_OP_NO_TICKET = 0x4000;

        /// <summary>
        /// Option and mode bits are combined with | and passed as the value argument of
        /// SetContextOptions or SetContextMode, which return the native result narrowed to int.
        /// </summary>
        public const int SSL_OP_NO_SSLv3 = 0x02000000;
        public const int SSL_OP_CIPHER_SERVER_PREFERENCE = 0x00400000;
        public const int SSL_MODE_ENABLE_PARTIAL_WRITE = 0x00000001;
        public const int SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER = 0x00000002;
        public const int SSL_MODE_AUTO_RETRY = 0x00000004;
        public const int SSL_MODE_NO_AUTO_CHAIN = 0x00000008;
        public const int SSL_MODE_RELEASE_BUFFERS = 0x00000010;
        public const int SSL_MODE_SEND_CLIENTHELLO_TIME = 0x00000020;
        public const int SSL_MODE_SEND_SERVERHELLO_TIME = 0x00000040;

        /// <summary>
        /// Verify modes for SetContextVerify and SetVerify. FAIL_IF_NO_PEER_CERT (2) and
        /// CLIENT_ONCE (4) are extra bits ORed onto PEER (1), so 1 | 2 = 3 combines the first two.
        /// </summary>
        public const int SSL_VERIFY_NONE = 0;
        public const int SSL_VERIFY_PEER = 1;
        public const int SSL_VERIFY_FAIL_IF_NO_PEER_CERT = 2;
        public const int SSL_VERIFY_CLIENT_ONCE = 4;
        /// <summary>
        /// Session cache modes for SetSessionCacheMode. The NO_* values 128, 256 and 512 are
        /// separate bits that can be ORed onto OFF, CLIENT, SERVER or BOTH (0 to 3).
        /// </summary>
        public const int SSL_SESS_CACHE_OFF = 0;
        public const int SSL_SESS_CACHE_CLIENT = 1;
        public const int SSL_SESS_CACHE_SERVER = 2;
        public const int SSL_SESS_CACHE_BOTH = 3;

        public const int SSL_SESS_CACHE_NO_AUTO_CLEAR = 128;
        public const int SSL_SESS_CACHE_NO_INTERNAL_LOOKUP = 256;
        public const int SSL_SESS_CACHE_NO_INTERNAL_STORE = 512;

        /// <summary>
        /// Command numbers for ContextCtrl and SslCtrl. The derived ones resolve to SSL_CTRL_MODE =
        /// 0x20 | 0x01 = 33, SSL_CTRL_SET_READ_AHEAD = 0x20 | 0x09 = 41 and
        /// SSL_CTRL_SET_SESS_CACHE_MODE = 0x20 | 0x0c = 44.
        /// </summary>
        public const int SSL_CTRL_SET_MSG_CALLBACK_ARG = 16;
        public const int SSL_CTRL_OPTIONS = 0x20;
        public const int SSL_CTRL_MODE = SSL_CTRL_OPTIONS | 0x01;
        public const int SSL_CTRL_SET_READ_AHEAD = SSL_CTRL_OPTIONS | 0x09;
        public const int SSL_CTRL_SET_SESS_CACHE_MODE = SSL_CTRL_OPTIONS | 0x0c;
        public const int DTLS_CTRL_LISTEN = 75;
        public const int SSL_CTRL_SET_MIN_PROTO_VERSION = 123;
        public const int SSL_CTRL_SET_MAX_PROTO_VERSION = 124;
        /// <summary>
        /// In hex, DTLS1_VERSION 65279 is 0xFEFF and TLS1_VERSION to TLS1_3_VERSION (769 to 772)
        /// are 0x0301 to 0x0304. The DTLS numbers run downward, so DTLS1_2_VERSION (0xFEFD) is
        /// numerically smaller than DTLS1_VERSION.
        /// </summary>
        public const int DTLS1_VERSION = 65279;
        public const int DTLS1_2_VERSION = 0xfefd;
        public const int TLS1_VERSION = 769;
        public const int TLS1_1_VERSION = 770;
        public const int TLS1_2_VERSION = 771;
        public const int TLS1_3_VERSION = 772;
        public const int ERR_LIB_USER = 0x80;

        public const int ERR_LIB_OBTALIO = 170;

        /// <summary>
        /// The character-set codes share the 4096 flag bit. UTF8 is the flag alone, ASC adds 1
        /// (4097), BMP adds 2 (4098) and UNIV adds 4 (4100).
        /// </summary>
        public const int MBSTRING_FLAG = 4096;
        public const int MBSTRING_UTF8 = 4096;

        public const int MBSTRING_ASC = 4097;

        public const int MBSTRING_BMP = 4098;

        public const int MBSTRING_UNIV = 4100;

        /// <summary>
        /// Result codes of GetSslError, which classifies the return value of a ConnectSsl,
        /// AcceptSsl, ReadSsl or WriteSsl call on the same connection. WANT_READ and WANT_WRITE
        /// mark a call to repeat once more data can move, not a failure.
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

        public const int OPENSSL_VERSION = 0;

        /// <summary>
        /// Parameter names that GetRsaKeyParts passes to GetPkeyBnParam to fetch the modulus,
        /// public exponent and private exponent in that order.
        /// </summary>
        public const string RsaModulusName = "n";
        public const string RsaExponentName = "e";
        public const string RsaPrivateExponentName = "d";

        private const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
        /// <summary>
        /// dlopen flags combined by OpenLibrary: 1 | 256 = 257, which gives lazy binding plus
        /// global visibility. Global visibility lets a loaded library's exports resolve symbols for
        /// libraries opened after it.
        /// </summary>
        private const int RtldLazy = 1;
        private const int RtldGlobal = 256;
        private const string LibDl = "libdl.so.2";

        /// <summary>
        /// Candidate file names, tried from the first row down by LoadSymbols. Each row holds the
        /// ssl library first and the matching crypto library second, and only the first row that
        /// TryLoadLibraryPair accepts is used.
        /// </summary>
        private static string[][] LibraryNames = new string[][] {
            new string[] { "libssl.so.3", "libcrypto.so.3" },
            new string[] { "libssl.so.1.1", "libcrypto.so.1.1" },
            new string[] { "libssl.so.1.0.0", "libcrypto.so.1.0.0" },
            new string[] { "libssl.so.10", "libcrypto.so.10" },
            new string[] { "libssl.so.1.0.2", "libcrypto.so.1.0.2" }
        };
        private static nint[] LibraryHandles;

        /// <summary>
        /// Set once by the static constructor: 100 on the older SSL_library_init path and 110 on
        /// the newer path. It is raised to 300 when SSL_get1_peer_certificate exists, and only that
        /// level triggers the environment call made before InitBioShims.
        /// </summary>
        public static int ProtocolLevel;
        public static string ConfigValue;

        /// <summary>
        /// Each delegate field names the native export it binds to. Entries flagged true may stay
        /// null after loading. The static constructor tests several of them to choose an
        /// initialization path and assigns managed methods to others.
        /// </summary>
        [Symbol(1, "SSL_library_init", true)]
        public static CreateHandleFunc InitSslLibrary;
        [Symbol(1, "OPENSSL_init_ssl", true)]
        public static CryptoLockFunc InitOpenSsl;
        [Symbol(1, "SSL_load_error_strings", true)]
        public static CreateHandleFunc LoadErrorStrings;
        [Symbol(1, "SSL_CTX_new")]
        public static PtrFromPtrFunc CreateSslContext;
        [Symbol(1, "SSL_CTX_free")]
        public static FreeFunc FreeSslContext;
        [Symbol(1, "SSL_CTX_use_certificate_ASN1")]
        public static PtrIntPtrIntFunc UseContextCertificate;
        [Symbol(1, "SSL_CTX_use_PrivateKey")]
        public static PtrPtrIntFunc UseContextPrivateKey;
        [Symbol(1, "SSL_CTX_use_PrivateKey_ASN1")]
        public static PtrIntPtrIntFunc UseContextPrivateKeyAsn1;
        [Symbol(1, "SSL_CTX_set_verify")]
        public static RegisterVerifyFunc SetContextVerify;
        [Symbol(1, "SSL_CTX_set_cert_verify_callback")]
        public static SetCertVerifyFunc SetContextCertVerifyCallback;
        [Symbol(1, "SSL_CTX_get_security_level", true)]
        public static IntFromPtrFunc GetContextSecurityLevel;
        [Symbol(1, "SSL_CTX_set_security_level", true)]
        public static IntFromPtrIntFunc SetContextSecurityLevel;
        [Symbol(1, "SSL_CTX_set_cookie_generate_cb")]
        public static SetCookieCallbackFunc SetContextCookieGenerateCallback;
        [Symbol(1, "SSL_CTX_set_cookie_verify_cb")]
        public static SetCookieVerifyFunc SetContextCookieVerifyCallback;
        [Symbol(1, "SSL_CTX_ctrl")]
        public static PtrIntIntPtrFunc ContextCtrl;
        [Symbol(1, "SSL_CTX_set_options", true)]
        public static IntFromPtrIntFunc SetContextOptions;
        [Symbol(1, "TLSv1_2_client_method")]
        public static CreateHandleFunc Tls12ClientMethod;
        /// <summary>
        /// On the older path the constructor copies LegacyServerMethod into TlsServerMethod, so
        /// callers can use TlsServerMethod whichever library generation loaded.
        /// </summary>
        [Symbol(1, "SSLv23_server_method", true)]
        public static CreateHandleFunc LegacyServerMethod;
        [Symbol(1, "TLS_server_method", true)]
        public static CreateHandleFunc TlsServerMethod;
        [Symbol(1, "TLSv1_server_method")]
        public static CreateHandleFunc Tls10ServerMethod;
        [Symbol(1, "TLSv1_2_server_method")]
        public static CreateHandleFunc Tls12ServerMethod;
        [Symbol(1, "DTLSv1_client_method")]
        public static CreateHandleFunc Dtls10ClientMethod;
        [Symbol(1, "DTLS_client_method", true)]
        public static CreateHandleFunc DtlsClientMethod;
        [Symbol(1, "DTLSv1_server_method")]
        public static CreateHandleFunc Dtls10ServerMethod;
        [Symbol(1, "DTLS_server_method", true)]
        public static CreateHandleFunc DtlsServerMethod;
        [Symbol(1, "DTLSv1_listen", true)]
        public static PtrPtrIntFunc DtlsListen;
        [Symbol(1, "DTLS_set_timer_cb", true)]
        public static TimerCallback SetDtlsTimerCallback;
        [Symbol(1, "SSL_new")]
        public static PtrFromPtrFunc CreateSsl;
        [Symbol(1, "SSL_clear")]
        public static FreeFunc ClearSsl;
        [Symbol(1, "SSL_free")]
        public static FreeFunc FreeSsl;
        [Symbol(1, "SSL_get_rbio")]
        public static PtrFromPtrFunc GetReadBio;
        [Symbol(1, "SSL_set_bio")]
        public static PtrTripleFunc SetBio;
        [Symbol(1, "SSL_set_verify")]
        public static RegisterVerifyFunc SetVerify;
        [Symbol(1, "SSL_connect")]
        public static IntFromPtrFunc ConnectSsl;
        [Symbol(1, "SSL_accept")]
        public static IntFromPtrFunc AcceptSsl;
        [Symbol(1, "SSL_read")]
        public static ReadWriteFunc ReadSsl;
        [Symbol(1, "SSL_write")]
        public static ReadWriteFunc WriteSsl;
        [Symbol(1, "SSL_ctrl")]
        public static PtrIntIntPtrFunc SslCtrl;
        /// <summary>
        /// Both exports are optional. The presence of GetPeerCertificate1 moves ProtocolLevel to
        /// 300, yet LoadSymbols still requires GetPeerCertificate to be non-null.
        /// </summary>
        [Symbol(1, "SSL_get_peer_certificate", true)]
        public static PtrFromPtrFunc GetPeerCertificate;
        [Symbol(1, "SSL_get1_peer_certificate", true)]
        public static PtrFromPtrFunc GetPeerCertificate1;
        [Symbol(1, "SSL_get_current_cipher")]
        public static PtrFromPtrFunc GetCurrentCipher;
        [Symbol(1, "SSL_get_version")]
        public static PtrFromPtrFunc GetSslVersion;
        /// <summary>
        /// SslState is overwritten with GetSslState on the newer path. GetStateCode always goes
        /// through SslState, so it reads whichever export the constructor chose.
        /// </summary>
        [Symbol(1, "SSL_state", true)]
        public static IntFromPtrFunc SslState;
        [Symbol(1, "SSL_get_state", true)]
        public static IntFromPtrFunc GetSslState;
        [Symbol(1, "SSL_get_ex_data_X509_STORE_CTX_idx")]
        public static ZeroArgIntFunc StoreCtxExIndex;
        [Symbol(1, "SSL_in_init", true)]
        public static IsInitFunc IsInInit;
        [Symbol(1, "SSL_is_init_finished", true)]
        public static IsInitFunc IsInitFinished;
        [Symbol(1, "SSL_trace", true)]
        public static SslTraceFunc SslTrace;
        [Symbol(1, "SSL_set_msg_callback", true)]
        public static RegisterTraceFunc SetMsgCallback;
        [Symbol(1, "SSL_CIPHER_get_name")]
        public static PtrFromPtrFunc GetCipherName;
        [Symbol(1, "SSL_get_error")]
        public static IntFromPtrIntFunc GetSslError;
        [Symbol(2, "CRYPTO_free")]
        public static FreeFunc CryptoFree;
        [Symbol(2, "X509_free")]
        public static FreeFunc FreeX509;
        [Symbol(2, "d2i_X509")]
        public static ReadRefFunc ParseX509;
        [Symbol(2, "i2d_X509")]
        public static RefPtrIntFunc EncodeX509;
        [Symbol(2, "X509_STORE_CTX_get_ex_data")]
        public static PtrIntToPtrFunc GetStoreCtxExData;
        [Symbol(2, "X509_STORE_CTX_get_current_cert")]
        public static PtrFromPtrFunc GetStoreCurrentCert;
        [Symbol(2, "X509_NAME_add_entry_by_txt")]
        public static ReadBytesFunc AddNameEntryByText;
        [Symbol(2, "X509_add_ext")]
        public static ReadWriteFunc AddX509Ext;
        [Symbol(2, "X509_new")]
        public static CreateHandleFunc CreateX509;
        /// <summary>
        /// On the older path these two are replaced by GetNotBefore10 and GetNotAfter10, which walk
        /// the certificate structure in memory.
        /// </summary>
        [Symbol(2, "X509_getm_notBefore", true)]
        public static PtrFromPtrFunc GetNotBefore;
        [Symbol(2, "X509_getm_notAfter", true)]
        public static PtrFromPtrFunc GetNotAfter;
        [Symbol(2, "X509_get_subject_name")]
        public static PtrFromPtrFunc GetSubjectName;
        [Symbol(2, "X509_get_serialNumber")]
        public static PtrFromPtrFunc GetSerialNumber;
        [Symbol(2, "X509_gmtime_adj")]
        public static PtrIntToPtrFunc AdjustGmTime;
        [Symbol(2, "X509_set_issuer_name")]
        public static PtrPtrIntFunc SetIssuerName;
        [Symbol(2, "X509_set_pubkey")]
        public static PtrPtrIntFunc SetPubKey;
        [Symbol(2, "X509_set_version")]
        public static IntFromPtrIntFunc SetX509Version;
        [Symbol(2, "X509_sign")]
        public static ThreePtrIntFunc SignX509;
        [Symbol(2, "X509V3_set_ctx")]
        public static SixArgVoidFunc SetX509V3Ctx;
        [Symbol(2, "X509V3_EXT_conf_nid")]
        public static StringArgFunc ConfExtNid;
        [Symbol(2, "X509_EXTENSION_free")]
        public static FreeFunc FreeX509Extension;
        [Symbol(2, "d2i_PKCS8PrivateKey_bio")]
        public static CreateExtFunc ParsePkcs8PrivateKey;
        [Symbol(2, "PKCS8_PRIV_KEY_INFO_free")]
        public static FreeFunc FreePkcs8KeyInfo;
        [Symbol(2, "d2i_PKCS8_PRIV_KEY_INFO_bio")]
        public static PtrPtrToPtrFunc ParsePkcs8KeyInfo;
        [Symbol(2, "i2d_PKCS8PrivateKey_bio")]
        public static CreateExtensionFunc WritePkcs8PrivateKey;
        [Symbol(2, "i2d_PrivateKey_bio")]
        public static PtrPtrIntFunc WritePrivateKey;
        [Symbol(2, "i2d_X509_bio")]
        public static PtrPtrIntFunc WriteX509;
        [Symbol(2, "EVP_PKCS82PKEY")]
        public static PtrFromPtrFunc Pkcs8ToPkey;
        [Symbol(2, "EVP_PKEY_new")]
        public static CreateHandleFunc CreatePkey;
        [Symbol(2, "EVP_PKEY_free")]
        public static FreeFunc FreePkey;
        [Symbol(2, "EVP_PKEY_assign")]
        public static PtrIntPtrIntFunc AssignPkey;
        [Symbol(2, "EVP_PKEY_set1_RSA")]
        public static PtrPtrIntFunc SetPkeyRsa;
        [Symbol(2, "EVP_PKEY_get0")]
        public static PtrFromPtrFunc GetPkeyRsa;
        /// <summary>
        /// Only some libraries export this. When it is non-null, GetRsaKeyParts uses it instead of
        /// GetPkeyRsa followed by GetRsaKey.
        /// </summary>
        [Symbol(2, "EVP_PKEY_get_bn_param", true)]
        public static GetBnParamFunc GetPkeyBnParam;
        [Symbol(2, "EVP_sha256")]
        public static CreateHandleFunc Sha256Digest;
        [Symbol(2, "BIO_new")]
        public static PtrFromPtrFunc CreateBio;
        [Symbol(2, "BIO_free_all")]
        public static IntFromPtrFunc FreeBioChain;
        [Symbol(2, "BIO_test_flags")]
        public static IntFromPtrIntFunc TestBioFlags;
        [Symbol(2, "BIO_set_flags")]
        public static IntFromPtrIntFunc SetBioFlags;
        [Symbol(2, "BIO_clear_flags")]
        public static IntFromPtrIntFunc ClearBioFlags;
        [Symbol(2, "BIO_new_mem_buf")]
        public static PtrIntToPtrFunc CreateMemBio;
        [Symbol(2, "BIO_ctrl")]
        public static PtrIntIntPtrFunc BioCtrl;
        [Symbol(2, "BIO_s_mem")]
        public static CreateHandleFunc MemBioMethod;
        /// <summary>
        /// When BIO_get_data is absent, InitBioShims assigns offset-based managed code to
        /// GetBioData, SetBioData and SetBioInit, using the BIO10 field offsets.
        /// </summary>
        [Symbol(2, "BIO_get_data", true)]
        public static PtrFromPtrFunc GetBioData;
        [Symbol(2, "BIO_set_data", true)]
        public static PtrPtrVoidFunc SetBioData;
        [Symbol(2, "BIO_set_init", true)]
        public static SetIntFunc SetBioInit;
        /// <summary>
        /// When BIO_meth_new is absent, InitBioShims assigns CreateBioMethod10 and the four
        /// BIO_METHOD10 setters in its place. The read_ex and write_ex setters get no replacement.
        /// </summary>
        [Symbol(2, "BIO_meth_new", true)]
        public static CreateBioMethodFunc CreateBioMethod;
        [Symbol(2, "BIO_meth_set_write", true)]
        public static PtrPtrVoidFunc SetBioMethodWrite;
        [Symbol(2, "BIO_meth_set_read", true)]
        public static PtrPtrVoidFunc SetBioMethodRead;
        [Symbol(2, "BIO_meth_set_write_ex", true)]
        public static PtrPtrVoidFunc SetBioMethodWriteEx;
        [Symbol(2, "BIO_meth_set_read_ex", true)]
        public static PtrPtrVoidFunc SetBioMethodReadEx;
        [Symbol(2, "BIO_meth_set_destroy", true)]
        public static PtrPtrVoidFunc SetBioMethodDestroy;
        [Symbol(2, "BIO_meth_set_ctrl", true)]
        public static PtrPtrVoidFunc SetBioMethodCtrl;
        [Symbol(2, "ERR_get_error_line_data")]
        public static GetErrorLineFunc GetErrorLineData;
        [Symbol(2, "ERR_error_string_n")]
        public static ErrorStringFunc ErrorStringN;
        [Symbol(2, "BN_new")]
        public static CreateHandleFunc CreateBn;
        [Symbol(2, "BN_free")]
        public static FreeFunc FreeBn;
        [Symbol(2, "BN_value_one")]
        public static CreateHandleFunc BnValueOne;
        [Symbol(2, "BN_bin2bn")]
        public static BytesToBnFunc BnFromBytes;
        [Symbol(2, "BN_num_bits")]
        public static IntFromPtrFunc BnNumBits;
        [Symbol(2, "BN_bn2bin")]
        public static BytesFillFunc BnToBytes;
        [Symbol(2, "RSA_new")]
        public static CreateHandleFunc CreateRsa;
        [Symbol(2, "RSA_free")]
        public static FreeFunc FreeRsa;
        [Symbol(2, "RSA_check_key")]
        public static IntFromPtrFunc CheckRsaKey;
        /// <summary>
        /// These four optional RSA exports are assigned GetRsaKey10, SetRsaKey10, SetRsaFactors10
        /// and SetRsaCrtParams10 on the older path.
        /// </summary>
        [Symbol(2, "RSA_set0_key", true)]
        public static FourPtrIntFunc SetRsaKey;
        [Symbol(2, "RSA_get0_key", true)]
        public static GetThreePtrsFunc GetRsaKey;
        [Symbol(2, "RSA_set0_factors", true)]
        public static ThreePtrIntFunc SetRsaFactors;
        [Symbol(2, "RSA_set0_crt_params", true)]
        public static FourPtrIntFunc SetRsaCrtParams;
        [Symbol(2, "ASN1_INTEGER_set")]
        public static IntFromPtrIntFunc SetAsn1Integer;
        /// <summary>
        /// Both version exports are optional. Each takes a selector such as OPENSSL_VERSION (0) and
        /// returns a pointer to native text rather than a managed string.
        /// </summary>
        [Symbol(2, "SSLeay_version", true)]
        public static GetVersionFunc SslEayVersion;
        [Symbol(2, "OpenSSL_version", true)]
        public static GetVersionFunc OpenSslVersion;

        /// <summary>
        /// BIO flag bits. BIO_FLAGS_RWS is READ | WRITE | IO_SPECIAL = 1 | 2 | 4 = 7, and
        /// ShouldRetry tests BIO_FLAGS_SHOULD_RETRY (8) through TestBioFlags.
        /// </summary>
        public const int BIO_FLAGS_READ = 1;
        public const int BIO_FLAGS_WRITE = 2;
        public const int BIO_FLAGS_IO_SPECIAL = 4;

        public const int BIO_FLAGS_RWS = 7;

        public const int BIO_FLAGS_SHOULD_RETRY = 8;

        public const int BIO_CTRL_INFO = 3;
        public const int BIO_CTRL_PUSH = 6;
        public const int BIO_CTRL_POP = 7;
        public const int BIO_CTRL_FLUSH = 11;
        public const int BIO_CTRL_WPENDING = 13;
        public const int BIO_CTRL_DGRAM_QUERY_MTU = 40;
        public const int BIO_CTRL_DGRAM_GET_FALLBACK_MTU = 47;
        public const int BIO_CTRL_DGRAM_GET_MTU = 41;
        public const int BIO_CTRL_DGRAM_SET_MTU = 42;
        public const int BIO_CTRL_DGRAM_MTU_EXCEEDED = 43;
        public const int BIO_CTRL_DGRAM_SET_PEER = 44;
        public const int BIO_CTRL_DGRAM_GET_PEER = 46;
        public const int BIO_CTRL_DGRAM_SET_NEXT_TIMEOUT = 45;
        public const int BIO_CTRL_DGRAM_GET_MTU_OVERHEAD = 49;
        public const int BIO_CTRL_DGRAM_SET_PEEK_MODE = 71;

        /// <summary>
        /// Layout-dependent values filled by the static constructor and InitBioShims.
        /// DtlsServerInitialState is 0 on the newer path and 0x2130 on the older one. CertOffset
        /// comes from whichever X509_STORE_CTX mirror matches that path.
        /// </summary>
        private static int BioInitOffset;
        private static int BioPtrOffset;
        private static int CertOffset;
        private static int DtlsServerInitialState;

        /// <summary>
        /// The dynamic-loader entry points resolve libdl.so.2 on first call. If that library is
        /// missing, the first call throws, and the static constructor logs and rethrows the
        /// exception.
        /// </summary>
        [DllImport(LibDl, EntryPoint = "dlopen", CharSet = CharSet.Ansi)]
        private static extern nint DlOpen(string fileName, int flags);

        [DllImport(LibDl, EntryPoint = "dlsym", CharSet = CharSet.Ansi)]
        private static extern nint DlSym(nint handle, string symbol);

        [DllImport(LibDl, EntryPoint = "dlclose")]
        private static extern void DlClose(nint handle);

        /// <summary>
        /// Older-library form of SetContextOptions: it sends SSL_CTRL_OPTIONS through ContextCtrl
        /// with a zero pointer argument. On a 64-bit process ToInt32 throws OverflowException if
        /// the returned value does not fit in an int.
        /// </summary>
        public static int SetContextOptions10(nint ctx, int value) => ContextCtrl(ctx, SSL_CTRL_OPTIONS, value, System.IntPtr.Zero).ToInt32();
        /// <summary>
        /// The mode and session-cache setters go through the same ctrl entry point, each narrowing
        /// the native result with ToInt32 in the same way.
        /// </summary>
        public static int SetContextMode(nint ctx, int value) => ContextCtrl(ctx, SSL_CTRL_MODE, value, System.IntPtr.Zero).ToInt32();
        public static int SetSessionCacheMode(nint ctx, int value) => ContextCtrl(ctx, SSL_CTRL_SET_SESS_CACHE_MODE, value, System.IntPtr.Zero).ToInt32();
        /// <summary>
        /// True when the retry bit (8) is set on the BIO. That bit marks the last I/O as something
        /// to attempt again rather than a hard failure.
        /// </summary>
        public static bool ShouldRetry(nint bio) => TestBioFlags(bio, BIO_FLAGS_SHOULD_RETRY) != 0;
        public static int GetStateCode(nint ssl) => SslState(ssl);
        /// <summary>
        /// Older-library readiness tests built on GetStateCode. Finished means the state equals 3
        /// (SSL_ST_OK); in-init means any bit of 0x3000 is set. So a state of 0x2130 is in-init,
        /// because 0x2130 &amp; 0x3000 = 0x2000, and a state of 3 is finished.
        /// </summary>
        public static bool IsInitFinished10(nint ssl) => GetStateCode(ssl) == 3;
        public static bool IsInInit10(nint ssl) => (GetStateCode(ssl) & SSL_ST_INIT) != 0;
        /// <summary>
        /// True when the connection sits in the state recorded for a fresh DTLS server: 0 on the
        /// newer path and SSL3_ST_SW_SRVR_HELLO_A (0x2130) on the older one.
        /// </summary>
        public static bool IsDtlsServerInitialState(nint ssl) => GetStateCode(ssl) == DtlsServerInitialState;
        /// <summary>
        /// Sends DTLS_CTRL_LISTEN (75) through SslCtrl. The result is widened to long and then cast
        /// to int, which in an unchecked context keeps the low 32 bits instead of throwing as
        /// ToInt32 would.
        /// </summary>
        public static int DtlsListen10(nint ssl) => (int)SslCtrl(ssl, DTLS_CTRL_LISTEN, 0, System.IntPtr.Zero).ToInt64();
        /// <summary>
        /// Read-ahead is switched by command 41 with 1 or 0 as the value. The ctrl result is
        /// discarded.
        /// </summary>
        public static void SetReadAhead(nint ssl, bool enabled) => SslCtrl(ssl, SSL_CTRL_SET_READ_AHEAD, enabled ? 1 : 0, System.IntPtr.Zero);
        /// <summary>
        /// Stores the pointer later handed to the message callback, using command 16. The value
        /// argument is unused and passed as 0.
        /// </summary>
        public static void SetMsgCallbackArg(nint ssl, nint data) => SslCtrl(ssl, SSL_CTRL_SET_MSG_CALLBACK_ARG, 0, data);
        /// <summary>
        /// Bridges a native callback into managed code. handle must be the IntPtr form of a
        /// still-allocated GCHandle whose target is a CallbackState. The state's Callback runs with
        /// the state's State object, and its int is returned to native code unchanged. A zero
        /// handle makes FromIntPtr throw, and any other target type fails the cast.
        /// </summary>
        private static int DispatchCallback(nint ssl, int where, int ret, nint handle)
        {
            CallbackState state = (CallbackState)GCHandle.FromIntPtr(handle).Target;
            return state.Callback(ssl, where, ret, state.State);
        }
        /// <summary>
        /// Opens a shared library with flags 257 and returns the handle, which is zero when dlopen
        /// fails.
        /// </summary>
        private static nint OpenLibrary(string name) => DlOpen(name, RtldLazy | RtldGlobal);

        //
        // Symbol lookup, and attempted replacement for OpenSSL 1.1.x
        //
        private static void LoadSymbols()
        {
            // Stops at the first pair TryLoadLibraryPair accepts. If that pair lacks any of the
            // eight required delegates, the method throws instead of moving on to the next pair.
            // Running out of pairs also throws.
            foreach (string[] names in LibraryNames) {
                if (TryLoadLibraryPair(names[0], names[1])) {
                    if (!(FreeBioChain != null && ClearSsl != null && SetContextVerify != null && FreeX509 != null && GetStoreCurrentCert != null && GetPeerCertificate != null && UseContextPrivateKeyAsn1 != null && ParseX509 != null)) throw new Exception("Missing symbols");
                    return;
                }
            }
            throw new Exception("Failed to attach to OpenSSL libraries");
        }

        private static void InitBioShims()
        {
            // Offsets come from the BIO10 mirror. On a 64-bit process init lands at 24, after
            // method, callback and cb_arg. ptr lands at 48: the five ints end at 44, which is
            // padded up to pointer alignment.
            BioInitOffset = Marshal.OffsetOf<BIO10>("init").ToInt32();
            BioPtrOffset = Marshal.OffsetOf<BIO10>("ptr").ToInt32();
            // A missing BIO_meth_new means the older BIO API, so all four method setters switch to
            // the BIO_METHOD10 versions. SetBioMethodReadEx and SetBioMethodWriteEx keep whatever
            // was loaded, which may be null.
            if (CreateBioMethod == null) {
                CreateBioMethod = CreateBioMethod10;
                SetBioMethodWrite = SetBioMethod10Write;
                SetBioMethodRead = SetBioMethod10Read;
                SetBioMethodCtrl = SetBioMethod10Ctrl;
                SetBioMethodDestroy = SetBioMethod10Destroy;
            }
            // Without BIO_get_data, the BIO data pointer and init flag are read and written
            // directly at the offsets computed above.
            if (GetBioData == null) {
                GetBioData = GetBioPtr;
                SetBioData = SetBioPtr;
                SetBioInit = SetBioInitValue;
            }
        }

        /// <summary>
        /// These three helpers access the BIO10 ptr and init fields in place, so bio must point to
        /// a structure with the BIO10 layout.
        /// </summary>
        private static nint GetBioPtr(nint bio) => Marshal.ReadIntPtr(bio, BioPtrOffset);

        private static void SetBioPtr(nint bio, nint value) => Marshal.WriteIntPtr(System.IntPtr.Add(bio, BioPtrOffset), value);

        private static void SetBioInitValue(nint bio, int value) => Marshal.WriteInt32(System.IntPtr.Add(bio, BioInitOffset), value);

        /// <summary>
        /// Builds an older-style BIO method table in unmanaged memory. The block is sized from
        /// BIO_METHOD10 and zero-filled by marshalling a default instance. The type and an ANSI
        /// copy of name are then written into it. Neither the block nor the name copy is released
        /// here, so the returned pointer owns both.
        /// </summary>
        private static nint CreateBioMethod10(int type, string name)
        {
            nint method = Marshal.AllocHGlobal(Marshal.SizeOf<BIO_METHOD10>());
            Marshal.StructureToPtr<BIO_METHOD10>(new BIO_METHOD10(), method, false);
            // Offsets are looked up by field name. On a 64-bit process type is at 0, followed by
            // four bytes of padding, and name is at 8.
            Marshal.WriteInt32(System.IntPtr.Add(method, Marshal.OffsetOf(typeof(BIO_METHOD10), "type").ToInt32()), type);
            Marshal.WriteIntPtr(System.IntPtr.Add(method, Marshal.OffsetOf(typeof(BIO_METHOD10), "name").ToInt32()), Marshal.StringToHGlobalAnsi(name));
            return method;
        }

        private static void SetBioMethod10Write(nint method, nint function) => SetBioMethod10Field(method, "bwrite", function);

        private static void SetBioMethod10Read(nint method, nint function) => SetBioMethod10Field(method, "bread", function);

        private static void SetBioMethod10Ctrl(nint method, nint function) => SetBioMethod10Field(method, "ctrl", function);

        private static void SetBioMethod10Destroy(nint method, nint function) => SetBioMethod10Field(method, "destroy", function);

        /// <summary>
        /// Stores a native function pointer into the named slot. field must match a BIO_METHOD10
        /// field name, or Marshal.OffsetOf throws ArgumentException. In the 64-bit layout bwrite is
        /// at 16, bread at 24, ctrl at 48 and destroy at 64.
        /// </summary>
        private static void SetBioMethod10Field(nint method, string field, nint function)
        {
            Marshal.WriteIntPtr(System.IntPtr.Add(method, Marshal.OffsetOf(typeof(BIO_METHOD10), field).ToInt32()), function);
        }

        /// <summary>
        /// Reads the certificate pointer out of a native store context at CertOffset. On a 64-bit
        /// process that offset is 16 for the X509_STORE_CTX10 layout, because the int after ctx is
        /// padded, and 8 for X509_STORE_CTX11.
        /// </summary>
        public static nint GetStoreCtxCert(nint storeCtx) => Marshal.ReadIntPtr(System.IntPtr.Add(storeCtx, CertOffset));
        /// <summary>
        /// Validity accessors for the older path. They return the native time pointers held inside
        /// the certificate, not copies of the times.
        /// </summary>
        public static nint GetNotBefore10(nint ptr) => ReadValidity(ptr).notBefore;
        public static nint GetNotAfter10(nint ptr) => ReadValidity(ptr).notAfter;

        /// <summary>
        /// Follows three pointers, certificate to cert_info to validity, copying each level into a
        /// managed mirror. x509 and each nested pointer must be valid, since nothing here checks
        /// them.
        /// </summary>
        private static X509_VAL ReadValidity(nint x509)
        {
            X509 cert = new X509();
            Marshal.PtrToStructure<X509>(x509, cert);
            X509_CINF certInfo = new X509_CINF();
            Marshal.PtrToStructure<X509_CINF>(cert.cert_info, certInfo);
            X509_VAL validity = new X509_VAL();
            Marshal.PtrToStructure<X509_VAL>(certInfo.validity, validity);
            return validity;
        }

        /// <summary>
        /// Attaches an RSA key to pkey under NID 6 (rsaEncryption) and returns AssignPkey's result
        /// unchanged.
        /// </summary>
        public static int AssignRsaPkey(nint pkey, nint key) {
            return AssignPkey(pkey, (int)NID.rsaEncryption, key);
        }

        /// <summary>
        /// Fills the three out values either by name through GetPkeyBnParam or through GetPkeyRsa
        /// followed by GetRsaKey. The first branch ignores the per-call results and always returns
        /// 0. The second returns -1 with all three outputs zero when GetPkeyRsa yields zero, for
        /// example when pkey holds no RSA key. The GetRsaKey route returns pointers read from the
        /// key itself.
        /// </summary>
        public static int GetRsaKeyParts(nint pkey, out nint modulus, out nint exponent, out nint privateExponent) {
            if (GetPkeyBnParam != null) {
                GetPkeyBnParam(pkey, RsaModulusName, out modulus);
                GetPkeyBnParam(pkey, RsaExponentName, out exponent);
                GetPkeyBnParam(pkey, RsaPrivateExponentName, out privateExponent);
                
                return 0;
            }
            
            nint rsa = GetPkeyRsa(pkey);
            if (rsa == System.IntPtr.Zero) {
                modulus = System.IntPtr.Zero;
                exponent = System.IntPtr.Zero;
                privateExponent = System.IntPtr.Zero;
                return -1;
            } else {
                GetRsaKey(rsa, out modulus, out exponent, out privateExponent);
                return 0;
            }
        }

        /// <summary>
        /// Byte length of a big number, rounded up from its bit count: 2048 bits gives 256, 2049
        /// gives 257 and 0 gives 0. This is the buffer size BnToBytes needs.
        /// </summary>
        public static int GetRsaKeySizeBytes(nint bn) => (BnNumBits(bn) + 7) / 8;

        /// <summary>
        /// Older-path replacement for GetRsaKey: copies the native RSA into the RSA mirror and
        /// returns the n, e and d pointers found there.
        /// </summary>
        public static void GetRsaKey10(nint rsa, out nint n, out nint e, out nint d) {
            RSA fields = new RSA();
            Marshal.PtrToStructure<RSA>(rsa, fields);
            n = fields.n;
            e = fields.e;
            d = fields.d;
        }

        /// <summary>
        /// Older-path setters read the whole native RSA, replace the chosen pointer fields and
        /// write the structure back. fDeleteOld is false, so this method does not release the
        /// replaced pointers. The result is 1 whatever the inputs, including zero pointers.
        /// </summary>
        public static int SetRsaKey10(nint rsa, nint n, nint e, nint d) {
            RSA fields = new RSA();
            Marshal.PtrToStructure<RSA>(rsa, fields);
            fields.n = n;
            fields.e = e;
            fields.d = d;
            Marshal.StructureToPtr<RSA>(fields, rsa, false);
            return 1;
        }

        /// <summary>
        /// Same read-modify-write pattern for p and q. Every other field is written back with the
        /// value just read.
        /// </summary>
        public static int SetRsaFactors10(nint rsa, nint p, nint q) {
            RSA fields = new RSA();
            Marshal.PtrToStructure<RSA>(rsa, fields);
            fields.p = p;
            fields.q = q;
            Marshal.StructureToPtr<RSA>(fields, rsa, false);
            return 1;
        }

        /// <summary>
        /// Same pattern for the three CRT values dmp1, dmq1 and iqmp.
        /// </summary>
        public static int SetRsaCrtParams10(nint rsa, nint dmp1, nint dmq1, nint iqmp) {
            RSA fields = new RSA();
            Marshal.PtrToStructure<RSA>(rsa, fields);
            fields.dmp1 = dmp1;
            fields.dmq1 = dmq1;
            fields.iqmp = iqmp;
            Marshal.StructureToPtr<RSA>(fields, rsa, false);
            return 1;
        }

        /// <summary>
        /// Runs once, before the class is first used, and fixes the whole binding. Any exception is
        /// printed and rethrown, so it surfaces as a type-initialization failure and the class
        /// stays unusable for the rest of the process.
        /// </summary>
        static OpenSslLoader()
        {
            try {
                LoadSymbols();
                // The newer path needs all five of these exports. It passes a fixed option value
                // to InitOpenSsl, points SslState at SSL_get_state and clears the SSLv2 option
                // bit. It also takes CertOffset from the shorter X509_STORE_CTX11 layout.
                if (InitOpenSsl != null && TlsServerMethod != null && GetSslState != null && IsInInit != null && IsInitFinished != null) {
                    InitOpenSsl(2097154ul, System.IntPtr.Zero);
                    SslState = GetSslState;
                    SSL_OP_NO_SSLv2 = 0;
                    ProtocolLevel = 110;
                    // SSL_get1_peer_certificate is the marker for ProtocolLevel 300; without it
                    // the newer path stays at 110.
                    if (GetPeerCertificate1 != null) ProtocolLevel = 300;
                    CertOffset = Marshal.OffsetOf<X509_STORE_CTX11>("cert").ToInt32();
                    DtlsServerInitialState = 0;
                } else if (InitSslLibrary != null && LoadErrorStrings != null && LegacyServerMethod != null && SslState != null) {
                    InitSslLibrary();
                    LoadErrorStrings();
                    TlsServerMethod = LegacyServerMethod;
                    ProtocolLevel = 100;
                    IsInInit = IsInInit10;
                    IsInitFinished = IsInitFinished10;
                    SetContextOptions = SetContextOptions10;
                    CertOffset = Marshal.OffsetOf<X509_STORE_CTX10>("cert").ToInt32();
                    DtlsServerInitialState = SSL3_ST_SW_SRVR_HELLO_A;
                    GetNotBefore = GetNotBefore10;
                    GetNotAfter = GetNotAfter10;
                    GetRsaKey = GetRsaKey10;
                    SetRsaKey = SetRsaKey10;
                    SetRsaFactors = SetRsaFactors10;
                    SetRsaCrtParams = SetRsaCrtParams10;
                } else {
                    throw new Exception("Library initialization method not found");
                }
                // Only ProtocolLevel 300 reaches this call, which passes the variable name, value
                // "1" and 0. On that path InitOpenSsl has already run by this point.
                if (ProtocolLevel >= 300) DtlsSupport.SetEnv("OPENSSL_ENABLE_SHA1_SIGNATURES", "1", 0);
                // Runs last on both paths, because it checks the BIO exports loaded above to
                // decide whether to install the offset-based versions.
                InitBioShims();
            } catch (Exception ex) {
                Console.WriteLine("Caught exception initializing OpenSSL: {0}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Pairs a managed callback with its state object for DispatchCallback. The GCHandle
        /// pointing here must stay allocated for as long as native code can still call back.
        /// </summary>
        private class CallbackState {
            public CallbackStateFunc Callback;
            public object State;
        }

        /// <summary>
        /// Marks a delegate field with the native export name and whether that export may be
        /// absent. The constructor stores all three values exactly as given.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)]
        private class SymbolAttribute : Attribute {
            public int Level;
            public string FunctionName;
            public bool IsOptional;

            public SymbolAttribute(int level, string functionName, bool isOptional = false) {
                Level = level;
                FunctionName = functionName;
                IsOptional = isOptional;
            }
        }

        /// <summary>
        /// Managed mirror of the older BIO method table. The string field marshals as a pointer, so
        /// on a 64-bit process the table is 80 bytes, which is the size CreateBioMethod10
        /// allocates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BIO_METHOD10 {
            public int type;
            public string name;
            public nint bwrite;
            public nint bread;
            public nint bputs;
            public nint bgets;
            public nint ctrl;
            public nint create;
            public nint destroy;
            public nint callback_ctrl;
        }

        /// <summary>
        /// Only the offsets of init and ptr are taken from this mirror. The order and types of the
        /// fields before them must match the native structure, or the offset-based accessors touch
        /// the wrong bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BIO10 {
            public nint method;
            public TimerUpdateFunc callback;
            public nint cb_arg;
            public int init;
            public int shutdown;
            public int flags;
            public int retry_reason;
            public int num;
            public nint ptr;
            public nint next_bio;
            public nint prev_bio;
            public int references;
        }

        /// <summary>
        /// X509, X509_CINF and X509_VAL mirror just enough of the older certificate layout for
        /// ReadValidity to reach the validity pointers. Only cert_info and validity are followed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509 {
            public nint cert_info;
            public nint sig_alg;
            public nint signature;
            public int valid;
            public int references;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class X509_CINF {
            public nint version;
            public nint serialNumber;
            public nint signature;
            public nint issuer;
            public nint validity;
            public nint subject;
            public nint key;
            public nint issuerUID;
            public nint subjectUID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class X509_VAL {
            public nint notBefore;
            public nint notAfter;
        }

        /// <summary>
        /// The two store-context mirrors differ by the int current_method, which is what moves cert
        /// and so sets CertOffset through Marshal.OffsetOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class X509_STORE_CTX10 {
            public nint ctx;
            public int current_method;
            public nint cert;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class X509_STORE_CTX11 {
            public nint ctx;
            public nint cert;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class X509V3_CTX {
            public int flags;
            public nint issuer_cert;
            public nint subject_cert;
            public nint subject_req;
            public nint crl;
            public nint db_meth;
            public nint db;
        }

        /// <summary>
        /// Mirror of the older RSA structure used by the RSA helpers ending in 10. PtrToStructure
        /// and StructureToPtr copy all twelve fields, so the whole layout up to iqmp must match the
        /// native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class RSA {
            public int pad;
            public nint version;
            public nint meth;
            public nint engine;
            public nint n;
            public nint e;
            public nint d;
            public nint p;
            public nint q;
            public nint dmp1;
            public nint dmq1;
            public nint iqmp;
        }

        /// <summary>
        /// NID numbers passed to native calls as int; AssignRsaPkey uses rsaEncryption (6).
        /// </summary>
        public enum NID : int {
            rsaEncryption = 6,
            netscape_cert_type = 71,
            netscape_comment = 78,
            subject_key_identifier = 82,
            key_usage = 83,
            basic_constraints = 87,
        }

        /// <summary>
        /// Delegates handed to native code, such as VerifyCallback and CookieCallback, must stay
        /// referenced by the caller while native code can invoke them. The marshalled function
        /// pointer does not keep the delegate alive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int VerifyCallback(int preverify, nint storeCtx);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CookieCallback(nint ssl, nint cookie, ref int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int MsgCallback(nint buffer, int size, int flag, nint userData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint CreateHandleFunc();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint PtrFromPtrFunc(nint arg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int IntFromPtrFunc(nint arg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int IntFromPtrIntFunc(nint arg, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PtrPtrIntFunc(nint arg1, nint arg2);
        /// <summary>
        /// The byte array is passed as a pointer to its first element, so BnToBytes needs a buffer
        /// of at least GetRsaKeySizeBytes(bn) bytes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int BytesFillFunc(nint arg, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint PtrTripleFunc(nint arg1, nint arg2, nint arg3);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int FiveArgFunc(nint arg1, nint arg2, nint arg3, nint arg4, nint arg5);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void GetThreePtrsFunc(nint arg, out nint first, out nint second, out nint third);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ReadWriteFunc(nint arg, nint buffer, int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint ReadRefFunc(nint arg, ref nint data, int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SixArgVoidFunc(nint arg1, nint arg2, nint arg3, nint arg4, nint arg5, int flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void RegisterVerifyFunc(nint arg, int mode, VerifyCallback callback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetCertVerifyFunc(nint arg, VerifyFunc callback, nint userData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetCookieVerifyFunc(nint arg, VerifyCookieFunc callback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint CreateExtFunc(nint bio, nint key, MsgCallback callback, nint userData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint CreateBioMethodFunc(int type, string name);
        /// <summary>
        /// Reads length big-endian bytes into bn, or into a new number when bn is zero, and returns
        /// the resulting pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint BytesToBnFunc([MarshalAs(UnmanagedType.LPArray)] byte[] data, int length, nint bn);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogFunc(int arg1, int arg2, int arg3, [MarshalAs(UnmanagedType.LPStr)] string text, int arg4);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int GetBnParamFunc(nint pkey, string name, out nint bn);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SslTraceFunc(int writeP, int version, int contentType, nint buffer, nint length, nint ssl, nint arg);
        /// <summary>
        /// Not marked for unmanaged use, because only DispatchCallback calls it and
        /// DispatchCallback supplies the managed state object.
        /// </summary>
        public delegate int CallbackStateFunc(nint ssl, int where, int ret, object state);
        /// <summary>
        /// The native int result marshals to bool with the default four-byte rule, so any non-zero
        /// value reads as true.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool IsInitFunc(nint ssl);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint GetVersionFunc(int type);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallbackInfoFunc(nint arg1, int arg2, nint arg3, nint arg4, int arg5, long arg6, int arg7, ref nint arg8);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ExDataLookupFunc(nint arg1, nint arg2, nint arg3, ref nint arg4);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int GetIntFunc(nint arg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SetTimerFunc(nint arg, TimerUpdateFunc callback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool TimerCallback(nint ssl, TimerRefFunc callback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TimerUpdateFunc(nint arg1, int arg2, nint arg3, int arg4, long arg5, long arg6);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CopyFunc(nint arg1, nint arg2, int arg3);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PtrPtrFunc(nint arg1, nint arg2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint CallbackLookupFunc(nint arg1, int arg2, int arg3, nint arg4);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int VerifyFunc(nint storeCtx, nint arg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int VerifyCookieFunc(nint ssl, nint cookie, int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint TimerRefFunc(nint ssl, uint timer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ZeroArgIntFunc();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FreeFunc(nint arg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetIntFunc(nint arg, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint PtrIntToPtrFunc(nint arg, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint PtrPtrToPtrFunc(nint arg1, nint arg2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ThreePtrIntFunc(nint arg1, nint arg2, nint arg3);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int FourPtrIntFunc(nint arg1, nint arg2, nint arg3, nint arg4);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint FourPtrPtrFunc(nint arg1, nint arg2, nint arg3, nint arg4);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PtrIntPtrIntFunc(nint arg1, int value, nint arg2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int RefPtrIntFunc(nint arg, ref nint output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint StringArgFunc(nint arg1, nint arg2, int nid, string value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PtrPtrVoidFunc(nint arg1, nint arg2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int RegisterCallbackFunc(nint arg, int mode, VerifyCallback callback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetCookieCallbackFunc(nint arg, CookieCallback callback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate nint PtrIntIntPtrFunc(nint arg, int cmd, int larg, nint parg);
        /// <summary>
        /// Returns the next queued error code and reports file, line and data through out
        /// parameters. file and data come back as native pointers rather than managed strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int GetErrorLineFunc(out nint file, out int line, out nint data, ref int flags);
        /// <summary>
        /// Writes the text for error into buffer, limited to length characters. The StringBuilder
        /// needs at least that capacity before the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorStringFunc(int error, StringBuilder buffer, int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ReadBytesFunc(nint arg1, string arg2, int arg3, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, int arg4, int arg5, int arg6);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateExtensionFunc(nint bio, nint key, nint cipher, string password, int length, MsgCallback callback, nint userData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CryptoLockFunc(ulong options, nint settings);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int RegisterTraceFunc(nint ssl, SslTraceFunc callback);
    }
}
