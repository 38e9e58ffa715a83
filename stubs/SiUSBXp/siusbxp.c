/* Stand-in for the USB driver DLL (SiUSBXp.dll / SiUSBXp3.dll), see the README. Its devices are the
 * entries of the setting SIUSBXP_DEVICES ("host:port;host:port", loopback only); a device's
 * product string is its entry, and opening it connects a TCP socket to it. Only the calls that the
 * C# code makes are here. */
#include <errno.h>
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* The numbers of the C# UsbStatus enum. */
enum { SUCCESS = 0x00, INVALID_HANDLE = 0x01, READ_ERROR = 0x02, WRITE_ERROR = 0x04, READ_TIMED_OUT = 0x0D, DEVICE_NOT_FOUND = 0xFF };

typedef struct { int fd; char entry[256]; } device_t;

static uint32_t read_timeout_ms = 1000, write_timeout_ms = 1000;

/* Copies entry number index of SIUSBXP_DEVICES into out; returns 0 when there is no such entry. */
static int device_entry(uint32_t index, char out[256])
{
    const char *p = getenv("SIUSBXP_DEVICES");
    for (uint32_t i = 0; p && *p; i++) {
        size_t len = strcspn(p, ";");
        if (i == index) {
            if (len == 0 || len > 255) return 0;
            memcpy(out, p, len);
            out[len] = 0;
            return 1;
        }
        p += len + (p[len] == ';');
    }
    return 0;
}

static int is_loopback(const struct sockaddr *a)
{
    if (a->sa_family == AF_INET)
        return (ntohl(((const struct sockaddr_in *)a)->sin_addr.s_addr) >> 24) == 127;
    return a->sa_family == AF_INET6 && IN6_IS_ADDR_LOOPBACK(&((const struct sockaddr_in6 *)a)->sin6_addr);
}

/* Connects to "host:port" when it names a loopback address; returns the socket or -1. */
static int connect_entry(const char *entry)
{
    char host[256];
    const char *colon = strrchr(entry, ':');
    if (!colon) return -1;
    size_t hlen = (size_t)(colon - entry);
    memcpy(host, entry, hlen);
    host[hlen] = 0;
    if (hlen > 1 && host[0] == '[' && host[hlen - 1] == ']') {
        memmove(host, host + 1, hlen - 2);
        host[hlen - 2] = 0;
    }
    struct addrinfo hints = { 0 }, *res, *ai;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, colon + 1, &hints, &res) != 0) return -1;
    int fd = -1;
    for (ai = res; ai && fd < 0; ai = ai->ai_next) {
        if (!is_loopback(ai->ai_addr)) continue;
        fd = socket(ai->ai_family, SOCK_STREAM, 0);
        if (fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(res);
    return fd;
}

int SI_GetNumDevices(uint32_t *num)
{
    char entry[256];
    uint32_t n = 0;
    while (device_entry(n, entry)) n++;
    *num = n;
    return SUCCESS;
}

int SI_GetProductString(uint32_t index, char *product, uint32_t option)
{
    (void)option;
    return device_entry(index, product) ? SUCCESS : DEVICE_NOT_FOUND;
}

int SI_Open(uint32_t index, void **handle)
{
    device_t *d = calloc(1, sizeof *d);
    if (!d || !device_entry(index, d->entry) || (d->fd = connect_entry(d->entry)) < 0) {
        free(d);
        *handle = NULL;
        return DEVICE_NOT_FOUND;
    }
    *handle = d;
    return SUCCESS;
}

int SI_Close(void *handle)
{
    device_t *d = handle;
    if (!d) return INVALID_HANDLE;
    close(d->fd);
    free(d);
    return SUCCESS;
}

/* Waits up to the read timeout; no bytes by then is a time-out, a closed peer is an error. */
int SI_Read(void *handle, uint8_t *buffer, uint32_t to_read, uint32_t *returned, void *overlapped)
{
    device_t *d = handle;
    (void)overlapped;
    *returned = 0;
    if (!d) return INVALID_HANDLE;
    struct pollfd p = { d->fd, POLLIN, 0 };
    int ready = poll(&p, 1, (int)read_timeout_ms);
    if (ready == 0 || (ready < 0 && errno == EINTR)) return READ_TIMED_OUT;
    ssize_t n = ready < 0 ? -1 : recv(d->fd, buffer, to_read, 0);
    if (n <= 0) return READ_ERROR;
    *returned = (uint32_t)n;
    return SUCCESS;
}

int SI_Write(void *handle, const uint8_t *buffer, uint32_t to_write, uint32_t *written, void *overlapped)
{
    device_t *d = handle;
    (void)overlapped;
    *written = 0;
    if (!d) return INVALID_HANDLE;
    while (*written < to_write) {
        ssize_t n = send(d->fd, buffer + *written, to_write - *written, MSG_NOSIGNAL);
        if (n <= 0) return WRITE_ERROR;
        *written += (uint32_t)n;
    }
    return SUCCESS;
}

int SI_SetTimeouts(uint32_t read_timeout, uint32_t write_timeout)
{
    read_timeout_ms = read_timeout;
    write_timeout_ms = write_timeout;
    return SUCCESS;
}

int SI_GetTimeouts(uint32_t *read_timeout, uint32_t *write_timeout)
{
    *read_timeout = read_timeout_ms;
    *write_timeout = write_timeout_ms;
    return SUCCESS;
}

int SI_GetDeviceProductString(void *handle, uint8_t *product, uint8_t *length, int convert_to_ascii)
{
    device_t *d = handle;
    (void)convert_to_ascii;
    if (!d) return INVALID_HANDLE;
    size_t len = strlen(d->entry);
    memcpy(product, d->entry, len);
    *length = (uint8_t)len;
    return SUCCESS;
}

/* Line settings, flushes and resets have nothing to do on a socket; they succeed on an open handle. */
static int on_open_handle(void *handle) { return handle ? SUCCESS : INVALID_HANDLE; }
int SI_FlushBuffers(void *handle, uint8_t transmit, uint8_t receive) { (void)transmit; (void)receive; return on_open_handle(handle); }
int SI_ResetDevice(void *handle) { return on_open_handle(handle); }
int SI_SetBaudRate(void *handle, uint32_t rate) { (void)rate; return on_open_handle(handle); }
int SI_SetLineControl(void *handle, uint16_t line_control) { (void)line_control; return on_open_handle(handle); }
int SI_SetFlowControl(void *handle, uint8_t cts, uint8_t rts, uint8_t dtr, uint8_t dsr, uint8_t dcd, int xon_xoff)
{
    (void)cts; (void)rts; (void)dtr; (void)dsr; (void)dcd; (void)xon_xoff;
    return on_open_handle(handle);
}
