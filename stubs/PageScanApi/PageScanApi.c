/*
 * Stand-in for the full-page ID scanner and its native library PageScanApi.native.dll, which are
 * not here. It exports the functions that Calrefen.FullPage's Api calls, with the signatures and
 * struct layouts of Dll.cs and PageScannet.cs, and returns Dll.cs's psa* codes.
 *
 * The scanner is a folder, named by the environment variable PAGESCAN_DIR:
 *   - the device is plugged while the folder exists;
 *   - device.txt holds its identity and what it measures, as Key=value lines (the PropertyKey
 *     names, and Version, Number, Features, BatteryChargeLevel, DisplayWidth, DisplayHeight,
 *     AmbientLightArtifacts, DocumentMotion, UvDull, B900Ink); a key the file lacks is absent;
 *   - a document lies on the glass while visible.ppm is there; infrared.ppm, ultraviolet.ppm,
 *     ultravioletvisible.ppm and face.ppm (binary PPM) are its other images, ocr.txt, msr.txt
 *     and barcode.txt its data, all taken as they are when Scan runs;
 *   - touch.txt ("down X Y" or "up X Y") is one touch on the display, taken by the poll;
 *   - what the display shows is written back as display.ppm and display.txt.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <jpeglib.h>
#include <png.h>

enum { psaSuccess = 0, psaFail = 1, psaDevice_NotFound = 51, psaDevice_NotConnected = 52,
       psaDevice_AlreadyConnected = 53, psaUnsupportedFunction = 98 };
enum { logError = 18, logDebug = 21 };
enum { LIGHTS = 4, FACE = 4 };

#pragma pack(push, 1)
typedef struct { char CompileDate[12], CompileTime[9]; int32_t Version, Number; } TPSAAPIInfo;
typedef struct {
    char CompileDate[12], CompileTime[9];
    bool Support_UV, Support_Color, Support_Barcode, Support_MSR, Support_Display,
         Support_ExtStatusLed, Support_ExtBuzzer;
    int32_t Version, Number;
} TPSADeviceInfo;
typedef struct { uint8_t Volume; int32_t Duration, HighTime, LowTime; } TPSABuzzerSettings2;
typedef struct { uint32_t ScanIRLight, ScanUvOnlyLight, ScanUV3Light, ScanVisibleLight; int32_t Resolution; uint32_t ScanFlags; } TPSAScanSettingsEx;
typedef struct { bool Enabled; uint8_t Color, Usage; uint32_t Duration, HighTime, LowTime; } TPSAStatusLEDSettings;
#pragma pack(pop)

typedef void (*TOnDebug)(int, const char *, const char *, int, const char *, const char *);
typedef void (*TOnDevicePlug)(bool);
typedef void (*TOnDocumentInsert)(int32_t *);
typedef void (*TOnEvent)(void);
typedef void (*TOnTouchDisplay)(int32_t, float, float);

typedef struct { int w, h; unsigned char *px; } image;         /* packed RGB, red first */
typedef struct { unsigned char *data; size_t len; } bytes;
typedef struct slot { uint32_t page, position; image img; struct slot *next; } slot;

static pthread_mutex_t mx = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int lastError;
static char lastMessage[512];
static TOnDebug onDebug;
static int debugLevel = 16;
static TOnDevicePlug onPlug;
static TOnDocumentInsert onDocument;
static TOnEvent onRemove, onOcr, onMsr, onBarcode;
static TOnTouchDisplay onTouch;

static bool connected, autoReset;
/* The light order of the scan settings is Dll.cs's: lsIr, lsVisible, lsUvOnly, lsUv3LED. */
static TPSAScanSettingsEx settings = { 0, 0, 0, 0, 2, 0 };
static double exposure[LIGHTS], thumbnailExposure = 1.0;
static TPSAStatusLEDSettings leds[2];
static bool statusLedInUse;
static uint8_t extLedColor;
static TPSABuzzerSettings2 buzzer;
static time_t clockOffset;
static bytes config, firmware, ocr, msr, barcode, prepared, thumbnail;
static image scanned[LIGHTS + 1];                               /* the four lights, then the face */
static int thumbnailW, thumbnailH;
static slot *slots;
static char *displayText;
static image displayImage;
static int ambientLight = -1;

/* ---- logging and errors ---- */

static void logLine(int level, const char *function, const char *fmt, ...)
{
    if (!onDebug || level > debugLevel)
        return;
    char message[600], thread[32];
    va_list args;
    va_start(args, fmt);
    vsnprintf(message, sizeof message, fmt, args);
    va_end(args);
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    snprintf(thread, sizeof thread, "%lu", (unsigned long)pthread_self());
    onDebug((int)(now.tv_sec * 1000 + now.tv_nsec / 1000000), thread, "PageScanApi", level, function, message);
}

static int failWith(int code, const char *function, const char *fmt, ...)
{
    va_list args;
    va_start(args, fmt);
    vsnprintf(lastMessage, sizeof lastMessage, fmt, args);
    va_end(args);
    lastError = code;
    logLine(logError, function, "%s", lastMessage);
    return code;
}

#define BEGIN pthread_mutex_lock(&mx); logLine(logDebug, __func__, "call")
#define END(r) do { int result_ = (r); pthread_mutex_unlock(&mx); return result_; } while (0)
#define FAIL(code, ...) END(failWith(code, __func__, __VA_ARGS__))
#define NEED_DEVICE if (!connected) FAIL(psaDevice_NotConnected, "Not connected to a device")

/* ---- the folder ---- */

