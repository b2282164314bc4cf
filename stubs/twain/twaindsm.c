/*
 * Stand-in for a TWAIN Data Source Manager (TWAINDSM.dll) with one scanner driver (a TWAIN data
 * source) behind it, for running the programs with Mono on Linux, where no TWAIN driver exists.
 *
 * It is built as a shared library named TWAINDSM.dll next to the programs (stubs/Makefile), linked
 * against the kernel32 stand-in there, and exports DSM_Entry. The program loads it with
 * LoadLibrary/GetProcAddress exactly as it loads the real one on Windows.
 *
 * What it does, computed from each request (structures in TWAIN's 2-byte packing):
 *   DSM:    DG_CONTROL/DAT_PARENT/MSG_OPENDSM, MSG_CLOSEDSM; DAT_IDENTITY/MSG_GETFIRST, MSG_GETNEXT,
 *           MSG_GETDEFAULT (the one source), MSG_OPENDS, MSG_CLOSEDS; DAT_STATUS/MSG_GET.
 *   Source: DAT_CAPABILITY/MSG_GET, MSG_GETCURRENT, MSG_GETDEFAULT, MSG_SET, MSG_RESET as
 *           TW_ONEVALUE containers (returned containers are allocated with the kernel32 stand-in's
 *           GlobalAlloc, so the program's GlobalLock/GlobalFree work on them);
 *           DAT_USERINTERFACE/MSG_ENABLEDS, MSG_DISABLEDS; DAT_EVENT/MSG_PROCESSEVENT;
 *           DAT_STATUS/MSG_GET; DAT_PENDINGXFERS/MSG_GET, MSG_ENDXFER, MSG_RESET;
 *           DG_IMAGE/DAT_IMAGEINFO/MSG_GET and DAT_IMAGENATIVEXFER/MSG_GET.
 *   After MSG_ENABLEDS the next DAT_EVENT answers TWRC_DSEVENT with MSG_XFERREADY (the source
 *   signals through the application's message loop, as a TWAIN 1.x source does on Windows). Each
 *   native transfer hands over a DIB (BITMAPINFOHEADER, palette, bottom-up rows) in a GlobalAlloc
 *   block, drawn here at the negotiated ICAP_XRESOLUTION/ICAP_YRESOLUTION, ICAP_PIXELTYPE (TWPT_RGB
 *   24-bit, TWPT_GRAY 8-bit with a grey palette, TWPT_BW 1-bit) and ICAP_SUPPORTEDSIZES (A4,
 *   US Letter, US Legal, TWSS_NONE = the whole scan area), showing the page number in big digits.
 *
 * The paper: the glass gives one page. The feeder holds the sheets given in the environment
 * variable TWAIN_STUB_SHEETS (read at each MSG_OPENDSM; default 3); each sheet gives one page, two
 * with CAP_DUPLEXENABLED; DAT_PENDINGXFERS counts the pages still to come. With the feeder enabled
 * and no sheet loaded, MSG_ENABLEDS fails with TWCC_NOMEDIA. TWAIN_STUB_JAM=<n> makes the n-th
 * sheet fed jam: its transfer fails with TWCC_PAPERJAM.
 *
 * Condition codes: every triplet sets the condition code of the DSM (no destination) or of the
 * source; DAT_STATUS reads it without clearing it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

/* The kernel32 stand-in (stubs/kernel32/kernel32.c), linked in. */
extern void *GlobalAlloc(unsigned int flags, size_t bytes);
extern void *GlobalLock(void *h);
extern int GlobalUnlock(void *h);
extern void *GlobalFree(void *h);
#define GHND 0x42

/* ---- TWAIN constants used here ---- */
#define DG_CONTROL 0x0001
#define DG_IMAGE   0x0002
#define DF_DSM2    0x10000000u
#define DF_APP2    0x20000000u

#define DAT_CAPABILITY      0x0001
#define DAT_EVENT           0x0002
#define DAT_IDENTITY        0x0003
#define DAT_PARENT          0x0004
#define DAT_PENDINGXFERS    0x0005
#define DAT_STATUS          0x0008
#define DAT_USERINTERFACE   0x0009
#define DAT_IMAGEINFO       0x0101
#define DAT_IMAGENATIVEXFER 0x0104

#define MSG_NULL        0x0000
#define MSG_GET         0x0001
#define MSG_GETCURRENT  0x0002
#define MSG_GETDEFAULT  0x0003
#define MSG_GETFIRST    0x0004
#define MSG_GETNEXT     0x0005
#define MSG_SET         0x0006
#define MSG_RESET       0x0007
#define MSG_XFERREADY   0x0101
#define MSG_OPENDSM     0x0301
#define MSG_CLOSEDSM    0x0302
#define MSG_OPENDS      0x0401
#define MSG_CLOSEDS     0x0402
#define MSG_DISABLEDS   0x0501
#define MSG_ENABLEDS    0x0502
#define MSG_PROCESSEVENT 0x0601
#define MSG_ENDXFER     0x0701

