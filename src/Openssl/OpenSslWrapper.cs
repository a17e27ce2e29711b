/*
 * Declares P/Invoke entry points into the native shim library. shim_connect returns an opaque
 * handle that the read, write, packet, protocol-version and disconnect calls take back. Standalone
 * helpers cover PKCS#12 creation, RSA key generation, certificate info, SSL version, compression
 * pack and unpack, and mum mappings. A DNS rewriter has its own context handle from create to
 * destroy, and a managed log callback is set with a level.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Openssl
{
    /// <summary>
    /// Several names are aliases that share a value: LOAD_ID_FAILED and ERR_CONNECT_CERT_ERROR are
    /// 0x4, PINNING_FAILED and ERR_CONNECT_CYA_ERROR are 0x5, AUTH_METHOD_DENIED is 0x8, and
    /// ERR_SUCCESS is 0. A switch can therefore hold only one case label per value, and ToString
    /// may print either name.
    /// </summary>
    [Flags]
    public enum SslErrorCode
    {
        NO_ERROR = 0x00,
        ERR_SUCCESS = NO_ERROR,
        ERR_CONNECT_CERT_ERROR = ERR_CONNECT_CLIENT_CERT_ERROR,
        ERR_CONNECT_CYA_ERROR = ERR_CONNECT_CA_CERT_ERROR,
        LOAD_ID_FAILED = ERR_CONNECT_CLIENT_CERT_ERROR,
        PINNING_FAILED = ERR_CONNECT_CA_CERT_ERROR,
        AUTH_METHOD_DENIED = ERR_CONNECT_SPA_ERROR,
        ERR_CONNECT_GENERIC_ERROR = 0x1,
        ERR_CONNECT_DECODE_ERROR = 0x2,
        ERR_CONNECT_SSL_ERROR = 0x3,
        ERR_CONNECT_CLIENT_CERT_ERROR = 0x4,
        ERR_CONNECT_CA_CERT_ERROR = 0x5,
        ERR_CONNECT_NAME_ERROR = 0x6,
        ERR_CONNECT_TIMEOUT_ERROR = 0x7,
        ERR_CONNECT_SPA_ERROR = 0x8
    }
    public static class OpenSslWrapper
    {
        /// <summary>
        /// Off is the same value as NoLog (-1), and Info is the same value as Level1 (1).
        /// </summary>
        public enum ShimLogLevel
        {
            NoLog = -1,
            Level1 = 1,
            Level2 = 2,
            Off = NoLog,
            Info = Level1
        }

        /// <summary>
        /// The same native library name that FIDO2Wrapper binds to.
        /// </summary>
        private const string DLLNAME = "shim";

        /// <summary>
        /// The returned IntPtr is the handle passed later to shim_read, shim_write,
        /// shim_read_packet, shim_get_protocol_version and shim_disconnect; the outcome of the
        /// connect attempt comes back through errorCode.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern IntPtr shim_connect(
            string hostname,
            string ip,
            int port,
            int timeout,
            bool tunnel,
            bool dtls,
            string clientP12,
            string caCertificate,
            string spaMode,
            string spaName,
            string spaKey,
            string clientVersion,
            out OpenSslError errorCode);

        [DllImport(DLLNAME)]
        public static extern void shim_disconnect(IntPtr handle);

        [DllImport(DLLNAME)]
        public static extern int shim_read(IntPtr handle, byte[] buf, int len, int timeout);

        /// <summary>
        /// The timeout default of 0 is supplied on the managed side whenever a caller omits it.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int shim_write(IntPtr handle, byte[] buf, int len, int timeout = 0);

        [DllImport(DLLNAME)]
        public static extern string shim_pkcs12_create(string clientCertificate, string clientPrivateKey);

        [DllImport(DLLNAME)]
        public static extern string shim_rsa_keygen(int keySize);

        [DllImport(DLLNAME)]
        public static extern string shim_get_certificate_info(
            string certificate, int infotype);

        /// <summary>
        /// StdCall is declared so the native side can invoke the delegate through a plain function
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);

        /// <summary>
        /// Only a function pointer crosses to native code, and it does not keep the delegate alive.
        /// The caller must hold a reference to the LogCallback instance for as long as the shim may
        /// log, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void set_log_callback(
            [MarshalAs(UnmanagedType.FunctionPtr)]
        LogCallback callbackPointer, ShimLogLevel logLevel);

        [DllImport(DLLNAME)]
        public static extern string shim_get_ssl_version();

        [DllImport(DLLNAME)]
        public static extern int shim_read_packet(IntPtr handle, byte[] buf, int len, int timeout);
        /// <summary>
        /// Input is read starting at offset inpos in inbuf, while output starts at the beginning of
        /// outbuf.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int shim_unpack(byte compressionAlgorithm, byte[] inbuf, int inpos, int inlen, byte[] outbuf, int outlen);
        /// <summary>
        /// The reverse offset layout: input starts at the beginning of inbuf, and output is written
        /// from offset outpos in outbuf.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int shim_pack(byte compressionAlgorithm, byte[] inbuf, int inlen, byte[] outbuf, int outpos, int outlen);

        [DllImport(DLLNAME)]
        public static extern void shim_log_device(string msg);
        [DllImport(DLLNAME)]
        public static extern int shim_get_protocol_version(IntPtr handle);
        [DllImport(DLLNAME)]
        public static extern int shim_mum_enable();

        [DllImport(DLLNAME)]
        public static extern int shim_mum_add_mapping(string ip);

        /// <summary>
        /// Takes no ip, unlike shim_mum_add_mapping.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int shim_mum_remove_mapping();

        // DNS Rewriter utility

        /* These functions are platform independent and do not really
           SUPPOSED to be here but we need to make them available in
           .net to be compatible with the Windows driver.
           In the future once we have some time, test and port as required.
         */

        [DllImport(DLLNAME)]
        public static extern IntPtr shim_dns_rewrite_create(
            string dns_servers, string search_domains);

        /// <summary>
        /// ctx is the handle from shim_dns_rewrite_create and is handed to shim_dns_rewrite_destroy
        /// afterwards; the packet is given as a buffer and a length.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, int pktlen);

        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, int pktlen);

        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_destroy(IntPtr ctx);
    }
}