static const char *folder(void)
{
    const char *dir = getenv("PAGESCAN_DIR");
    return dir ? dir : "";
}

static char *pathOf(const char *name)
{
    static __thread char path[4096];
    snprintf(path, sizeof path, "%s/%s", folder(), name);
    return path;
}

static bool exists(const char *name)
{
    struct stat st;
    return stat(name ? pathOf(name) : folder(), &st) == 0;
}

static bytes readFile(const char *name)
{
    bytes b = { NULL, 0 };
    FILE *f = fopen(pathOf(name), "rb");
    if (!f)
        return b;
    fseek(f, 0, SEEK_END);
    b.len = ftell(f);
    rewind(f);
    b.data = malloc(b.len + 1);
    b.len = fread(b.data, 1, b.len, f);
    b.data[b.len] = 0;
    fclose(f);
    return b;
}

static void setBytes(bytes *to, const void *data, size_t len)
{
    free(to->data);
    to->data = len ? malloc(len) : NULL;
    to->len = len;
    if (len)
        memcpy(to->data, data, len);
}

/* The value of Key in device.txt, or NULL. */
static const char *identity(const char *key)
{
    static __thread char value[256];
    bytes file = readFile("device.txt");
    const char *found = NULL;
    char *rest = NULL;
    for (char *line = file.data ? strtok_r((char *)file.data, "\r\n", &rest) : NULL; line && !found; line = strtok_r(NULL, "\r\n", &rest)) {
        char *eq = strchr(line, '=');
        if (eq && (size_t)(eq - line) == strlen(key) && !strncmp(line, key, eq - line)) {
            snprintf(value, sizeof value, "%s", eq + 1);
            found = value;
        }
    }
    free(file.data);
    return found;
}

static bool identityNumber(const char *key, double *out)
{
    const char *text = identity(key);
    char *end;
    if (!text || !*text)
        return false;
    *out = strtod(text, &end);
    return *end == 0;
}

static long identityInt(const char *key)
{
    const char *text = identity(key);
    return text ? strtol(text, NULL, 0) : 0;
}

/* Reads a binary PPM (P6, maxval 255). */
static image readPpm(const char *name)
{
    image img = { 0, 0, NULL };
    bytes file = readFile(name);
    int w, h, max, used = 0;
    if (file.data && sscanf((char *)file.data, "P6 %d %d %d%n", &w, &h, &max, &used) == 3 && max == 255
        && file.len >= (size_t)used + 1 + (size_t)w * h * 3) {
        img.w = w;
        img.h = h;
        img.px = malloc((size_t)w * h * 3);
        memcpy(img.px, file.data + used + 1, (size_t)w * h * 3);
    }
    free(file.data);
    return img;
}

static void writePpm(const char *name, const image *img)
{
    FILE *f = fopen(pathOf(name), "wb");
    if (!f)
        return;
    fprintf(f, "P6\n%d %d\n255\n", img->w, img->h);
    fwrite(img->px, 1, (size_t)img->w * img->h * 3, f);
    fclose(f);
}

static void readData(void)
{
    bytes text[3] = { readFile("ocr.txt"), readFile("msr.txt"), readFile("barcode.txt") };
    bytes *to[3] = { &ocr, &msr, &barcode };
    for (int i = 0; i < 3; i++) {
        free(to[i]->data);
        *to[i] = text[i];
    }
}

/* ---- resolution ---- */

static int dpiOf(int resolution)
{
    static const int dpi[] = { 0, 150, 240, 300, 450, 600 };
    return resolution > 0 && resolution <= 5 ? dpi[resolution] : 0;
}

static int pixelsPerMeter(int resolution)
{
    return (int)(dpiOf(resolution) / 0.0254 + 0.5);
}

/* ---- image encoders ---- */

static bytes encodeBmp(const image *img)
{
    int stride = (img->w * 3 + 3) & ~3;
    bytes b = { calloc(1, 54 + (size_t)stride * img->h), 54 + (size_t)stride * img->h };
    uint32_t header[13] = { (uint32_t)b.len, 0, 54, 40, (uint32_t)img->w, (uint32_t)img->h, 1 | (24 << 16), 0,
                            (uint32_t)stride * img->h, (uint32_t)pixelsPerMeter(settings.Resolution),
                            (uint32_t)pixelsPerMeter(settings.Resolution), 0, 0 };
    b.data[0] = 'B';
    b.data[1] = 'M';
    memcpy(b.data + 2, header, sizeof header);
    for (int y = 0; y < img->h; y++)
        for (int x = 0; x < img->w; x++) {
            unsigned char *from = img->px + ((size_t)y * img->w + x) * 3;
            unsigned char *to = b.data + 54 + (size_t)(img->h - 1 - y) * stride + x * 3;
            to[0] = from[2];
            to[1] = from[1];
            to[2] = from[0];
        }
    return b;
}

static bytes encodePng(const image *img, int level)
{
    bytes b = { NULL, 0 };
    FILE *f = open_memstream((char **)&b.data, &b.len);
    png_structp png = png_create_write_struct(PNG_LIBPNG_VER_STRING, NULL, NULL, NULL);
    png_infop info = png_create_info_struct(png);
    png_init_io(png, f);
    png_set_compression_level(png, level < 0 || level > 9 ? 6 : level);
    png_set_IHDR(png, info, img->w, img->h, 8, PNG_COLOR_TYPE_RGB, PNG_INTERLACE_NONE,
                 PNG_COMPRESSION_TYPE_DEFAULT, PNG_FILTER_TYPE_DEFAULT);
    png_write_info(png, info);
    for (int y = 0; y < img->h; y++)
        png_write_row(png, img->px + (size_t)y * img->w * 3);
    png_write_end(png, NULL);
    png_destroy_write_struct(&png, &info);
    fclose(f);
    return b;
}