#define TWRC_SUCCESS     0
#define TWRC_FAILURE     1
#define TWRC_CHECKSTATUS 2
#define TWRC_DSEVENT     4
#define TWRC_NOTDSEVENT  5
#define TWRC_XFERDONE    6
#define TWRC_ENDOFLIST   7

#define TWCC_SUCCESS         0
#define TWCC_LOWMEMORY       2
#define TWCC_NODS            3
#define TWCC_MAXCONNECTIONS  4
#define TWCC_BADPROTOCOL     9
#define TWCC_BADVALUE        10
#define TWCC_SEQERROR        11
#define TWCC_BADDEST         12
#define TWCC_CAPUNSUPPORTED  13
#define TWCC_CAPBADOPERATION 14
#define TWCC_PAPERJAM        20
#define TWCC_NOMEDIA         29

#define CAP_XFERCOUNT       0x0001
#define ICAP_PIXELTYPE      0x0101
#define ICAP_UNITS          0x0102
#define ICAP_XFERMECH       0x0103
#define CAP_FEEDERENABLED   0x1002
#define CAP_FEEDERLOADED    0x1003
#define CAP_AUTOFEED        0x1007
#define CAP_INDICATORS      0x100B
#define CAP_UICONTROLLABLE  0x100E
#define CAP_DUPLEX          0x1012
#define CAP_DUPLEXENABLED   0x1013
#define ICAP_XRESOLUTION    0x1118
#define ICAP_YRESOLUTION    0x1119
#define ICAP_SUPPORTEDSIZES 0x1122

#define TWTY_INT16  1
#define TWTY_UINT16 4
#define TWTY_BOOL   6
#define TWTY_FIX32  7
#define TWON_ONEVALUE 5

#define TWPT_BW   0
#define TWPT_GRAY 1
#define TWPT_RGB  2
#define TWSS_NONE 0
#define TWSS_A4   1
#define TWSS_USLETTER 3
#define TWSS_USLEGAL  4
#define TWDX_1PASSDUPLEX 1

/* ---- structures, laid out as TWAIN lays them out ---- */
#pragma pack(push, 2)
typedef struct { int16_t Whole; uint16_t Frac; } TW_FIX32;
typedef struct {
    uint16_t MajorNum, MinorNum, Language, Country;
    char Info[34];
} TW_VERSION;
typedef struct {
    uint32_t Id;
    TW_VERSION Version;
    uint16_t ProtocolMajor, ProtocolMinor;
    uint32_t SupportedGroups;
    char Manufacturer[34], ProductFamily[34], ProductName[34];
} TW_IDENTITY;
typedef struct { uint16_t ShowUI, ModalUI; void *hParent; } TW_USERINTERFACE;
typedef struct { uint16_t ConditionCode, Data; } TW_STATUS;
typedef struct { uint16_t Cap, ConType; void *hContainer; } TW_CAPABILITY;
typedef struct { uint16_t ItemType; uint32_t Item; } TW_ONEVALUE;
typedef struct { void *pEvent; uint16_t TWMessage; } TW_EVENT;
typedef struct {
    TW_FIX32 XResolution, YResolution;
    int32_t ImageWidth, ImageLength;
    int16_t SamplesPerPixel, BitsPerSample[8], BitsPerPixel;
    uint16_t Planar;
    int16_t PixelType;
    uint16_t Compression;
} TW_IMAGEINFO;
typedef struct { uint16_t Count; uint32_t EOJ; } TW_PENDINGXFERS;
#pragma pack(pop)

