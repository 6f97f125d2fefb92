/*
 * STAND-IN for Windows' winscard.dll (PC/SC), with simulated readers and cards, for running
 * LorneVel under Mono where no reader, card or winscard.dll can be had. Built as libwinscard.so,
 * which Mono loads for [DllImport("winscard.dll")] beside LorneVel.exe or on LD_LIBRARY_PATH.
 *
 * Readers are the sub-folders of $WINSCARD_STUB_DIR, read afresh on each call. A reader holds a
 * card while its folder has a file "atr" (the ATR's raw bytes); a file "mute" makes the card
 * unresponsive. The card is a minimal ISO 7816-4 file system over the reader's folder: SELECT by
 * DF name enters the sub-folder named by the AID in hex, SELECT by file id picks the file named by
 * its 4 hex digits in the current DF, READ BINARY and UPDATE BINARY work on that file.
 * Widths are those Native.cs declares: int is 32 bits, strings are UTF-16 (ASCII names only).
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;
typedef struct
{
    const wchar16 *reader;
    void *user_data;
    int32_t current_state, event_state, atr_len;
    unsigned char atr[36];
} reader_state;

#define E_INVALID_HANDLE 0x80100003
#define E_INSUFFICIENT_BUFFER 0x80100008
#define E_UNKNOWN_READER 0x80100009
#define E_TIMEOUT 0x8010000A
#define E_NO_SMARTCARD 0x8010000C
#define E_NO_READERS_AVAILABLE 0x8010002E
#define E_UNSUPPORTED_FEATURE 0x80100022
#define W_UNRESPONSIVE_CARD 0x80100066
#define W_REMOVED_CARD 0x80100069

#define MAX_CARDS 16
static struct card
{
    int used;
    char reader[4096], df[4096], ef[4096]; /* ef is "" while no file is selected */
} cards[MAX_CARDS];

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int is_file(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

static void reader_path(char *out, const char *name)
{
    const char *root = getenv("WINSCARD_STUB_DIR");
    snprintf(out, 4096, "%s/%s", root ? root : "", name);
}

static void narrow(char *out, const wchar16 *in)
{
    int i = 0;
    for (; in[i] && i < 255; i++) out[i] = (char)in[i];
    out[i] = 0;
}

/* Reads a whole file into buf (at most cap bytes); -1 when it can't be opened. */
static long read_file(const char *path, unsigned char *buf, long cap)
{
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    long n = (long)fread(buf, 1, cap, f);
    fclose(f);
    return n;
}

static int has_file(const char *reader, const char *file)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s", reader, file);
    return is_file(path);
}

/* The ATR of the card in a reader's folder (36 bytes at most); -1 when there is no card. */
static long read_atr(const char *reader, unsigned char *atr)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/atr", reader);
    return read_file(path, atr, 36);
}

static struct card *card_of(intptr_t handle)
{
    return handle >= 1 && handle <= MAX_CARDS && cards[handle - 1].used ? &cards[handle - 1] : NULL;
}

int32_t SCardEstablishContext(int32_t scope, void *r1, void *r2, intptr_t *ctx)
{
    *ctx = 1;
    return 0;
}

int32_t SCardReleaseContext(intptr_t ctx)
{
    return 0;
}

static int only_dirs(const struct dirent *e)
{
    char path[4096];
    reader_path(path, e->d_name);
    return e->d_name[0] != '.' && is_dir(path);
}

int32_t SCardListReadersW(intptr_t ctx, const wchar16 *groups, wchar16 *readers, int32_t *len)
{
    const char *root = getenv("WINSCARD_STUB_DIR");
    struct dirent **list;
    int n = root ? scandir(root, &list, only_dirs, alphasort) : -1;
    if (n <= 0) return E_NO_READERS_AVAILABLE;
    int32_t need = 1;
    for (int i = 0; i < n; i++) need += (int32_t)strlen(list[i]->d_name) + 1;
    int32_t rc = readers && *len < need ? (int32_t)E_INSUFFICIENT_BUFFER : 0;
    if (readers && rc == 0)
    {
        wchar16 *w = readers;
        for (int i = 0; i < n; i++)
        {
            for (const char *c = list[i]->d_name; *c; c++) *w++ = (unsigned char)*c;
            *w++ = 0;
        }
        *w = 0;
    }
    for (int i = 0; i < n; i++) free(list[i]);
    free(list);
    *len = need;
    return rc;
}

int32_t SCardGetStatusChangeW(intptr_t ctx, int32_t timeout, reader_state *states, int32_t count)
{
    int changed = 0;
    for (int i = 0; i < count; i++)
    {
        char name[256], path[4096];
        narrow(name, states[i].reader);
        reader_path(path, name);
        int32_t ev = 0x10; /* SCARD_STATE_EMPTY */
        long n = read_atr(path, states[i].atr);
        states[i].atr_len = n < 0 ? 0 : (int32_t)n;
        if (n >= 0)
        {
            ev = 0x20; /* SCARD_STATE_PRESENT */
            if (has_file(path, "mute")) ev |= 0x200;
            for (int c = 0; c < MAX_CARDS; c++)
                if (cards[c].used && strcmp(cards[c].reader, path) == 0) ev |= 0x100; /* INUSE */
        }
        if (ev != (states[i].current_state & 0xFFFF & ~0x2))
        {
            ev |= 0x2; /* SCARD_STATE_CHANGED */
            changed = 1;
        }
        states[i].event_state = ev;
    }
    return changed ? 0 : (int32_t)E_TIMEOUT;
}