static bytes encodeJpeg(const image *img, int quality)
{
    bytes b = { NULL, 0 };
    FILE *f = open_memstream((char **)&b.data, &b.len);
    struct jpeg_compress_struct jpeg;
    struct jpeg_error_mgr error;
    jpeg.err = jpeg_std_error(&error);
    jpeg_create_compress(&jpeg);
    jpeg_stdio_dest(&jpeg, f);
    jpeg.image_width = img->w;
    jpeg.image_height = img->h;
    jpeg.input_components = 3;
    jpeg.in_color_space = JCS_RGB;
    jpeg_set_defaults(&jpeg);
    jpeg_set_quality(&jpeg, quality < 0 || quality > 100 ? 80 : quality, TRUE);
    jpeg_start_compress(&jpeg, TRUE);
    while (jpeg.next_scanline < jpeg.image_height) {
        JSAMPROW row = img->px + (size_t)jpeg.next_scanline * img->w * 3;
        jpeg_write_scanlines(&jpeg, &row, 1);
    }
    jpeg_finish_compress(&jpeg);
    jpeg_destroy_compress(&jpeg);
    fclose(f);
    return b;
}

/* ---- the poll: plug, document and touch ---- */

/* What one round of the poll has seen, with the callbacks to tell it to. */
typedef struct {
    TOnDevicePlug plug;
    bool plugged;
    TOnDocumentInsert inserted;
    TOnEvent removed, ocrRead, msrRead, barcodeRead;
    TOnTouchDisplay touch;
    bool touchDown;
    float x, y;
} events;

/* The managed runtime's own test for shutdown, where the process has one (Mono exports it). */
static int (*runtimeShuttingDown)(void);

/* Runs on a thread of its own for each round, which ends after it: a thread that stays attached
   to the managed runtime would keep the process from exiting. A round that starts once the
   runtime has begun to shut down calls nothing: a thread that attaches to it then can crash the
   process as it exits. */
static void *dispatch(void *seen)
{
    events *e = seen;
    int32_t waitForDocMode = 0;
    if (runtimeShuttingDown && runtimeShuttingDown())
        return NULL;
    if (e->plug)
        e->plug(e->plugged);
    if (e->removed)
        e->removed();
    if (e->inserted)
        e->inserted(&waitForDocMode);
    if (e->ocrRead)
        e->ocrRead();
    if (e->msrRead)
        e->msrRead();
    if (e->barcodeRead)
        e->barcodeRead();
    if (e->touch)
        e->touch(e->touchDown, e->x, e->y);
    return NULL;
}

static void *poll(void *unused)
{
    bool plugged = exists(NULL), document = plugged && exists("visible.ppm");
    (void)unused;
    for (;;) {
        usleep(100000);
        events e;
        memset(&e, 0, sizeof e);
        bool nowPlugged = exists(NULL), nowDocument = nowPlugged && exists("visible.ppm");
        pthread_mutex_lock(&mx);
        if (nowPlugged != plugged) {
            plugged = e.plugged = nowPlugged;
            if (!plugged)
                connected = false;
            e.plug = onPlug;
        }
        if (nowDocument != document) {
            document = nowDocument;
            if (document) {
                readData();
                e.inserted = onDocument;
                e.ocrRead = ocr.len ? onOcr : NULL;
                e.msrRead = msr.len ? onMsr : NULL;
                e.barcodeRead = barcode.len ? onBarcode : NULL;
            } else
                e.removed = onRemove;
        }
        bytes touch = readFile("touch.txt");
        char state[8];
        if (touch.data && sscanf((char *)touch.data, "%7s %f %f", state, &e.x, &e.y) == 3) {
            unlink(pathOf("touch.txt"));
            e.touch = onTouch;
            e.touchDown = !strcmp(state, "down");
        }
        free(touch.data);
        pthread_mutex_unlock(&mx);
        if (e.plug || e.inserted || e.removed || e.ocrRead || e.msrRead || e.barcodeRead || e.touch) {
            pthread_t thread;
            pthread_create(&thread, NULL, dispatch, &e);
            pthread_join(thread, NULL);
        }
    }
    return NULL;
}

__attribute__((constructor)) static void startPoll(void)
{
    pthread_t thread;
    runtimeShuttingDown = (int (*)(void))dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
    pthread_create(&thread, NULL, poll, NULL);
    pthread_detach(thread);
}

/* ---- errors, logging and callbacks ---- */

void GetLastPSAError(int *error, char *message, int maxLength)
{
    pthread_mutex_lock(&mx);
    *error = lastError;
    snprintf(message, maxLength, "%s", lastMessage);
    pthread_mutex_unlock(&mx);
}

void SetupDebug(TOnDebug callback, int level)
{
    pthread_mutex_lock(&mx);
    onDebug = callback;
    debugLevel = level;
    logLine(logDebug, __func__, "call");
    pthread_mutex_unlock(&mx);
}

#define CALLBACK_SETUP(name, type, field) \
    void name(type callback) { pthread_mutex_lock(&mx); field = callback; pthread_mutex_unlock(&mx); }
