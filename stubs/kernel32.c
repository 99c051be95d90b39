/*
 * Stand-in for Windows' kernel32 serial port calls, for running SolreVan under Mono on Linux.
 * Mono loads it as libkernel32.so for Win32Com's "kernel32" import. It does the calls that
 * Win32Com declares, and nothing more, over POSIX termios:
 *   CreateFile("COMn" or "\\.\COMn") opens the entry COMn of the folder named by the environment
 *   variable COMPORTS (the current folder when unset), in raw mode and for this handle alone; the
 *   entry may be a link to a real tty or to one end of a socat pty pair.
 * A failing call leaves the Win32 error code in errno, where Mono's SetLastError reads it.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <termios.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_WRITE_FAULT 29
#define ERROR_READ_FAULT 30
#define ERROR_INVALID_PARAMETER 87
#define MAXDWORD 0xffffffffu
#define MAX_HANDLES 1024

typedef struct {
    int32_t DCBlength;
    int32_t BaudRate;
    uint32_t Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct {
    uint32_t ReadIntervalTimeout;
    uint32_t ReadTotalTimeoutMultiplier;
    uint32_t ReadTotalTimeoutConstant;
    uint32_t WriteTotalTimeoutMultiplier;
    uint32_t WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

static COMMTIMEOUTS timeouts[MAX_HANDLES];

static const struct { int32_t rate; speed_t speed; } rates[] = {
    {110, B110}, {300, B300}, {600, B600}, {1200, B1200}, {2400, B2400}, {4800, B4800},
    {9600, B9600}, {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200},
    {230400, B230400}, {460800, B460800}, {921600, B921600}
};
#define RATE_COUNT (sizeof(rates) / sizeof(rates[0]))

static int fail(int code)
{
    errno = code;
    return 0;
}

/* The handle is the file descriptor; only descriptors that this file opened are taken. */
static int handle_fd(intptr_t h)
{
    if (h <= 0 || h >= MAX_HANDLES || fcntl((int)h, F_GETFD) < 0) {
        errno = ERROR_INVALID_HANDLE;
        return -1;
    }
    return (int)h;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t creation, uint32_t flags, void *template_file)
{
    char path[PATH_MAX];
    const char *dir = getenv("COMPORTS");
    struct termios tio;
    int fd;

    if (strncmp(name, "\\\\.\\", 4) == 0)
        name += 4;
    snprintf(path, sizeof(path), "%s/%s", dir && *dir ? dir : ".", name);
    fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0) {
        errno = (errno == ENOENT || errno == ENOTDIR) ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
        return -1;
    }
    /* Share mode 0: a port held by another handle is refused, as Windows does */
    if (fd >= MAX_HANDLES || flock(fd, LOCK_EX | LOCK_NB) < 0) {
        close(fd);
        errno = ERROR_ACCESS_DENIED;
        return -1;
    }
    /* O_NONBLOCK only kept the open from waiting for carrier; writes block until sent */
    fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
    if (tcgetattr(fd, &tio) == 0) {
        cfmakeraw(&tio);
        tio.c_cflag |= CLOCAL | CREAD;
        tcsetattr(fd, TCSANOW, &tio);
    }
    memset(&timeouts[fd], 0, sizeof(COMMTIMEOUTS));
    return fd;
}

int CloseHandle(intptr_t h)
{
    int fd = handle_fd(h);
    if (fd < 0 || close(fd) < 0)
        return fail(ERROR_INVALID_HANDLE);
    return 1;
}

/* Waits for the first byte as the time-outs ask: not at all when ReadIntervalTimeout is MAXDWORD
   and both totals are 0, for the total time-out when one is set, else until a byte comes. Then
   it returns what is queued, up to n bytes. */
int ReadFile(intptr_t h, uint8_t *buf, uint32_t n, uint32_t *read_count, void *overlapped)
{
    int fd = handle_fd(h);
    COMMTIMEOUTS *t;
    struct pollfd p;
    int wait, got;
    ssize_t r;

    *read_count = 0;
    if (fd < 0)
        return 0;
    t = &timeouts[fd];
    if (t->ReadIntervalTimeout == MAXDWORD && t->ReadTotalTimeoutMultiplier == 0 &&
        t->ReadTotalTimeoutConstant == 0)
        wait = 0;
    else if (t->ReadTotalTimeoutMultiplier != 0 || t->ReadTotalTimeoutConstant != 0)
        wait = (int)(t->ReadTotalTimeoutConstant + t->ReadTotalTimeoutMultiplier * n);
    else
        wait = -1;
    p.fd = fd;
    p.events = POLLIN;
    do
        got = poll(&p, 1, wait);
    while (got < 0 && errno == EINTR);
    if (got < 0)
        return fail(ERROR_READ_FAULT);
    if (got == 0 || n == 0)
        return 1;
    do
        r = read(fd, buf, n);
    while (r < 0 && errno == EINTR);
    if (r < 0 || (r == 0 && (p.revents & POLLHUP)))
        return fail(ERROR_READ_FAULT);
    *read_count = (uint32_t)r;
    return 1;
}