int32_t SCardConnectW(intptr_t ctx, const wchar16 *reader, int32_t share, int32_t protocols, intptr_t *card, int32_t *active)
{
    char name[256], path[4096];
    narrow(name, reader);
    reader_path(path, name);
    if (!is_dir(path)) return E_UNKNOWN_READER;
    if (!has_file(path, "atr")) return E_NO_SMARTCARD;
    if (has_file(path, "mute")) return W_UNRESPONSIVE_CARD;
    for (int c = 0; c < MAX_CARDS; c++)
        if (!cards[c].used)
        {
            cards[c].used = 1;
            strcpy(cards[c].reader, path);
            strcpy(cards[c].df, path);
            cards[c].ef[0] = 0;
            *card = c + 1;
            *active = 2; /* SCARD_PROTOCOL_T1 */
            return 0;
        }
    return E_INVALID_HANDLE;
}

int32_t SCardDisconnect(intptr_t handle, int32_t disposition)
{
    struct card *c = card_of(handle);
    if (!c) return E_INVALID_HANDLE;
    c->used = 0;
    return 0;
}

int32_t SCardGetAttrib(intptr_t handle, int32_t attr, unsigned char *buf, int32_t *len)
{
    struct card *c = card_of(handle);
    if (!c) return E_INVALID_HANDLE;
    if (attr != 0x90303) return E_UNSUPPORTED_FEATURE; /* SCARD_ATTR_ATR_STRING */
    unsigned char atr[36];
    long n = read_atr(c->reader, atr);
    if (n < 0) return W_REMOVED_CARD;
    if (*len < n) return E_INSUFFICIENT_BUFFER;
    memcpy(buf, atr, n);
    *len = (int32_t)n;
    return 0;
}

/* Runs one APDU on the card; returns the response length (data, then SW1 SW2). */
static int32_t apdu(struct card *c, const unsigned char *cmd, int32_t n, unsigned char *out)
{
    int32_t sw = 0x6D00, len = 0, lc = n > 4 ? cmd[4] : 0;
    long offset = n >= 4 ? (long)cmd[2] << 8 | cmd[3] : 0;
    char path[4200];
    if (n >= 4 && cmd[1] == 0xA4) /* SELECT */
    {
        char id[520] = "";
        for (int i = 0; i < lc && 5 + i < n && i < 255; i++) sprintf(id + 2 * i, "%02X", cmd[5 + i]);
        sw = 0x6A82;
        if (cmd[2] == 0x04) /* by DF name */
        {
            snprintf(path, sizeof path, "%s/%s", c->reader, id);
            if (lc > 0 && is_dir(path)) { strcpy(c->df, path); c->ef[0] = 0; sw = 0x9000; }
        }
        else if ((cmd[2] == 0x00 || cmd[2] == 0x02) && lc == 2)
        {
            snprintf(path, sizeof path, "%s/%s", c->df, id);
            if (cmd[2] == 0x00 && strcmp(id, "3F00") == 0) { strcpy(c->df, c->reader); c->ef[0] = 0; sw = 0x9000; }
            else if (is_file(path)) { strcpy(c->ef, path); sw = 0x9000; }
        }
    }
    else if (n >= 4 && (cmd[1] == 0xB0 || cmd[1] == 0xD6)) /* READ BINARY, UPDATE BINARY */
    {
        static unsigned char data[65536];
        long size = c->ef[0] ? read_file(c->ef, data, sizeof data) : -1;
        if (size < 0) sw = 0x6986;
        else if (offset > size || (cmd[1] == 0xB0 && offset == size)) sw = 0x6B00;
        else if (cmd[1] == 0xB0)
        {
            len = lc == 0 ? 256 : lc;
            if (len > size - offset) len = (int32_t)(size - offset);
            memcpy(out, data + offset, len);
            sw = 0x9000;
        }
        else if (n < 5 + lc) sw = 0x6700;
        else
        {
            FILE *f = fopen(c->ef, "r+b");
            if (f && fseek(f, offset, SEEK_SET) == 0 && fwrite(cmd + 5, 1, lc, f) == (size_t)lc) sw = 0x9000;
            else sw = 0x6581; /* memory failure */
            if (f) fclose(f);
        }
    }
    out[len] = (unsigned char)(sw >> 8);
    out[len + 1] = (unsigned char)sw;
    return len + 2;
}

int32_t SCardTransmit(intptr_t handle, const void *send_pci, const unsigned char *send, int32_t send_len,
                      void *recv_pci, unsigned char *recv, int32_t *recv_len)
{
    struct card *c = card_of(handle);
    if (!c) return E_INVALID_HANDLE;
    if (!has_file(c->reader, "atr")) return W_REMOVED_CARD;
    static unsigned char out[258];
    int32_t n = apdu(c, send, send_len, out);
    if (*recv_len < n) return E_INSUFFICIENT_BUFFER;
    memcpy(recv, out, n);
    *recv_len = n;
    return 0;
}