CALLBACK_SETUP(SetupOnDevicePlugCallback, TOnDevicePlug, onPlug)
CALLBACK_SETUP(SetupOnDocumentCallback, TOnDocumentInsert, onDocument)
CALLBACK_SETUP(SetupOnDocumentRemoveCallback, TOnEvent, onRemove)
CALLBACK_SETUP(SetupOnOcrCallback, TOnEvent, onOcr)
CALLBACK_SETUP(SetupOnMsrCallback, TOnEvent, onMsr)
CALLBACK_SETUP(SetupOnBarcodeCallback, TOnEvent, onBarcode)
CALLBACK_SETUP(SetupOnTouchDisplayCallback, TOnTouchDisplay, onTouch)

/* ---- connection and identity ---- */

int ConnectToDevice(void)
{
    BEGIN;
    if (!exists(NULL))
        FAIL(psaDevice_NotFound, "No device found at '%s'", folder());
    if (connected)
        FAIL(psaDevice_AlreadyConnected, "Already connected to the device");
    connected = true;
    END(psaSuccess);
}

int DisconnectFromDevice(void)
{
    BEGIN;
    NEED_DEVICE;
    connected = false;
    END(psaSuccess);
}

int ResetDevice(void)
{
    BEGIN;
    NEED_DEVICE;
    for (int i = 0; i <= LIGHTS; i++) {
        free(scanned[i].px);
        scanned[i] = (image){ 0, 0, NULL };
    }
    END(psaSuccess);
}

bool IsDeviceConnected(void)
{
    pthread_mutex_lock(&mx);
    bool result = connected;
    pthread_mutex_unlock(&mx);
    return result;
}

bool IsDevicePlugged(void)
{
    return exists(NULL);
}

const char *GetDllVersion(void)
{
    return "4.0.1";
}

int GetAPIInfo(TPSAAPIInfo *info)
{
    BEGIN;
    snprintf(info->CompileDate, sizeof info->CompileDate, "%s", __DATE__);
    snprintf(info->CompileTime, sizeof info->CompileTime, "%s", __TIME__);
    info->Version = 4;
    info->Number = 0;
    END(psaSuccess);
}

int GetSystemInfo(TPSADeviceInfo *info)
{
    BEGIN;
    NEED_DEVICE;
    const char *date = identity("DeviceFirmwareDate");
    snprintf(info->CompileDate, sizeof info->CompileDate, "%s", date ? date : "");
    const char *compileTime = identity("DeviceFirmwareTime");
    snprintf(info->CompileTime, sizeof info->CompileTime, "%s", compileTime ? compileTime : "");
    long features = identityInt("Features");
    bool *support = &info->Support_UV;
    for (int i = 0; i < 7; i++)
        support[i] = (features >> i) & 1;
    info->Version = (int32_t)identityInt("Version");
    info->Number = (int32_t)identityInt("Number");
    END(psaSuccess);
}

int GetSystemInfoFlags(uint32_t *flags)
{
    BEGIN;
    NEED_DEVICE;
    *flags = (uint32_t)identityInt("Features");
    END(psaSuccess);
}

int GetSystemVidPid(int32_t *vid, int32_t *pid)
{
    BEGIN;
    NEED_DEVICE;
    *vid = (int32_t)identityInt("DeviceVid");
    *pid = (int32_t)identityInt("DevicePid");
    END(psaSuccess);
}

/* ---- properties: PropertyKey's names in device.txt ---- */

static const char *propertyName(uint32_t key)
{
    static const struct { uint32_t key; const char *name; } names[] = {
        { 1, "DllCompileDate" }, { 2, "DllCompileTime" }, { 3, "DllVersionString" }, { 4, "ApiVersionString" },
        { 20, "DeviceVid" }, { 21, "DevicePid" }, { 22, "DeviceFirmwareDate" }, { 23, "DeviceFirmwareTime" },
        { 24, "DeviceFirmwareVersionString" }, { 25, "DeviceFirmwareVersionMajor" },
        { 26, "DeviceFirmwareVersionMinor" }, { 30, "DeviceBarcodeFirmwareRevisionInfo" },
        { 51, "DeviceProductionId" }, { 52, "DeviceSerialNumber" }, { 53, "DevicePcbRevision" },
        { 54, "DeviceIlluminationRevision" }, { 55, "DeviceIlluminationRevisionVerbose" },
        { 56, "DeviceIlluminationGeneration" }, { 57, "DeviceIlluminationGenerationVerbose" },
        { 58, "DeviceIlluminationVariant" }, { 59, "DeviceIlluminationVariantVerbose" },
        { 100, "DeviceSupportUvLight" }, { 101, "DeviceSupportColor" }, { 102, "DeviceSupportBarcode" },
        { 103, "DeviceSupportMsr" }, { 104, "DeviceSupportTextDisplay" }, { 105, "DeviceSupportExternalStatusLed" },
        { 106, "DeviceSupportExternalBuzzer" }, { 107, "DeviceSupportGraphicalDisplay" },
        { 108, "DeviceSupportGlareReduction" }, { 109, "DeviceSupportBatteryChargeLevel" },
        { 110, "DeviceSupportRealTimeClock" },
    };
    for (size_t i = 0; i < sizeof names / sizeof names[0]; i++)
        if (names[i].key == key)
            return names[i].name;
    return "";
}

/* The property as text when it is there and, where number is given, when it is one. */
static const char *property(uint32_t key, double *number)
{
    const char *name = propertyName(key);
    if (number)
        return identityNumber(name, number) ? name : NULL;
    return identity(name);
}

bool HasPropertyString(uint32_t key)
{
    return property(key, NULL) != NULL;
}

bool HasPropertyInt(uint32_t key)
{
    double n;
    return property(key, &n) && n == (int32_t)n;
}

bool HasPropertyUInt(uint32_t key)
{
    double n;
    return property(key, &n) && n >= 0 && n == (uint32_t)n;
}

