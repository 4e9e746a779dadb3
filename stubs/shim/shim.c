/*
 * Stand-in for "shim", the product's native TLS library that ships beside the executable on
 * Windows and is not part of this repository. It holds only the calls that the tests reach
 * (003_Shared/src/Ssl/SslWrapper.cs): those made while the application starts, and the TLS
 * connection over TCP that SslSocket opens for the controller's REST calls (https), done with
 * OpenSSL. No SPA, tunnels, client certificates, source addresses or CRL checks. tests/Tests.csproj builds it as
 * libshim.so next to the tests.
 */
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/ssl.h>
#include <openssl/x509.h>

typedef void (*shim_log_callback)(const char *output);

static shim_log_callback log_callback;

/* The string belongs to OpenSSL; the caller copies it. */
const char *shim_get_ssl_version(void)
{
    return OpenSSL_version(OPENSSL_VERSION);
}

/* Multi-user mode needs WinpkFilter.dll, which no machine but Windows has: NO_DLL. */
int shim_mum_enable(void)
{
    return -2;
}

void shim_set_log_callback(shim_log_callback callback, int level)
{
    log_callback = callback;
}

/* SslWrapper.ConnectArgs as the runtime marshals it: strings as char *, bools as 4-byte BOOL. */
struct connect_args {
    const char *id, *hostname, *ip;
    int port, timeout;
    int tunnel, dtls, quic, no_crl;
    const char *p12, *ca, *realip, *client_version, *connection_brokers;
};

struct spa_args {
    const char *mode, *name, *key;
};

/* VpnDriverError: a VpnErrorCode and 512 chars of text, packed. */
#pragma pack(push, 1)
struct driver_error {
    int code;
    char text[512];
};
#pragma pack(pop)

enum { GENERIC_ERROR = 1, SSL_ERROR = 3, BAD_SERVER_CERTIFICATE = 5, BAD_CA_CERTIFICATE = 6,
    SERVER_NAME_ERROR = 7, TIMEOUT_ERROR = 8, SPA_ERROR = 9 };

/* A connection is freed once it is disconnected and no read or write is using it. */
struct connection {
    int fd;
    SSL *ssl;
    int users, closed;
    struct driver_error error;
};

/* A handle is a slot number plus one; zero means failure. */
static struct connection *connections[64];
static pthread_mutex_t connections_lock = PTHREAD_MUTEX_INITIALIZER;

static void set_error(struct driver_error *error, int code, const char *text)
{
    error->code = code;
    snprintf(error->text, sizeof error->text, "%s", text);
}

static void set_ssl_error(struct driver_error *error, int code)
{
    error->code = code;
    ERR_error_string_n(ERR_get_error(), error->text, sizeof error->text);
}

/* The timeouts the callers pass are in seconds. */
static void set_timeout(int fd, int seconds)
{
    struct timeval limit = { .tv_sec = seconds };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &limit, sizeof limit);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &limit, sizeof limit);
}

static int open_socket(struct connection *c, const struct connect_args *args)
{
    char port[8];
    struct addrinfo hints = { .ai_flags = AI_NUMERICHOST, .ai_socktype = SOCK_STREAM }, *address;
    snprintf(port, sizeof port, "%d", args->port);
    if (!args->ip || getaddrinfo(args->ip, port, &hints, &address) != 0) {
        set_error(&c->error, GENERIC_ERROR, "no IP address to connect to");
        return 0;
    }
    c->fd = socket(address->ai_family, SOCK_STREAM, 0);
    if (c->fd >= 0)
        set_timeout(c->fd, args->timeout);
    int connected = c->fd >= 0 && connect(c->fd, address->ai_addr, address->ai_addrlen) == 0;
    int cause = errno;
    freeaddrinfo(address);
    if (!connected)
        set_error(&c->error, cause == EINPROGRESS || cause == EAGAIN ? TIMEOUT_ERROR : GENERIC_ERROR, strerror(cause));
    return connected;
}

/* The CA comes as the controller hands it out and CertificateExtensions reads it: base64 DER. */
static X509 *read_ca(const char *base64)
{
    size_t length = strlen(base64);
    unsigned char *der = malloc(length + 1);
    const unsigned char *next = der;
    int size = EVP_DecodeBlock(der, (const unsigned char *)base64, (int)length);
    X509 *ca = size > 0 ? d2i_X509(NULL, &next, size) : NULL;
    free(der);
    return ca;
}

/*
 * A server the given CA does not vouch for is reported as a bad CA: ControllerLoginApi then tries
 * the controller's next CA. Names and validity dates are the server certificate's own faults.
 */
static int verify_error_code(long result)
{
    switch (result) {
    case X509_V_ERR_HOSTNAME_MISMATCH:
    case X509_V_ERR_IP_ADDRESS_MISMATCH:
        return SERVER_NAME_ERROR;
    case X509_V_ERR_CERT_NOT_YET_VALID:
    case X509_V_ERR_CERT_HAS_EXPIRED:
        return BAD_SERVER_CERTIFICATE;
    default:
        return BAD_CA_CERTIFICATE;
    }
}

/* A timeout leaves the socket wanting more; the callers treat it as a failure like any other. */
static void record_io_error(struct connection *c, int result)
{
    switch (SSL_get_error(c->ssl, result)) {
    case SSL_ERROR_ZERO_RETURN:
        set_error(&c->error, GENERIC_ERROR, "the server closed the connection");
        break;
    case SSL_ERROR_WANT_READ:
    case SSL_ERROR_WANT_WRITE:
        set_error(&c->error, TIMEOUT_ERROR, "timed out");
        break;
    case SSL_ERROR_SYSCALL:
        set_error(&c->error, GENERIC_ERROR, errno ? strerror(errno) : "the connection broke");
        break;
    default:
        set_ssl_error(&c->error, SSL_ERROR);
    }
}