int WriteFile(intptr_t h, const uint8_t *buf, uint32_t n, uint32_t *written, void *overlapped)
{
    int fd = handle_fd(h);
    ssize_t r;

    *written = 0;
    if (fd < 0)
        return 0;
    while (*written < n) {
        r = write(fd, buf + *written, n - *written);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0)
            return fail(ERROR_WRITE_FAULT);
        *written += (uint32_t)r;
    }
    return 1;
}

/* ByteSize 5 to 8, and Parity 0 none, 1 odd, 2 even, 3 mark, 4 space */
static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
static const tcflag_t parities[] = {0, PARENB | PARODD, PARENB, PARENB | CMSPAR | PARODD,
                                    PARENB | CMSPAR};

/* The descriptor of a handle, with its termios read; -1 when either fails */
static int handle_termios(intptr_t h, struct termios *tio)
{
    int fd = handle_fd(h);
    if (fd >= 0 && tcgetattr(fd, tio) < 0) {
        errno = ERROR_INVALID_HANDLE;
        return -1;
    }
    return fd;
}

int GetCommState(intptr_t h, DCB *dcb)
{
    struct termios tio;
    size_t i;

    if (handle_termios(h, &tio) < 0)
        return 0;
    dcb->DCBlength = sizeof(DCB);
    dcb->BaudRate = 0;
    for (i = 0; i < RATE_COUNT; i++)
        if (rates[i].speed == cfgetospeed(&tio))
            dcb->BaudRate = rates[i].rate;
    for (i = 0; i < 4; i++)
        if (sizes[i] == (tio.c_cflag & CSIZE))
            dcb->ByteSize = (uint8_t)(5 + i);
    dcb->Parity = 0;
    for (i = 0; i < 5; i++)
        if (parities[i] == (tio.c_cflag & (PARENB | PARODD | CMSPAR)))
            dcb->Parity = (uint8_t)i;
    dcb->StopBits = (tio.c_cflag & CSTOPB) ? 2 : 0;
    return 1;
}

int SetCommState(intptr_t h, DCB *dcb)
{
    struct termios tio;
    int fd = handle_termios(h, &tio);
    size_t i;

    if (fd < 0)
        return 0;
    for (i = 0; i < RATE_COUNT && rates[i].rate != dcb->BaudRate; i++)
        ;
    /* termios has no one and a half stop bits */
    if (i == RATE_COUNT || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 ||
        dcb->StopBits == 1 || dcb->StopBits > 2)
        return fail(ERROR_INVALID_PARAMETER);
    cfsetispeed(&tio, rates[i].speed);
    cfsetospeed(&tio, rates[i].speed);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
    tio.c_cflag |= sizes[dcb->ByteSize - 5] | parities[dcb->Parity];
    if (dcb->StopBits == 2)
        tio.c_cflag |= CSTOPB;
    if (tcsetattr(fd, TCSANOW, &tio) < 0)
        return fail(ERROR_INVALID_PARAMETER);
    return 1;
}

int GetCommTimeouts(intptr_t h, COMMTIMEOUTS *t)
{
    int fd = handle_fd(h);
    if (fd < 0)
        return 0;
    *t = timeouts[fd];
    return 1;
}

int SetCommTimeouts(intptr_t h, const COMMTIMEOUTS *t)
{
    int fd = handle_fd(h);
    if (fd < 0)
        return 0;
    timeouts[fd] = *t;
    return 1;
}

/* The kernel sizes a tty's queues itself */
int SetupComm(intptr_t h, uint32_t in_queue, uint32_t out_queue)
{
    return handle_fd(h) >= 0;
}

int PurgeComm(intptr_t h, uint32_t flags)
{
    int fd = handle_fd(h);
    if (fd < 0)
        return 0;
    if (flags & 0x0008)
        tcflush(fd, TCIFLUSH);
    if (flags & 0x0004)
        tcflush(fd, TCOFLUSH);
    return 1;
}