bool HasPropertyDouble(uint32_t key)
{
    double n;
    return property(key, &n) != NULL;
}

int GetPropertyStringSize(uint32_t key, int *size)
{
    BEGIN;
    const char *value = property(key, NULL);
    if (!value)
        FAIL(psaUnsupportedFunction, "The device has no property %u", key);
    *size = (int)strlen(value) + 1;
    END(psaSuccess);
}

int GetPropertyString(uint32_t key, char *buffer, int size)
{
    BEGIN;
    const char *value = property(key, NULL);
    if (!value)
        FAIL(psaUnsupportedFunction, "The device has no property %u", key);
    if ((int)strlen(value) >= size)
        FAIL(psaFail, "Buffer of %d bytes too small for property %u", size, key);
    strcpy(buffer, value);
    END(psaSuccess);
}

#define NUMBER_PROPERTY(name, type, test) \
    int name(uint32_t key, type *value) \
    { \
        BEGIN; \
        double n; \
        if (!property(key, &n) || !(test)) \
            FAIL(psaUnsupportedFunction, "The device has no property %u of that type", key); \
        *value = (type)n; \
        END(psaSuccess); \
    }
NUMBER_PROPERTY(GetPropertyInt, int32_t, n == (int32_t)n)
NUMBER_PROPERTY(GetPropertyUInt, uint32_t, n >= 0 && n == (uint32_t)n)
NUMBER_PROPERTY(GetPropertyDouble, double, true)

/* ---- what the device measures or has, from device.txt ---- */

static int measured(const char *function, const char *key, double *out)
{
    if (!connected)
        return failWith(psaDevice_NotConnected, function, "Not connected to a device");
    if (!identityNumber(key, out))
        return failWith(psaUnsupportedFunction, function, "The device does not report %s", key);
    return psaSuccess;
}

#define MEASURED(signature, key, type, assign) \
    int signature \
    { \
        BEGIN; \
        double n; \
        int result = measured(__func__, key, &n); \
        if (result == psaSuccess) \
            assign = (type)n; \
        END(result); \
    }
MEASURED(GetBatteryChargeLevel(int32_t *level), "BatteryChargeLevel", int32_t, *level)
MEASURED(EstimateDocumentMotion(int light, double *delta), "DocumentMotion", double, *delta)
MEASURED(CheckUvDullness(bool *dull), "UvDull", bool, *dull)
MEASURED(CheckB900Ink(bool *ink), "B900Ink", bool, *ink)
MEASURED(ThumbnailAmbientEstimateArtifacts(double *proportion), "AmbientLightArtifacts", double, *proportion)

int AmbientLightAnalyze(int resolution, int light)
{
    BEGIN;
    NEED_DEVICE;
    if (!dpiOf(resolution) || light < 0 || light >= LIGHTS)
        FAIL(psaFail, "Invalid resolution %d or light %d", resolution, light);
    ambientLight = light;
    END(psaSuccess);
}

int AmbientLightEstimateArtifacts(double *proportion)
{
    BEGIN;
    if (ambientLight < 0)
        FAIL(psaFail, "AmbientLightAnalyze has not run");
    double n;
    int result = measured(__func__, "AmbientLightArtifacts", &n);
    if (result == psaSuccess)
        *proportion = n;
    END(result);
}

int GetDisplayDimensions(uint32_t *width, uint32_t *height)
{
    BEGIN;
    double w, h;
    int result = measured(__func__, "DisplayWidth", &w);
    if (result == psaSuccess)
        result = measured(__func__, "DisplayHeight", &h);
    if (result == psaSuccess) {
        *width = (uint32_t)w;
        *height = (uint32_t)h;
    }
    END(result);
}

/* ---- settings kept by the device ---- */

int SetAutoReset(bool enabled)
{
    BEGIN;
    NEED_DEVICE;
    autoReset = enabled;
    END(psaSuccess);
}

int GetAutoReset(bool *enabled)
{
    BEGIN;
    NEED_DEVICE;
    *enabled = autoReset;
    END(psaSuccess);
}

int SetScanSettingsEx(TPSAScanSettingsEx newSettings)
{
    BEGIN;
    NEED_DEVICE;
    if (!dpiOf(newSettings.Resolution))
        FAIL(psaFail, "Invalid resolution %d", newSettings.Resolution);
    settings = newSettings;
    END(psaSuccess);
}

int GetScanSettingsEx(TPSAScanSettingsEx *current)
{
    BEGIN;
    NEED_DEVICE;
    *current = settings;
    END(psaSuccess);
}

int SetExposureFactor(int light, double factor)
{
    BEGIN;
    NEED_DEVICE;
    if (light < 0 || light >= LIGHTS)
        FAIL(psaFail, "Invalid light %d", light);
    exposure[light] = factor;
    END(psaSuccess);
}

int ThumbnailSetExposureFactor(double factor)
{
    BEGIN;
    NEED_DEVICE;
    thumbnailExposure = factor;
    END(psaSuccess);
}

int GetResolutionInfo(int resolution, int32_t *width, int32_t *height, int32_t *ppmX, int32_t *ppmY)
{
    BEGIN;
    if (!dpiOf(resolution))
        FAIL(psaFail, "Invalid resolution %d", resolution);
    *width = scanned[1].w;
    *height = scanned[1].h;
    *ppmX = *ppmY = pixelsPerMeter(resolution);
    END(psaSuccess);
}

int GetCurrentPixelDensity(int32_t *ppmX, int32_t *ppmY)
{
    BEGIN;
    NEED_DEVICE;
    *ppmX = *ppmY = pixelsPerMeter(settings.Resolution);
    END(psaSuccess);
}

