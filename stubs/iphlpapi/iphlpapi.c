/* Stand-in for Windows' iphlpapi.dll, which this Linux machine lacks: GetTcpTable and GetUdpTable
 * read the IPv4 endpoints from /proc/net/tcp and /proc/net/udp and fill the buffer as the
 * MIB_TCPTABLE and MIB_UDPTABLE layouts: a 4-byte count, then rows of 4-byte fields, addresses in
 * network byte order and a port's first two bytes holding it high byte first. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122

/* Linux's TCP states 1 (ESTABLISHED) to 12 (NEW_SYN_RECV) as MIB_TCP_STATE codes; 0 is unknown. */
static const unsigned states[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4};

typedef struct
{
    unsigned state, laddr, lport, raddr, rport;
} row;

static int compare(const void *a, const void *b)
{
    const row *x = a, *y = b;
    uint32_t left[4] = {ntohl(x->laddr), x->lport, ntohl(x->raddr), x->rport};
    uint32_t right[4] = {ntohl(y->laddr), y->lport, ntohl(y->raddr), y->rport};
    for (int i = 0; i < 4; i++)
        if (left[i] != right[i])
            return left[i] < right[i] ? -1 : 1;
    return 0;
}

static unsigned char *put(unsigned char *p, unsigned value)
{
    memcpy(p, &value, 4);
    return p + 4;
}

static unsigned char *put_port(unsigned char *p, unsigned port)
{
    p[0] = port >> 8;
    p[1] = port & 0xff;
    p[2] = p[3] = 0;
    return p + 4;
}

static int32_t get_table(const char *path, int tcp, unsigned char *buffer, int32_t *size, int32_t order)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return ERROR_FILE_NOT_FOUND;

    row *rows = NULL, r;
    size_t count = 0, capacity = 0;
    char line[512];
    unsigned state;
    /* The first line holds the column names. */
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%*u: %X:%X %X:%X %X", &r.laddr, &r.lport, &r.raddr, &r.rport, &state) != 5)
            continue;
        r.state = state < sizeof states / sizeof *states ? states[state] : 0;
        if (count == capacity)
            rows = realloc(rows, (capacity = capacity ? 2 * capacity : 64) * sizeof *rows);
        rows[count++] = r;
    }
    fclose(f);

    int32_t needed = 4 + count * (tcp ? 20 : 8);
    int32_t result = NO_ERROR;
    if (*size < needed)
    {
        result = ERROR_INSUFFICIENT_BUFFER;
    }
    else
    {
        if (order)
            qsort(rows, count, sizeof *rows, compare);
        unsigned char *p = put(buffer, count);
        for (size_t i = 0; i < count; i++)
        {
            if (tcp)
                p = put(p, rows[i].state);
            p = put_port(put(p, rows[i].laddr), rows[i].lport);
            if (tcp)
                p = put_port(put(p, rows[i].raddr), rows[i].rport);
        }
    }
    *size = needed;
    free(rows);
    return result;
}

int32_t GetTcpTable(unsigned char *table, int32_t *size, int32_t order)
{
    return get_table("/proc/net/tcp", 1, table, size, order);
}

int32_t GetUdpTable(unsigned char *table, int32_t *size, int32_t order)
{
    return get_table("/proc/net/udp", 0, table, size, order);
}