static int start_tls(struct connection *c, const struct connect_args *args)
{
    SSL_CTX *context = SSL_CTX_new(TLS_client_method());
    const char *name = args->hostname && *args->hostname ? args->hostname : args->ip;
    c->ssl = SSL_new(context);
    SSL_CTX_free(context);
    SSL_set_fd(c->ssl, c->fd);
    if (args->hostname && *args->hostname)
        SSL_set_tlsext_host_name(c->ssl, args->hostname);
    /*
     * Without a CA the server is taken unchecked: the caller passes none only while it fetches
     * the controller's CA, which it does not know yet (ControllerCoreApi.GetCaCertificateAsync);
     * ControllerLoginApi then checks that CA against the fingerprint in the profile link and
     * connects again with it.
     */
    if (args->ca) {
        X509 *ca = read_ca(args->ca);
        if (!ca) {
            set_error(&c->error, BAD_CA_CERTIFICATE, "the CA certificate is no base64 DER certificate");
            return 0;
        }
        X509_STORE *store = X509_STORE_new();
        X509_STORE_add_cert(store, ca);
        X509_free(ca);
        SSL_set0_verify_cert_store(c->ssl, store);
        SSL_set_verify(c->ssl, SSL_VERIFY_PEER, NULL);
        SSL_set1_host(c->ssl, name);
    }
    int result = SSL_connect(c->ssl);
    if (result == 1)
        return 1;
    long verified = SSL_get_verify_result(c->ssl);
    if (verified != X509_V_OK)
        set_error(&c->error, verify_error_code(verified), X509_verify_cert_error_string(verified));
    else
        record_io_error(c, result);
    return 0;
}

static void close_connection(struct connection *c)
{
    if (c->ssl && SSL_is_init_finished(c->ssl))
        SSL_shutdown(c->ssl);
    SSL_free(c->ssl);
    if (c->fd >= 0)
        close(c->fd);
    free(c);
}

uint32_t shim_connect(const struct connect_args *args, const struct spa_args *spa, struct driver_error *error)
{
    memset(error, 0, sizeof *error);
    if (spa->name || spa->key) {
        set_error(error, SPA_ERROR, "the shim stand-in has no SPA");
        return 0;
    }
    if (args->tunnel || args->dtls || args->quic || (args->p12 && *args->p12) || args->realip) {
        set_error(error, GENERIC_ERROR, "the shim stand-in has only TLS over TCP, without client certificate or source address");
        return 0;
    }
    ERR_clear_error();
    errno = 0;
    struct connection *c = calloc(1, sizeof *c);
    c->fd = -1;
    uint32_t handle = 0;
    if (open_socket(c, args) && start_tls(c, args)) {
        pthread_mutex_lock(&connections_lock);
        while (handle < 64 && connections[handle])
            handle++;
        if (handle < 64)
            connections[handle++] = c;
        else
            handle = 0;
        pthread_mutex_unlock(&connections_lock);
        if (!handle)
            set_error(&c->error, GENERIC_ERROR, "too many connections");
    }
    if (!handle) {
        *error = c->error;
        close_connection(c);
    }
    return handle;
}

static struct connection *use_connection(uint32_t handle)
{
    pthread_mutex_lock(&connections_lock);
    struct connection *c = handle >= 1 && handle <= 64 ? connections[handle - 1] : NULL;
    if (c)
        c->users++;
    pthread_mutex_unlock(&connections_lock);
    return c;
}

static int release_connection(struct connection *c, int result)
{
    pthread_mutex_lock(&connections_lock);
    int unused = --c->users == 0 && c->closed;
    pthread_mutex_unlock(&connections_lock);
    if (unused)
        close_connection(c);
    return result;
}

int shim_read(uint32_t handle, char *buf, int len, int timeout)
{
    struct connection *c = use_connection(handle);
    if (!c)
        return -1;
    ERR_clear_error();
    errno = 0;
    set_timeout(c->fd, timeout);
    int count = SSL_read(c->ssl, buf, len);
    if (count <= 0)
        record_io_error(c, count);
    return release_connection(c, count);
}

int shim_write(uint32_t handle, const char *buf, int len, int timeout)
{
    struct connection *c = use_connection(handle);
    if (!c)
        return -1;
    ERR_clear_error();
    errno = 0;
    set_timeout(c->fd, timeout);
    int count = SSL_write(c->ssl, buf, len);
    if (count <= 0)
        record_io_error(c, count);
    return release_connection(c, count);
}

void shim_get_last_error(uint32_t handle, struct driver_error *error)
{
    struct connection *c = use_connection(handle);
    if (!c) {
        set_error(error, GENERIC_ERROR, "no such connection");
        return;
    }
    *error = c->error;
    release_connection(c, 0);
}

/* A read or write still under way is woken and frees the connection when it ends. */
void shim_disconnect(uint32_t handle)
{
    struct connection *c = NULL;
    int unused = 0;
    pthread_mutex_lock(&connections_lock);
    if (handle >= 1 && handle <= 64 && (c = connections[handle - 1])) {
        connections[handle - 1] = NULL;
        c->closed = 1;
        unused = c->users == 0;
    }
    pthread_mutex_unlock(&connections_lock);
    if (unused)
        close_connection(c);
    else if (c)
        shutdown(c->fd, SHUT_RDWR);
}