int SetStatusLEDSettings(bool active, TPSAStatusLEDSettings led)
{
    BEGIN;
    NEED_DEVICE;
    leds[active] = led;
    END(psaSuccess);
}

int GetStatusLEDSettings(bool active, TPSAStatusLEDSettings *led)
{
    BEGIN;
    NEED_DEVICE;
    *led = leds[active];
    END(psaSuccess);
}

int UseStatusLED(bool enabled)
{
    BEGIN;
    NEED_DEVICE;
    statusLedInUse = enabled;
    END(psaSuccess);
}

int SetExtStatusLED(uint8_t color)
{
    BEGIN;
    NEED_DEVICE;
    extLedColor = color;
    END(psaSuccess);
}

int SetBuzzerSettings2(TPSABuzzerSettings2 settings)
{
    BEGIN;
    NEED_DEVICE;
    buzzer = settings;
    END(psaSuccess);
}

int GetBuzzerSettings2(TPSABuzzerSettings2 *settings)
{
    BEGIN;
    NEED_DEVICE;
    *settings = buzzer;
    END(psaSuccess);
}

int UseBuzzer(void)
{
    BEGIN;
    NEED_DEVICE;
    logLine(logDebug, __func__, "buzz: volume %d for %d ms", buzzer.Volume, buzzer.Duration);
    END(psaSuccess);
}

int SetRealTimeClock(int year, int month, int day, int hour, int minute, int second)
{
    BEGIN;
    NEED_DEVICE;
    struct tm set = { second, minute, hour, day, month - 1, year - 1900, 0, 0, -1 };
    clockOffset = mktime(&set) - time(NULL);
    END(psaSuccess);
}

int GetRealTimeClock(int *year, int *month, int *day, int *hour, int *minute, int *second)
{
    BEGIN;
    NEED_DEVICE;
    time_t now = time(NULL) + clockOffset;
    struct tm t;
    localtime_r(&now, &t);
    *year = t.tm_year + 1900;
    *month = t.tm_mon + 1;
    *day = t.tm_mday;
    *hour = t.tm_hour;
    *minute = t.tm_min;
    *second = t.tm_sec;
    END(psaSuccess);
}

/* ---- configuration and firmware ---- */

int RequestPentaConfig(int *size)
{
    BEGIN;
    NEED_DEVICE;
    *size = (int)config.len;
    END(psaSuccess);
}

int GetPentaConfig(unsigned char *buffer)
{
    BEGIN;
    NEED_DEVICE;
    if (!config.len)
        FAIL(psaFail, "No configuration stored");
    memcpy(buffer, config.data, config.len);
    END(psaSuccess);
}

int SetPentaConfig(const unsigned char *buffer, int size)
{
    BEGIN;
    NEED_DEVICE;
    setBytes(&config, buffer, size);
    END(psaSuccess);
}

int UpdateDevice(uint32_t type, const unsigned char *buffer, int size)
{
    BEGIN;
    NEED_DEVICE;
    setBytes(type == 1 ? &config : &firmware, buffer, size);
    END(psaSuccess);
}

int UpdateFirmware(const unsigned char *data, size_t size, int lineCount, bool updateBootCode)
{
    BEGIN;
    NEED_DEVICE;
    int records = 0;
    for (size_t i = 0; i < size; i++)
        if (data[i] == ':' && (i == 0 || data[i - 1] == '\n' || data[i - 1] == '\r'))
            records++;
    if (records != lineCount)
        FAIL(psaFail, "The firmware has %d records, not %d", records, lineCount);
    setBytes(&firmware, data, size);
    END(psaSuccess);
}

/* ---- scanning ---- */

int IsDocumentPresent(bool *present)
{
    BEGIN;
    NEED_DEVICE;
    *present = exists("visible.ppm");
    END(psaSuccess);
}

int Scan(void)
{
    static const char *files[] = { "infrared.ppm", "visible.ppm", "ultraviolet.ppm", "ultravioletvisible.ppm", "face.ppm" };
    BEGIN;
    NEED_DEVICE;
    if (!exists("visible.ppm"))
        FAIL(psaFail, "No document on the scanner");
    uint32_t use[LIGHTS] = { settings.ScanIRLight, settings.ScanVisibleLight, settings.ScanUvOnlyLight, settings.ScanUV3Light };
    for (int i = 0; i <= LIGHTS; i++) {
        free(scanned[i].px);
        scanned[i] = i == FACE || (use[i] & 1) ? readPpm(files[i]) : (image){ 0, 0, NULL };
    }
    readData();
    END(psaSuccess);
}

enum { RAW, BMP, PNG, JPEG };
enum { WHOLE, DOCUMENT, FACIAL };

/* The Prepare half of a Prepare/Get pair: encodes the asked image into the prepared buffer. */
static int prepare(const char *function, int light, int clipping, int format, int level, size_t *size,
                   int32_t *width, int32_t *height, int32_t *bits)
{
    static const char *lights[] = { "infrared", "visible", "ultraviolet", "ultraviolet+visible" };
    pthread_mutex_lock(&mx);
    logLine(logDebug, function, "call");
    int result = psaSuccess;
    if (!connected)
        result = failWith(psaDevice_NotConnected, function, "Not connected to a device");
    else if (light < 0 || light >= LIGHTS)
        result = failWith(psaFail, function, "Invalid light %d", light);
    else {
        image *img = &scanned[clipping == FACIAL ? FACE : light];
        if (!img->px)
            result = failWith(psaFail, function, "No %s image scanned", clipping == FACIAL ? "face" : lights[light]);
        else {
            if (format == RAW) {
                setBytes(&prepared, img->px, (size_t)img->w * img->h * 3);
                *width = img->w;
                *height = img->h;
                *bits = 24;
            } else {
                bytes encoded = format == BMP ? encodeBmp(img) : format == PNG ? encodePng(img, level) : encodeJpeg(img, level);
                free(prepared.data);
                prepared = encoded;
            }
            *size = prepared.len;
        }
    }
    pthread_mutex_unlock(&mx);
    return result;
}