typedef struct {
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

_Static_assert(sizeof(TW_IDENTITY) == 156, "TW_IDENTITY layout");
_Static_assert(sizeof(TW_ONEVALUE) == 6, "TW_ONEVALUE layout");
_Static_assert(sizeof(TW_IMAGEINFO) == 42, "TW_IMAGEINFO layout");
_Static_assert(sizeof(TW_PENDINGXFERS) == 6, "TW_PENDINGXFERS layout");
_Static_assert(sizeof(BITMAPINFOHEADER) == 40, "BITMAPINFOHEADER layout");

/* ---- the DSM ---- */
#define APP_ID 1
#define SOURCE_ID 2
static int dsm_open;
static uint16_t dsm_cc;

/* ---- the one source ---- */
static int src_state = 3;          /* TWAIN state: 3 closed, 4 open, 5 enabled, 6 xfer ready, 7 transferring */
static uint16_t src_cc;
static int event_pending;          /* MSG_XFERREADY waits for the next DAT_EVENT */

/* capabilities: the values after MSG_OPENDS and the current ones */
typedef struct {
    int16_t xfercount;
    uint16_t pixeltype, units, xfermech, size;
    int feeder, autofeed, indicators, duplex;
    double xres, yres;
} Caps;
static const Caps power_on = { -1, TWPT_RGB, 0 /* TWUN_INCHES */, 0 /* TWSX_NATIVE */, TWSS_NONE,
                               0, 1, 1, 0, 200, 200 };
static Caps caps;

/* paper */
static int sheets_loaded;          /* sheets in the feeder */
static int jam_sheet;              /* n-th sheet fed jams (0: none) */
static int sheets_fed;
/* the job started by MSG_ENABLEDS */
static int job_sides;              /* pages per sheet: 1, or 2 with duplex */
static int job_glass;
static int job_pages_left;         /* pages not yet ended with MSG_ENDXFER, current one included */
static int job_page_no;            /* pages handed over so far (the last one's number) */
static int job_failed;             /* the current page failed (jam) */

static void source_identity(TW_IDENTITY *id)
{
    memset(id, 0, sizeof *id);
    id->Id = SOURCE_ID;
    id->Version.MajorNum = 1;
    id->Version.MinorNum = 0;
    id->Version.Language = 13;     /* TWLG_ENGLISH */
    id->Version.Country = 1;       /* TWCY_USA */
    strcpy(id->Version.Info, "TWAIN stand-in 1.0");
    id->ProtocolMajor = 1;
    id->ProtocolMinor = 9;
    id->SupportedGroups = DG_CONTROL | DG_IMAGE;
    strcpy(id->Manufacturer, "Stand-in Devices");
    strcpy(id->ProductFamily, "Stand-in Scanners");
    strcpy(id->ProductName, "Stand-in TWAIN Scanner");
}

static int env_int(const char *name, int def)
{
    const char *v = getenv(name);
    if (!v || !*v) return def;
    char *end;
    long n = strtol(v, &end, 10);
    if (*end || n < 0) return def;
    return n > 10000 ? 10000 : (int)n;
}

static double flr(double f)
{
    double t = (double)(long)f;
    return t > f ? t - 1 : t;
}

static uint32_t to_fix32(double f)
{
    TW_FIX32 x;
    x.Whole = (int16_t)flr(f);
    x.Frac = (uint16_t)((f - x.Whole) * 65536.0);
    uint32_t u;
    memcpy(&u, &x, 4);
    return u;
}

static double from_fix32(uint32_t u)
{
    TW_FIX32 x;
    memcpy(&x, &u, 4);
    return x.Whole + x.Frac / 65536.0;
}

/* ---- the page ---- */
typedef struct {
    uint8_t *bits;                 /* first stored row (the bottom one) */
    int w, h, stride, bpp;
} Page;

static void paper_inches(double *w, double *h)
{
    switch (caps.size) {
    case TWSS_A4:       *w = 210 / 25.4; *h = 297 / 25.4; break;
    case TWSS_USLETTER: *w = 8.5; *h = 11; break;
    case TWSS_USLEGAL:  *w = 8.5; *h = 14; break;
    default:            *w = 8.5; *h = job_glass ? 297 / 25.4 : 14; break;  /* the whole scan area */
    }
}

static void fill(Page *p, int x0, int y0, int x1, int y1, int r, int g, int b)
{
    if (x0 < 0) x0 = 0;
    if (y0 < 0) y0 = 0;
    if (x1 > p->w) x1 = p->w;
    if (y1 > p->h) y1 = p->h;
    int lum = (299 * r + 587 * g + 114 * b) / 1000;
    for (int y = y0; y < y1; y++) {
        uint8_t *row = p->bits + (size_t)(p->h - 1 - y) * p->stride;   /* bottom-up rows */
        for (int x = x0; x < x1; x++) {
            if (p->bpp == 24) { row[x * 3] = (uint8_t)b; row[x * 3 + 1] = (uint8_t)g; row[x * 3 + 2] = (uint8_t)r; }
            else if (p->bpp == 8) row[x] = (uint8_t)lum;
            else if (lum < 128) row[x >> 3] &= (uint8_t)~(0x80 >> (x & 7));   /* palette 0 = black */
            else row[x >> 3] |= (uint8_t)(0x80 >> (x & 7));
        }
    }
}

/* Seven-segment digits: segments a (top), b (top right), c (bottom right), d (bottom),
 * e (bottom left), f (top left), g (middle) as bits 0..6. */
static const uint8_t seg_of_digit[10] = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

static void digit(Page *p, int d, int x, int y, int w, int h, int t, int r, int g, int b)
{
    uint8_t s = seg_of_digit[d];
    int mid = y + (h - t) / 2;
    if (s & 0x01) fill(p, x, y, x + w, y + t, r, g, b);
    if (s & 0x02) fill(p, x + w - t, y, x + w, y + h / 2 + t / 2, r, g, b);
    if (s & 0x04) fill(p, x + w - t, y + h / 2 - t / 2, x + w, y + h, r, g, b);
    if (s & 0x08) fill(p, x, y + h - t, x + w, y + h, r, g, b);
    if (s & 0x10) fill(p, x, y + h / 2 - t / 2, x + t, y + h, r, g, b);
    if (s & 0x20) fill(p, x, y, x + t, y + h / 2 + t / 2, r, g, b);
    if (s & 0x40) fill(p, x, mid, x + w, mid + t, r, g, b);
}

/* White paper with a frame, a red band at the top, the page number in big blue digits and a row
 * of colour patches at the bottom; grey and black-and-white pages get the same drawing reduced to
 * grey levels or thresholded. */
static void draw_page(Page *p, int number)
{
    double dx = caps.xres, dy = caps.yres;
    int W = p->w, H = p->h;
    /* frame 0.25 in from the edges */
    int fx = (int)(0.25 * dx), fy = (int)(0.25 * dy), ft = (int)(0.03 * dx) + 1;
    fill(p, fx, fy, W - fx, fy + ft, 80, 80, 80);
    fill(p, fx, H - fy - ft, W - fx, H - fy, 80, 80, 80);
    fill(p, fx, fy, fx + ft, H - fy, 80, 80, 80);
    fill(p, W - fx - ft, fy, W - fx, H - fy, 80, 80, 80);
    /* band */
    fill(p, (int)(0.6 * dx), (int)(0.6 * dy), W - (int)(0.6 * dx), (int)(1.1 * dy), 200, 40, 40);
    /* page number */
    char txt[12];
    int n = snprintf(txt, sizeof txt, "%d", number);
    int dh = (int)(H * 0.4);
    int dw = (int)(dh * 0.55 * dx / dy);
    int gap = dw / 3;
    if (n * dw + (n - 1) * gap > W * 8 / 10) {          /* many digits: make them narrower */
        dw = (W * 8 / 10) * 3 / (4 * n - 1);
        gap = dw / 3;
    }
    int t = dw / 5 > 0 ? dw / 5 : 1;
    int total = n * dw + (n - 1) * gap;
    int x = (W - total) / 2, y = (int)(H * 0.45) - dh / 2;
    for (int i = 0; i < n; i++, x += dw + gap)
        digit(p, txt[i] - '0', x, y, dw, dh, t, 20, 60, 160);
    /* colour patches, 0.8 in each */
    static const int patch[6][3] = { { 220, 30, 30 }, { 30, 170, 60 }, { 30, 60, 210 },
                                     { 250, 220, 40 }, { 190, 190, 190 }, { 0, 0, 0 } };
    int pw = (int)(0.8 * dx), ph = (int)(0.8 * dy), pg = (int)(0.2 * dx);
    int px = (W - (6 * pw + 5 * pg)) / 2, py = H - (int)(0.75 * dy) - ph;
    for (int i = 0; i < 6; i++)
        fill(p, px + i * (pw + pg), py, px + i * (pw + pg) + pw, py + ph, patch[i][0], patch[i][1], patch[i][2]);
}

static void page_geometry(int *w, int *h, int *bpp)
{
    double wi, hi;
    paper_inches(&wi, &hi);
    *w = (int)(wi * caps.xres + 0.5);
    *h = (int)(hi * caps.yres + 0.5);
    *bpp = caps.pixeltype == TWPT_RGB ? 24 : caps.pixeltype == TWPT_GRAY ? 8 : 1;
}

/* A packed DIB in a GlobalAlloc block: header, palette, pixel rows. */
static void *make_dib(int number)
{
    int w, h, bpp;
    page_geometry(&w, &h, &bpp);
    int colors = bpp == 8 ? 256 : bpp == 1 ? 2 : 0;
    size_t stride = ((size_t)w * bpp + 31) / 32 * 4;
    size_t size = sizeof(BITMAPINFOHEADER) + colors * 4 + stride * h;
    void *hdib = GlobalAlloc(GHND, size);
    if (!hdib) return NULL;
    uint8_t *m = GlobalLock(hdib);
    BITMAPINFOHEADER *bi = (BITMAPINFOHEADER *)m;
    bi->biSize = sizeof *bi;
    bi->biWidth = w;
    bi->biHeight = h;              /* positive: bottom-up */
    bi->biPlanes = 1;
    bi->biBitCount = (uint16_t)bpp;
    bi->biCompression = 0;         /* BI_RGB */
    bi->biSizeImage = (uint32_t)(stride * h);
    bi->biXPelsPerMeter = (int32_t)(caps.xres / 0.0254 + 0.5);
    bi->biYPelsPerMeter = (int32_t)(caps.yres / 0.0254 + 0.5);
    bi->biClrUsed = (uint32_t)colors;
    bi->biClrImportant = 0;
    uint8_t *pal = m + sizeof *bi;
    for (int i = 0; i < colors; i++) {
        uint8_t v = (uint8_t)(colors == 2 ? i * 255 : i);   /* RGBQUAD: grey ramp; 1-bit: 0 black, 1 white */
        pal[i * 4] = pal[i * 4 + 1] = pal[i * 4 + 2] = v;
        pal[i * 4 + 3] = 0;
    }
    Page p = { pal + colors * 4, w, h, (int)stride, bpp };
    memset(p.bits, 0xFF, stride * h);                         /* white paper */
    draw_page(&p, number);
    GlobalUnlock(hdib);
    return hdib;
}

/* ---- capabilities ---- */
static int cap_type(uint16_t cap)
{
    switch (cap) {
    case CAP_XFERCOUNT: return TWTY_INT16;
    case ICAP_PIXELTYPE: case ICAP_UNITS: case ICAP_XFERMECH: case CAP_DUPLEX:
    case ICAP_SUPPORTEDSIZES: return TWTY_UINT16;
    case CAP_FEEDERENABLED: case CAP_FEEDERLOADED: case CAP_AUTOFEED: case CAP_INDICATORS:
    case CAP_UICONTROLLABLE: case CAP_DUPLEXENABLED: return TWTY_BOOL;
    case ICAP_XRESOLUTION: case ICAP_YRESOLUTION: return TWTY_FIX32;
    default: return -1;
    }
}

static uint32_t cap_value(const Caps *k, uint16_t cap)
{
    switch (cap) {
    case CAP_XFERCOUNT: return (uint16_t)k->xfercount;
    case ICAP_PIXELTYPE: return k->pixeltype;
    case ICAP_UNITS: return k->units;
    case ICAP_XFERMECH: return k->xfermech;
    case CAP_DUPLEX: return TWDX_1PASSDUPLEX;
    case ICAP_SUPPORTEDSIZES: return k->size;
    case CAP_FEEDERENABLED: return (uint32_t)k->feeder;
    case CAP_FEEDERLOADED: return sheets_loaded > 0;
    case CAP_AUTOFEED: return (uint32_t)k->autofeed;
    case CAP_INDICATORS: return (uint32_t)k->indicators;
    case CAP_UICONTROLLABLE: return 1;
    case CAP_DUPLEXENABLED: return (uint32_t)k->duplex;
    case ICAP_XRESOLUTION: return to_fix32(k->xres);
    case ICAP_YRESOLUTION: return to_fix32(k->yres);
    default: return 0;
    }
}

/* Sets one capability from a TW_ONEVALUE item; returns the TWCC and sets *changed when the value
 * was adjusted to what the source can do. */
static uint16_t cap_store(uint16_t cap, uint32_t item, int *changed)
{
    switch (cap) {
    case CAP_XFERCOUNT: {
        int16_t n = (int16_t)item;
        if (n == 0 || n < -1) return TWCC_BADVALUE;
        caps.xfercount = n;
        return TWCC_SUCCESS;
    }
    case ICAP_PIXELTYPE:
        if (item > TWPT_RGB) return TWCC_BADVALUE;
        caps.pixeltype = (uint16_t)item;
        return TWCC_SUCCESS;
    case ICAP_UNITS:
        if (item != 0) return TWCC_BADVALUE;               /* inches only */
        caps.units = 0;
        return TWCC_SUCCESS;
    case ICAP_XFERMECH:
        if (item != 0) return TWCC_BADVALUE;               /* native transfer only */
        caps.xfermech = 0;
        return TWCC_SUCCESS;
    case ICAP_SUPPORTEDSIZES:
        if (item != TWSS_NONE && item != TWSS_A4 && item != TWSS_USLETTER && item != TWSS_USLEGAL)
            return TWCC_BADVALUE;
        caps.size = (uint16_t)item;
        return TWCC_SUCCESS;
    case CAP_FEEDERENABLED: caps.feeder = item != 0; return TWCC_SUCCESS;
    case CAP_AUTOFEED: caps.autofeed = item != 0; return TWCC_SUCCESS;
    case CAP_INDICATORS: caps.indicators = item != 0; return TWCC_SUCCESS;
    case CAP_DUPLEXENABLED: caps.duplex = item != 0; return TWCC_SUCCESS;
    case ICAP_XRESOLUTION:
    case ICAP_YRESOLUTION: {
        double v = from_fix32(item), r = v;
        if (r < 50) r = 50;                                /* the optics: 50 to 600 dpi */
        if (r > 600) r = 600;
        r = flr(r + 0.5);
        if (r != v) *changed = 1;
        if (cap == ICAP_XRESOLUTION) caps.xres = r; else caps.yres = r;
        return TWCC_SUCCESS;
    }
    case CAP_FEEDERLOADED: case CAP_UICONTROLLABLE: case CAP_DUPLEX:
        return TWCC_CAPBADOPERATION;                       /* read-only */
    default:
        return TWCC_CAPUNSUPPORTED;
    }
}

static uint16_t fail(uint16_t *cc, uint16_t code) { *cc = code; return TWRC_FAILURE; }

static uint16_t capability(uint16_t msg, TW_CAPABILITY *c)
{
    if (!c) return fail(&src_cc, TWCC_BADVALUE);
    int type = cap_type(c->Cap);
    if (type < 0) return fail(&src_cc, TWCC_CAPUNSUPPORTED);
    switch (msg) {
    case MSG_SET: {
        if (src_state != 4) return fail(&src_cc, TWCC_SEQERROR);
        if (c->ConType != TWON_ONEVALUE || !c->hContainer) return fail(&src_cc, TWCC_BADVALUE);
        TW_ONEVALUE *ov = GlobalLock(c->hContainer);
        if (!ov) return fail(&src_cc, TWCC_BADVALUE);
        TW_ONEVALUE v = *ov;
        GlobalUnlock(c->hContainer);
        if (v.ItemType != type) return fail(&src_cc, TWCC_BADVALUE);
        int changed = 0;
        uint16_t cc = cap_store(c->Cap, v.Item, &changed);
        if (cc != TWCC_SUCCESS) return fail(&src_cc, cc);
        src_cc = TWCC_SUCCESS;
        return changed ? TWRC_CHECKSTATUS : TWRC_SUCCESS;
    }
    case MSG_RESET: {              /* back to the power-on value, then answered as MSG_GET */
        if (src_state != 4) return fail(&src_cc, TWCC_SEQERROR);
        int changed = 0;
        uint16_t cc = cap_store(c->Cap, cap_value(&power_on, c->Cap), &changed);
        if (cc != TWCC_SUCCESS && cc != TWCC_CAPBADOPERATION) return fail(&src_cc, cc);
    }
        /* fall through */
    case MSG_GET:
    case MSG_GETCURRENT:
    case MSG_GETDEFAULT: {
        uint32_t item = cap_value(msg == MSG_GETDEFAULT ? &power_on : &caps, c->Cap);
        void *h = GlobalAlloc(GHND, sizeof(TW_ONEVALUE));
        if (!h) return fail(&src_cc, TWCC_LOWMEMORY);
        TW_ONEVALUE *ov = GlobalLock(h);
        ov->ItemType = (uint16_t)type;
        ov->Item = item;
        GlobalUnlock(h);
        c->ConType = TWON_ONEVALUE;
        c->hContainer = h;
        src_cc = TWCC_SUCCESS;
        return TWRC_SUCCESS;
    }
    default:
        return fail(&src_cc, TWCC_BADPROTOCOL);
    }
}

/* ---- the source's triplets ---- */
static uint16_t source_entry(uint32_t dg, uint16_t dat, uint16_t msg, void *data)
{
    if (dg == DG_CONTROL && dat == DAT_STATUS && msg == MSG_GET) {
        if (!data) return TWRC_FAILURE;
        TW_STATUS *s = data;
        s->ConditionCode = src_cc;
        s->Data = 0;
        return TWRC_SUCCESS;
    }
    if (dg == DG_CONTROL && dat == DAT_CAPABILITY)
        return capability(msg, data);

    if (dg == DG_CONTROL && dat == DAT_USERINTERFACE && msg == MSG_ENABLEDS) {
        TW_USERINTERFACE *ui = data;
        if (!ui) return fail(&src_cc, TWCC_BADVALUE);
        if (src_state != 4) return fail(&src_cc, TWCC_SEQERROR);
        job_glass = !caps.feeder;
        job_sides = caps.duplex ? 2 : 1;
        if (job_glass) job_pages_left = 1;
        else {
            if (sheets_loaded == 0) return fail(&src_cc, TWCC_NOMEDIA);
            job_pages_left = sheets_loaded * job_sides;
        }
        if (caps.xfercount > 0 && job_pages_left > caps.xfercount) job_pages_left = caps.xfercount;
        job_page_no = 0;
        job_failed = 0;
        src_state = 5;
        event_pending = 1;         /* the paper is ready: MSG_XFERREADY on the next DAT_EVENT */
        src_cc = TWCC_SUCCESS;
        /* this source has no dialog of its own: asked for one, it scans without it */
        return ui->ShowUI ? TWRC_CHECKSTATUS : TWRC_SUCCESS;
    }
    if (dg == DG_CONTROL && dat == DAT_USERINTERFACE && msg == MSG_DISABLEDS) {
        if (src_state != 5) return fail(&src_cc, TWCC_SEQERROR);
        src_state = 4;
        event_pending = 0;
        src_cc = TWCC_SUCCESS;
        return TWRC_SUCCESS;
    }
    if (dg == DG_CONTROL && dat == DAT_EVENT && msg == MSG_PROCESSEVENT) {
        TW_EVENT *ev = data;
        if (!ev) return fail(&src_cc, TWCC_BADVALUE);
        if (src_state < 5) return fail(&src_cc, TWCC_SEQERROR);
        src_cc = TWCC_SUCCESS;
        if (event_pending && src_state == 5) {
            event_pending = 0;
            src_state = 6;
            ev->TWMessage = MSG_XFERREADY;
            return TWRC_DSEVENT;
        }
        ev->TWMessage = MSG_NULL;
        return TWRC_NOTDSEVENT;
    }
    if (dg == DG_IMAGE && dat == DAT_IMAGEINFO && msg == MSG_GET) {
        TW_IMAGEINFO *ii = data;
        if (!ii) return fail(&src_cc, TWCC_BADVALUE);
        if (src_state != 6 && src_state != 7) return fail(&src_cc, TWCC_SEQERROR);
        int w, h, bpp;
        page_geometry(&w, &h, &bpp);
        memset(ii, 0, sizeof *ii);
        uint32_t fx = to_fix32(caps.xres), fy = to_fix32(caps.yres);
        memcpy(&ii->XResolution, &fx, 4);
        memcpy(&ii->YResolution, &fy, 4);
        ii->ImageWidth = w;
        ii->ImageLength = h;
        ii->SamplesPerPixel = bpp == 24 ? 3 : 1;
        for (int i = 0; i < ii->SamplesPerPixel; i++) ii->BitsPerSample[i] = bpp == 1 ? 1 : 8;
        ii->BitsPerPixel = (int16_t)bpp;
        ii->Planar = 0;
        ii->PixelType = (int16_t)caps.pixeltype;
        ii->Compression = 0;       /* TWCP_NONE */
        src_cc = TWCC_SUCCESS;
        return TWRC_SUCCESS;
    }
    if (dg == DG_IMAGE && dat == DAT_IMAGENATIVEXFER && msg == MSG_GET) {
        if (!data) return fail(&src_cc, TWCC_BADVALUE);
        if (src_state != 6) return fail(&src_cc, TWCC_SEQERROR);
        *(void **)data = NULL;
        int number = job_page_no + 1;
        if (!job_glass && (number - 1) % job_sides == 0) {
            /* the front of a new sheet: it leaves the feeder */
            sheets_loaded--;
            sheets_fed++;
            if (sheets_fed == jam_sheet) {
                job_failed = 1;
                return fail(&src_cc, TWCC_PAPERJAM);
            }
        }
        void *hdib = make_dib(number);
        if (!hdib) return fail(&src_cc, TWCC_LOWMEMORY);
        job_page_no = number;
        *(void **)data = hdib;
        src_state = 7;
        src_cc = TWCC_SUCCESS;
        return TWRC_XFERDONE;
    }
    if (dg == DG_CONTROL && dat == DAT_PENDINGXFERS) {
        TW_PENDINGXFERS *px = data;
        if (!px) return fail(&src_cc, TWCC_BADVALUE);
        if (msg == MSG_GET) {
            if (src_state < 4) return fail(&src_cc, TWCC_SEQERROR);
            px->Count = (uint16_t)(src_state >= 6 ? job_pages_left : 0);
        } else if (msg == MSG_ENDXFER) {
            if (src_state != 6 && src_state != 7) return fail(&src_cc, TWCC_SEQERROR);
            if (job_failed) {
                /* the jammed sheet's sides are lost; the sheets behind it stay in the feeder */
                int sides_of_jammed = job_sides - job_page_no % job_sides;
                job_pages_left -= sides_of_jammed;
                job_page_no += sides_of_jammed;
                job_failed = 0;
            } else job_pages_left--;
            if (job_pages_left < 0) job_pages_left = 0;
            px->Count = (uint16_t)job_pages_left;
            src_state = job_pages_left > 0 ? 6 : 5;
        } else if (msg == MSG_RESET) {
            if (src_state != 6 && src_state != 7) return fail(&src_cc, TWCC_SEQERROR);
            job_pages_left = 0;
            px->Count = 0;
            src_state = 5;
        } else return fail(&src_cc, TWCC_BADPROTOCOL);
        px->EOJ = 0;
        src_cc = TWCC_SUCCESS;
        return TWRC_SUCCESS;
    }
    return fail(&src_cc, TWCC_BADPROTOCOL);
}

/* ---- the DSM's own triplets ---- */
static uint16_t dsm_entry(TW_IDENTITY *app, uint32_t dg, uint16_t dat, uint16_t msg, void *data)
{
    if (dg == DG_CONTROL && dat == DAT_STATUS && msg == MSG_GET) {
        if (!data) return TWRC_FAILURE;
        TW_STATUS *s = data;
        s->ConditionCode = dsm_cc;
        s->Data = 0;
        return TWRC_SUCCESS;
    }
    if (dg == DG_CONTROL && dat == DAT_PARENT && msg == MSG_OPENDSM) {
        /* the application's window: the source signals through its message loop */
        if (!data || !*(void **)data) return fail(&dsm_cc, TWCC_BADVALUE);
        if (dsm_open) return fail(&dsm_cc, TWCC_SEQERROR);
        dsm_open = 1;
        app->Id = APP_ID;
        if (app->SupportedGroups & DF_APP2) app->SupportedGroups |= DF_DSM2;
        sheets_loaded = env_int("TWAIN_STUB_SHEETS", 3);
        jam_sheet = env_int("TWAIN_STUB_JAM", 0);
        sheets_fed = 0;
        dsm_cc = TWCC_SUCCESS;
        return TWRC_SUCCESS;
    }
    if (!dsm_open || app->Id != APP_ID) return fail(&dsm_cc, TWCC_SEQERROR);
    if (dg == DG_CONTROL && dat == DAT_PARENT && msg == MSG_CLOSEDSM) {
        if (src_state > 3) return fail(&dsm_cc, TWCC_SEQERROR);
        dsm_open = 0;
        app->Id = 0;
        dsm_cc = TWCC_SUCCESS;
        return TWRC_SUCCESS;
    }
    if (dg == DG_CONTROL && dat == DAT_IDENTITY) {
        static int listed;         /* sources handed out by GETFIRST/GETNEXT */
        TW_IDENTITY *id = data;
        if (!id) return fail(&dsm_cc, TWCC_BADVALUE);
        switch (msg) {
        case MSG_GETFIRST:
        case MSG_GETDEFAULT:
            source_identity(id);
            listed = 1;
            dsm_cc = TWCC_SUCCESS;
            return TWRC_SUCCESS;
        case MSG_GETNEXT:
            if (!listed) return fail(&dsm_cc, TWCC_SEQERROR);
            dsm_cc = TWCC_SUCCESS;
            return TWRC_ENDOFLIST;         /* one source only */
        case MSG_OPENDS: {
            TW_IDENTITY mine;
            source_identity(&mine);
            int match = id->Id ? id->Id == mine.Id
                               : !id->ProductName[0] || strncmp(id->ProductName, mine.ProductName, 34) == 0;
            if (!match) return fail(&dsm_cc, TWCC_NODS);
            if (src_state > 3) return fail(&dsm_cc, TWCC_MAXCONNECTIONS);
            *id = mine;
            caps = power_on;
            src_state = 4;
            src_cc = TWCC_SUCCESS;
            dsm_cc = TWCC_SUCCESS;
            return TWRC_SUCCESS;
        }
        case MSG_CLOSEDS:
            if (id->Id != SOURCE_ID) return fail(&dsm_cc, TWCC_NODS);
            if (src_state != 4) return fail(&dsm_cc, TWCC_SEQERROR);
            src_state = 3;
            dsm_cc = TWCC_SUCCESS;
            return TWRC_SUCCESS;
        }
    }
    return fail(&dsm_cc, TWCC_BADPROTOCOL);
}

uint16_t DSM_Entry(TW_IDENTITY *origin, TW_IDENTITY *dest, uint32_t dg, uint16_t dat, uint16_t msg, void *data)
{
    if (!origin) return fail(&dsm_cc, TWCC_BADPROTOCOL);
    if (!dest) return dsm_entry(origin, dg, dat, msg, data);
    if (!dsm_open || origin->Id != APP_ID) return fail(&dsm_cc, TWCC_SEQERROR);
    if (dest->Id != SOURCE_ID || src_state < 4) {
        /* a status question about a source that is not open is the DSM's to answer */
        if (dg == DG_CONTROL && dat == DAT_STATUS && msg == MSG_GET) return dsm_entry(origin, dg, dat, msg, data);
        return fail(&dsm_cc, TWCC_BADDEST);
    }
    return source_entry(dg, dat, msg, data);
}
