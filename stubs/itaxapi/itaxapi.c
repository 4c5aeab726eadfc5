/*
 * Stand-in for itaxapi.dll, the tax service's client library (a native Windows DLL that can't be
 * had here). It holds only _maicomm4, with the parameters PDFMerge.cs declares, and speaks the wire
 * protocol of cTAXCLIENT.GetSign: a 64-byte header (command at 0, data length at 4, string id at 8,
 * at most 48 bytes, station at 56, request id at 60, ints big-endian), then the data; the reply is
 * a status, and for status 0 a length and the data.
 * Built with gcc into libitaxapi.so, which Mono finds beside PDFMerge.exe.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

#define DEFAULT_PORT "20100"
#define SIGN_SIZE 100 /* the caller's StringBuilder holds 100 characters */

static void put_int(unsigned char *p, int v)
{
    uint32_t n = htonl((uint32_t)v);
    memcpy(p, &n, 4);
}

static int recv_all(int s, void *buf, size_t len)
{
    size_t got = 0;
    while (got < len) {
        ssize_t rc = recv(s, (char *)buf + got, len - got, 0);
        if (rc < 0 && errno == EINTR) continue; /* a signal of the runtime's (Mono's GC) */
        if (rc <= 0) return -1;
        got += (size_t)rc;
    }
    return 0;
}

static int send_all(int s, const void *buf, size_t len)
{
    size_t sent = 0;
    while (sent < len) {
        ssize_t rc = send(s, (const char *)buf + sent, len - sent, MSG_NOSIGNAL);
        if (rc < 0 && errno == EINTR) continue;
        if (rc <= 0) return -1;
        sent += (size_t)rc;
    }
    return 0;
}

/*
 * Returns 0 on success, the service's status when it is not 0, -2 when no socket can be made,
 * -3 when the host can't be resolved, -4 when it can't be reached and -9 when the request can't
 * be sent or the reply is short. IP is "host" or "host:port". On success *bufsize is the number of
 * bytes put in outp (at most its value on entry); where the reply holds a ';', the part before it
 * goes to sign and only the rest to outp.
 */
int _maicomm4(int stationId, int requestId, const char *stringid, const char *IP, const char *instr,
              int inlen, unsigned char *outp, int *bufsize, char *sign, int timeout, int cmd)
{
    char host[256];
    const char *port = DEFAULT_PORT;
    struct addrinfo hints, *res, *ai;
    unsigned char header[64], word[4];
    int s = -1, rc = -4;
    size_t idlen;
    uint32_t len;
    unsigned char *data;
    char *semi;
    int capacity = *bufsize;

    *bufsize = 0;
    if (sign) sign[0] = '\0';

    snprintf(host, sizeof host, "%s", IP ? IP : "");
    char *colon = strchr(host, ':');
    if (colon) {
        *colon = '\0';
        port = colon + 1;
    }
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0) return -3;
    for (ai = res; ai; ai = ai->ai_next) {
        s = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (s < 0) { rc = -2; continue; }
        if (connect(s, ai->ai_addr, ai->ai_addrlen) == 0) break;
        rc = -4;
        close(s);
        s = -1;
    }
    freeaddrinfo(res);
    if (s < 0) return rc;

    if (timeout > 0) {
        struct timeval tv = { timeout, 0 };
        setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    }

    memset(header, 0, sizeof header);
    put_int(header, cmd);
    put_int(header + 4, inlen);
    idlen = stringid ? strlen(stringid) : 0;
    memcpy(header + 8, stringid, idlen > 48 ? 48 : idlen);
    put_int(header + 56, stationId);
    put_int(header + 60, requestId);
    if (send_all(s, header, sizeof header) < 0 || (inlen > 0 && send_all(s, instr, (size_t)inlen) < 0)) {
        close(s);
        return -9;
    }

    if (recv_all(s, word, 4) < 0) { close(s); return -9; }
    memcpy(&len, word, 4);
    rc = (int)ntohl(len);
    if (rc != 0) { close(s); return rc; }
    if (recv_all(s, word, 4) < 0) { close(s); return -9; }
    memcpy(&len, word, 4);
    len = ntohl(len);
    data = malloc(len + 1);
    if (!data || recv_all(s, data, len) < 0) { free(data); close(s); return -9; }
    close(s);
    data[len] = '\0';

    semi = memchr(data, ';', len);
    if (semi) {
        size_t n = (size_t)(semi - (char *)data);
        if (sign) snprintf(sign, SIGN_SIZE, "%.*s", (int)n, (char *)data);
        len -= (uint32_t)(n + 1);
        memmove(data, semi + 1, len);
    }
    *bufsize = (int)len < capacity ? (int)len : capacity;
    memcpy(outp, data, (size_t)*bufsize);
    free(data);
    return 0;
}