static int copyOut(const char *function, const bytes *from, void *buffer, size_t size)
{
    pthread_mutex_lock(&mx);
    logLine(logDebug, function, "call");
    int result = psaSuccess;
    if (!from->len)
        result = failWith(psaFail, function, "Nothing prepared");
    else if (size < from->len)
        result = failWith(psaFail, function, "Buffer of %zu bytes too small for %zu", size, from->len);
    else
        memcpy(buffer, from->data, from->len);
    pthread_mutex_unlock(&mx);
    return result;
}

#define PREPARE_RAW(name, clipping) \
    int name(int light, int optimize, int32_t *w, int32_t *h, int32_t *bits, size_t *size) \
    { return prepare(__func__, light, clipping, RAW, 0, size, w, h, bits); }
#define PREPARE(name, clipping, format) \
    int name(int light, int optimize, size_t *size) \
    { int32_t w, h, bits; return prepare(__func__, light, clipping, format, 0, size, &w, &h, &bits); }
#define PREPARE_LEVEL(name, clipping, format) \
    int name(int light, int optimize, short level, size_t *size) \
    { int32_t w, h, bits; return prepare(__func__, light, clipping, format, level, size, &w, &h, &bits); }
PREPARE_RAW(PrepareRawImage, WHOLE)
PREPARE_RAW(PrepareRawClippedDocumentImage, DOCUMENT)
PREPARE_RAW(PrepareRawFacialImage, FACIAL)
PREPARE(PrepareBmpImage, WHOLE, BMP)
PREPARE(PrepareBmpClippedDocumentImage, DOCUMENT, BMP)
PREPARE(PrepareBmpFacialImage, FACIAL, BMP)
PREPARE_LEVEL(PreparePngImage, WHOLE, PNG)
PREPARE_LEVEL(PreparePngClippedDocumentImage, DOCUMENT, PNG)
PREPARE_LEVEL(PreparePngFacialImage, FACIAL, PNG)
PREPARE_LEVEL(PrepareJpegImage, WHOLE, JPEG)
PREPARE_LEVEL(PrepareJpegClippedDocumentImage, DOCUMENT, JPEG)
PREPARE_LEVEL(PrepareJpegFacialImage, FACIAL, JPEG)

#define GET_PREPARED(name) \
    int name(void *buffer, size_t size) { return copyOut(__func__, &prepared, buffer, size); }
GET_PREPARED(GetRawImage)
GET_PREPARED(GetBmpImage)
GET_PREPARED(GetPngImage)
GET_PREPARED(GetJpegImage)

/* The document's size comes from its visible image and the pixel density; its shape from the
   sizes of ISO/IEC 7810. */
static bool documentSize(double *widthMm, double *heightMm)
{
    int ppm = pixelsPerMeter(settings.Resolution);
    if (!scanned[1].px || !ppm)
        return false;
    *widthMm = scanned[1].w * 1000.0 / ppm;
    *heightMm = scanned[1].h * 1000.0 / ppm;
    return true;
}

int GetClippedDocumentSizeMillimeters(double *widthMm, double *heightMm)
{
    BEGIN;
    NEED_DEVICE;
    if (!documentSize(widthMm, heightMm))
        FAIL(psaFail, "No document scanned");
    END(psaSuccess);
}

int GetClippedDocumentShape(int32_t *shape)
{
    static const double sizes[3][2] = { { 85.60, 53.98 }, { 105, 74 }, { 125, 88 } };
    BEGIN;
    NEED_DEVICE;
    double w, h;
    *shape = 0;
    if (documentSize(&w, &h)) {
        double longSide = w > h ? w : h, shortSide = w > h ? h : w;
        *shape = 9999;
        for (int i = 0; i < 3; i++)
            if (longSide > sizes[i][0] - 5 && longSide < sizes[i][0] + 5 && shortSide > sizes[i][1] - 5 && shortSide < sizes[i][1] + 5)
                *shape = i + 1;
    }
    END(psaSuccess);
}

/* ---- OCR, MSR and barcode ---- */

static int readText(const char *function, const bytes *text, int32_t *encoding, size_t *size)
{
    pthread_mutex_lock(&mx);
    logLine(logDebug, function, "call");
    int result = psaSuccess;
    if (!connected)
        result = failWith(psaDevice_NotConnected, function, "Not connected to a device");
    else {
        *encoding = 0;
        *size = text->len ? text->len + 1 : 0;
    }
    pthread_mutex_unlock(&mx);
    return result;
}

static int readBytes(const char *function, const bytes *data, bool *found, int32_t *length, size_t *size)
{
    int32_t encoding;
    int result = readText(function, data, &encoding, size);
    if (result == psaSuccess) {
        *found = data->len > 0;
        *length = (int32_t)data->len;
        *size = data->len;
    }
    return result;
}

static int copyText(const char *function, const bytes *text, char *buffer, size_t size)
{
    int result = copyOut(function, text, buffer, size);
    if (result == psaSuccess && size > text->len)
        buffer[text->len] = 0;
    return result;
}

int ReadOcrPc(int32_t *encoding, size_t *size) { return readText(__func__, &ocr, encoding, size); }
int ReadOcrDevice(int32_t *encoding, size_t *size) { return readText(__func__, &ocr, encoding, size); }
int GetOcrOutputPc(char *buffer, size_t size) { return copyText(__func__, &ocr, buffer, size); }
int GetOcrOutputDevice(char *buffer, size_t size) { return copyText(__func__, &ocr, buffer, size); }
int ReadMsr(bool *found, int32_t *length, size_t *size) { return readBytes(__func__, &msr, found, length, size); }
int GetMsrOutput(char *buffer, size_t size) { return copyOut(__func__, &msr, buffer, size); }
int ReadBarcode(bool *found, int32_t *length, size_t *size) { return readBytes(__func__, &barcode, found, length, size); }
int GetBarcodeOutput(char *buffer, size_t size) { return copyOut(__func__, &barcode, buffer, size); }

/* ---- thumbnail: the visible image as it lies now, in 8-bit grey ---- */

int ThumbnailRequest(int32_t *width, int32_t *height, size_t *size)
{
    BEGIN;
    NEED_DEVICE;
    image visible = readPpm("visible.ppm");
    if (!visible.px)
        FAIL(psaFail, "No document on the scanner");
    free(thumbnail.data);
    thumbnail.len = (size_t)visible.w * visible.h;
    thumbnail.data = malloc(thumbnail.len);
    for (size_t i = 0; i < thumbnail.len; i++) {
        unsigned char *p = visible.px + i * 3;
        thumbnail.data[i] = (unsigned char)((299 * p[0] + 587 * p[1] + 114 * p[2] + 500) / 1000);
    }
    free(visible.px);
    *width = thumbnailW = visible.w;
    *height = thumbnailH = visible.h;
    *size = thumbnail.len;
    END(psaSuccess);
}

int ThumbnailGetImage(unsigned char *buffer, size_t size)
{
    return copyOut(__func__, &thumbnail, buffer, size);
}

int ThumbnailGetResolutionInfo(int32_t *width, int32_t *height, int32_t *ppmX, int32_t *ppmY)
{
    BEGIN;
    NEED_DEVICE;
    *width = thumbnailW;
    *height = thumbnailH;
    *ppmX = *ppmY = pixelsPerMeter(settings.Resolution);
    END(psaSuccess);
}

/* ---- display: images stored per page and position; what it shows goes to the folder ---- */

static slot **findSlot(uint32_t page, uint32_t position)
{
    slot **s = &slots;
    while (*s && ((*s)->page != page || (*s)->position != position))
        s = &(*s)->next;
    return s;
}

/* Shows an image (or none) and a text (or none), and writes them to the folder. */
static void show(const image *img, const char *text)
{
    free(displayText);
    displayText = text ? strdup(text) : NULL;
    free(displayImage.px);
    displayImage = (image){ 0, 0, NULL };
    if (img) {
        displayImage = *img;
        displayImage.px = malloc((size_t)img->w * img->h * 3);
        memcpy(displayImage.px, img->px, (size_t)img->w * img->h * 3);
        writePpm("display.ppm", img);
    } else
        unlink(pathOf("display.ppm"));
    FILE *f = text ? fopen(pathOf("display.txt"), "w") : NULL;
    if (f) {
        fputs(text, f);
        fclose(f);
    } else if (!text)
        unlink(pathOf("display.txt"));
}

static image imageOf(const unsigned char *buffer, uint32_t width, uint32_t height)
{
    image img = { (int)width, (int)height, malloc((size_t)width * height * 3) };
    memcpy(img.px, buffer, (size_t)width * height * 3);
    return img;
}

int SetDisplayText(const char *text)
{
    BEGIN;
    NEED_DEVICE;
    show(NULL, text);
    END(psaSuccess);
}

int StoreDisplayImage(uint32_t page, uint32_t position, const unsigned char *buffer, uint32_t width, uint32_t height)
{
    BEGIN;
    NEED_DEVICE;
    slot **s = findSlot(page, position);
    if (!*s) {
        *s = calloc(1, sizeof(slot));
        (*s)->page = page;
        (*s)->position = position;
    }
    free((*s)->img.px);
    (*s)->img = imageOf(buffer, width, height);
    END(psaSuccess);
}

int ClearDisplayImage(uint32_t page, uint32_t position)
{
    BEGIN;
    NEED_DEVICE;
    slot **s = findSlot(page, position), *gone = *s;
    if (gone) {
        *s = gone->next;
        free(gone->img.px);
        free(gone);
    }
    END(psaSuccess);
}

int ShowDisplayImageAndText(uint32_t page, uint32_t position, const char *text)
{
    BEGIN;
    NEED_DEVICE;
    slot *s = *findSlot(page, position);
    if (!s)
        FAIL(psaFail, "No image stored at page %u, position %u", page, position);
    show(&s->img, text);
    END(psaSuccess);
}

int ShowDisplayImage(uint32_t page, uint32_t position)
{
    return ShowDisplayImageAndText(page, position, NULL);
}

int ShowDisplayImageNoStoreAndText(const unsigned char *buffer, uint32_t width, uint32_t height, const char *text)
{
    BEGIN;
    NEED_DEVICE;
    image img = imageOf(buffer, width, height);
    show(&img, text);
    free(img.px);
    END(psaSuccess);
}

int ShowDisplayImageNoStore(const unsigned char *buffer, uint32_t width, uint32_t height)
{
    return ShowDisplayImageNoStoreAndText(buffer, width, height, NULL);
}
