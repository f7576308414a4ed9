/* Vevo.c: a plain stand-in for the camera's native API, Vevo.dll, and its device; not the maker's library.
   It exports the names that FsApi.cs imports, and its only cameras are the API's virtual cameras
   (UseVirtualCamera), which play points from a file: one point a line, X<sep>Y<sep>Intensity, an empty
   line ending a profile. Vevo.targets builds it with gcc into libVevo.dll.so, which .NET loads for "Vevo.dll". */
#include <arpa/inet.h>
#include <math.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define VERSION "Vevo stand-in 1.0"
#define MAXCAM 16
#define MAXPARAM 64
#define ROW_RATE 100000 /* sensor rows read a second: frames per second = ROW_RATE / ROI rows */
#define MAXDYN 16 /* sets of DynamicSensorCtrlParameters */
#define NO_MEASUREMENT 9.999999e6f

/* CameraStatusCode's numbers */
enum { Ok = 0, InstantionFailed = 1, NotConnected = 2, StartGrabbingFailed = 5, SetParameterFailed = 9, UnknownParameter = 10,
       CameraNotFound = 11, ParamTypeInvalid = 14, FileNotFound = 16, ParamValueInvalid = 17 };

typedef struct { float X, Y, I; int32_t phase; } Point;
typedef struct { int32_t X; float Y, I; int32_t phase; } Peak;
typedef struct { uint64_t fields; uint32_t queue; double frequency; uint32_t index; uint8_t input; float pulseWidth; int32_t location; } Header;
typedef struct { int32_t location, height, offset; float pulseWidth; int32_t threshold; } DynSensorControl;
enum { InputStateBit = 1, PulseWidthBit = 2, LocationBit = 4 };

typedef void (*RawImageCallback)(const char *, uint8_t *, int32_t *, Header *);
typedef void (*FrameCallback)(const char *, uint8_t *, int32_t *, double *);
typedef void (*ProfileCallback)(const char *, Point *, int32_t *, Header *);
typedef void (*PointCloudCallback)(const char *, Point *, int32_t *, int32_t *, double *, uint32_t *);
typedef void (*PeakCallback)(const char *, Peak *, int32_t *, int32_t *, double *, uint32_t *);
typedef void (*LineCallback)(const char *, int32_t, float *, float *, int32_t, double, Header *);
typedef void (*BatchCallback)(const char *, int32_t, float *, float *, int32_t, int32_t, double, Header *);

typedef struct { char name[64]; int layer, type; union { int32_t i; float f; double d; char s[256]; } v; } Param;

typedef struct
{
    char id[32], serial[256];
    int connected;
    Point *pts;
    int npts, nprof, *first; /* profile k holds pts[first[k]] up to pts[first[k + 1]] */
    int width, height, roiTop, roiRows; /* width and height: the largest X and Y in the file + 1 */
    Param params[MAXPARAM];
    int nparams;
    RawImageCallback rawImage;
    FrameCallback frame;
    ProfileCallback profile;
    PointCloudCallback pointCloud;
    PeakCallback peaks;
    LineCallback line[10];
    BatchCallback batch[10];
    pthread_t thread;
    volatile int grabbing, stop;
    int order, material, sensitivity, ndyn;
    DynSensorControl dyn[MAXDYN];
} Cam;

static Cam cams[MAXCAM];
static int ncams;
static char *ids[MAXCAM];

static Cam *find(const char *id)
{
    for (int i = 0; id && i < ncams; i++)
        if (!strcmp(cams[i].id, id)) return &cams[i];
    return NULL;
}

/* every per-camera call: an unknown id answers CameraNotFound, a camera not connected NotConnected */
#define CAM(id) Cam *c = find(id); if (!c) return CameraNotFound; if (!c->connected) return NotConnected

static void endProfile(Cam *c)
{
    if (c->npts == c->first[c->nprof]) return;
    c->first = realloc(c->first, (++c->nprof + 1) * sizeof(int));
    c->first[c->nprof] = c->npts;
}

int32_t _UseVirtualCamera(const char *path, char sep)
{
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return FileNotFound;
    if (ncams == MAXCAM) { fclose(f); return InstantionFailed; }
    Cam *c = &cams[ncams];
    memset(c, 0, sizeof *c);
    c->first = calloc(1, sizeof(int));
    c->order = 3; /* FromMaxIntensityToLowerAndTopToBottom */
    c->sensitivity = 1; /* BestSensitivity */
    char line[512], fmt[32], extra;
    Point p = { 0 };
    snprintf(fmt, sizeof fmt, "%%f %c%%f %c%%f %%c", sep, sep);
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, " %c", &extra) != 1) { endProfile(c); continue; }
        if (sscanf(line, fmt, &p.X, &p.Y, &p.I, &extra) != 3 || p.X < 0 || p.Y < 0)
        {
            fclose(f); free(c->pts); free(c->first);
            return ParamValueInvalid;
        }
        c->pts = realloc(c->pts, ++c->npts * sizeof p);
        c->pts[c->npts - 1] = p;
        if ((int)p.X >= c->width) c->width = (int)p.X + 1;
        if ((int)p.Y >= c->height) c->height = (int)p.Y + 1;
    }
    fclose(f);
    endProfile(c);
    c->roiRows = c->height = c->height > 0 ? c->height : 1;
    snprintf(c->id, sizeof c->id, "virtual%d", ncams);
    const char *name = strrchr(path, '/');
    snprintf(c->serial, sizeof c->serial, "%s", name ? name + 1 : path);
    char *dot = strrchr(c->serial, '.');
    if (dot && dot != c->serial) *dot = 0;
    ids[ncams++] = c->id;
    return Ok;
}

int32_t _Discover(int32_t *count, char ***cameraIds, int32_t timeout)
{
    *count = ncams;
    *cameraIds = ids;
    return ncams ? Ok : CameraNotFound;
}

int32_t _Open(int32_t *count, char ***cameraIds, int32_t timeout)
{
    int32_t st = _Discover(count, cameraIds, timeout);
    for (int i = 0; i < ncams; i++)
    {
        if (cams[i].connected) st = InstantionFailed;
        cams[i].connected = 1;
    }
    return st;
}

int32_t _Connect(const char *id, const char *ipv4)
{
    Cam *c = find(id);
    struct in_addr address;
    if (!c) return CameraNotFound;
    if (!ipv4 || inet_pton(AF_INET, ipv4, &address) != 1) return ParamValueInvalid;
    c->connected = 1;
    return Ok;
}

int32_t _IsConnected(const char *id)
{
    CAM(id);
    return Ok;
}

int32_t _StopGrabbing(const char *id);

int32_t _Close(void)
{
    for (int i = 0; i < ncams; i++)
    {
        _StopGrabbing(cams[i].id);
        free(cams[i].pts);
        free(cams[i].first);
    }
    memset(cams, 0, sizeof cams);
    ncams = 0;
    return Ok;
}

int32_t _GetSerialNumber(const char *id, char *serial)
{
    CAM(id);
    strcpy(serial, c->serial);
    return Ok;
}

int32_t _GetDeviceVersion(const char *id, char *version)
{
    CAM(id);
    strcpy(version, VERSION);
    return Ok;
}

/* parameters, kept by name and layer (-1 for the camera's own) with their type: 'i', 'f', 'd' or 's' */
static Param *param(Cam *c, int layer, const char *name)
{
    for (int i = 0; name && i < c->nparams; i++)
        if (c->params[i].layer == layer && !strcmp(c->params[i].name, name)) return &c->params[i];
    return NULL;
}

static int32_t setParam(const char *id, int layer, const char *name, int type, const void *value, size_t size)
{
    CAM(id);
    Param *p = param(c, layer, name);
    if (!p)
    {
        if (!name || c->nparams == MAXPARAM) return SetParameterFailed;
        p = &c->params[c->nparams++];
        snprintf(p->name, sizeof p->name, "%s", name);
        p->layer = layer;
    }
    p->type = type;
    if (type == 's') snprintf(p->v.s, sizeof p->v.s, "%s", value ? (const char *)value : "");
    else memcpy(&p->v, value, size);
    return Ok;
}

static int32_t getParam(const char *id, int layer, const char *name, int type, void *value, size_t size)
{
    CAM(id);
    Param *p = param(c, layer, name);
    if (!p) return UnknownParameter;
    if (p->type != type) return ParamTypeInvalid;
    memcpy(value, &p->v, type == 's' ? strlen(p->v.s) + 1 : size);
    return Ok;
}

int32_t _SetIntParameter(const char *id, const char *name, int32_t v) { return setParam(id, -1, name, 'i', &v, sizeof v); }
int32_t _SetFloatParameter(const char *id, const char *name, float v) { return setParam(id, -1, name, 'f', &v, sizeof v); }
int32_t _SetDoubleParameter(const char *id, const char *name, double v) { return setParam(id, -1, name, 'd', &v, sizeof v); }
int32_t _SetStringParameter(const char *id, const char *name, const char *v) { return setParam(id, -1, name, 's', v, 0); }
int32_t _GetIntParameter(const char *id, const char *name, int32_t *v) { return getParam(id, -1, name, 'i', v, sizeof *v); }
int32_t _GetFloatParameter(const char *id, const char *name, float *v) { return getParam(id, -1, name, 'f', v, sizeof *v); }
int32_t _GetDoubleParameter(const char *id, const char *name, double *v) { return getParam(id, -1, name, 'd', v, sizeof *v); }
int32_t _GetStringParameter(const char *id, const char *name, char *v) { return getParam(id, -1, name, 's', v, 0); }

/* layers 0 to 9 */
int32_t _SetLayerIntParameter(const char *id, int32_t layer, const char *name, int32_t v)
{
    return (uint32_t)layer > 9 ? ParamValueInvalid : setParam(id, layer, name, 'i', &v, sizeof v);
}

int32_t _SetLayerFloatParameter(const char *id, int32_t layer, const char *name, float v)
{
    return (uint32_t)layer > 9 ? ParamValueInvalid : setParam(id, layer, name, 'f', &v, sizeof v);
}

int32_t _GetLayerIntParameter(const char *id, int32_t layer, const char *name, int32_t *v)
{
    return (uint32_t)layer > 9 ? ParamValueInvalid : getParam(id, layer, name, 'i', v, sizeof *v);
}

int32_t _GetLayerFloatParameter(const char *id, int32_t layer, const char *name, float *v)
{
    return (uint32_t)layer > 9 ? ParamValueInvalid : getParam(id, layer, name, 'f', v, sizeof *v);
}

int32_t _GetParameterSupport(const char *id, const char *name, bool *supported)
{
    CAM(id);
    *supported = param(c, -1, name) != NULL;
    return Ok;
}

/* ROI model: the sensor is `height` rows high and reads ROW_RATE rows a second */
static int rowsFor(Cam *c, int rows) { return rows < 1 ? 1 : rows > c->height ? c->height : rows; }

static int fps(Cam *c) { return ROW_RATE / c->roiRows > 0 ? ROW_RATE / c->roiRows : 1; }

int32_t _AdjustRoiAndFps(const char *id, int32_t operation, int32_t inValue, int32_t *outValue)
{
    CAM(id);
    if (inValue <= 0 || (uint32_t)operation > 8) return ParamValueInvalid;
    int rows = rowsFor(c, inValue), rowsForFps = rowsFor(c, ROW_RATE / inValue);
    switch (operation)
    {
    case 0: /* SetRoiForFps (inValue: fps): moves the top edge; answers it */
        c->roiRows = rowsForFps;
        c->roiTop = c->height - rowsForFps;
        *outValue = c->roiTop;
        break;
    case 1: /* GetRoiForFps (fps): the fps the configured ROI achieves of those asked */
        *outValue = inValue < fps(c) ? inValue : fps(c);
        break;
    case 2: /* SetFpsForRoi (fps): the ROI height for that fps; answers it */
        c->roiRows = rowsForFps;
        if (c->roiTop > c->height - rowsForFps) c->roiTop = c->height - rowsForFps;
        *outValue = rowsForFps;
        break;
    case 3: /* GetFpsForRoi (rows) */
    case 7: /* GetFpsForHeight (rows) */
        *outValue = ROW_RATE / rows;
        break;
    case 4: /* GetRoiOffsetZero (rows): the ROI at the sensor's top edge */
        *outValue = 0;
        break;
    case 5: /* GetRoiOffsetCentered (rows) */
        *outValue = (c->height - rows) / 2;
        break;
    case 6: /* SetRoiForFpsCentered (rows): a centred ROI; answers its fps */
        c->roiRows = rows;
        c->roiTop = (c->height - rows) / 2;
        *outValue = fps(c);
        break;
    case 8: /* GetLedPulseForFps (fps): the longest pulse, in microseconds, that a frame leaves */
        *outValue = 1000000 / inValue;
        break;
    }
    return Ok;
}

/* Grabbing: a thread plays the camera's profiles once, in file order, at its frames per second. */

#define SET_CALLBACK(name, field, type) \
    int32_t name(const char *id, type callback) { CAM(id); c->field = callback; return Ok; }
SET_CALLBACK(_SetRawImageCallback, rawImage, RawImageCallback)
SET_CALLBACK(_SetFrameGrabbedCallback, frame, FrameCallback)
SET_CALLBACK(_SetProfileCallback, profile, ProfileCallback)
SET_CALLBACK(_SetPointCloudCallback, pointCloud, PointCloudCallback)
SET_CALLBACK(_SetPeaksGrabbedCallback, peaks, PeakCallback)

int32_t _SetLineCallback(const char *id, int32_t layer, LineCallback callback)
{
    CAM(id);
    if ((uint32_t)layer > 9) return ParamValueInvalid;
    c->line[layer] = callback;
    return Ok;
}

int32_t _SetBatchCallback(const char *id, int32_t layer, BatchCallback callback)
{
    CAM(id);
    if ((uint32_t)layer > 9) return ParamValueInvalid;
    c->batch[layer] = callback;
    return Ok;
}

int32_t _SetLineSortingOrder(const char *id, int32_t order)
{
    CAM(id);
    if ((uint32_t)order > 3) return ParamValueInvalid;
    c->order = order;
    return Ok;
}

int32_t _SetPeakDetectionParameters(const char *id, int32_t material, int32_t sensitivity)
{
    CAM(id);
    if ((uint32_t)material > 2 || (uint32_t)sensitivity > 1) return ParamValueInvalid;
    c->material = material;
    c->sensitivity = sensitivity;
    return Ok;
}

int32_t _DynamicSensorCtrlParameters(const char *id, int32_t count, const DynSensorControl *sets)
{
    CAM(id);
    if (count < 0 || count > MAXDYN) return ParamValueInvalid;
    memcpy(c->dyn, sets, count * sizeof *sets);
    c->ndyn = count;
    return Ok;
}

/* the 8-bit frame of profiles from to to: each point's intensity at its (X, Y); answers its bytes */
static int32_t frame(Cam *c, int from, int to, uint8_t *image)
{
    memset(image, 0, c->width * c->height);
    for (int i = c->first[from]; i < c->first[to]; i++)
        image[(int)c->pts[i].X + (int)c->pts[i].Y * c->width] = (uint8_t)c->pts[i].I;
    return c->width * c->height;
}

/* profile k's points as the sensor hands them on: with BestAccuracy, those below a quarter of its brightest get intensity 0 */
static Point *profile(Cam *c, int k, int32_t *count)
{
    *count = c->first[k + 1] - c->first[k];
    Point *p = malloc(*count * sizeof *p);
    float brightest = 0;
    memcpy(p, c->pts + c->first[k], *count * sizeof *p);
    for (int i = 0; i < *count; i++) brightest = fmaxf(brightest, p[i].I);
    for (int i = 0; i < *count && c->sensitivity == 0; i++)
        if (p[i].I < brightest / 4) p[i].I = 0;
    return p;
}

static void header(Cam *c, int k, Header *h)
{
    Param *pulseWidth = param(c, -1, "PulseWidth");
    int set = -1;
    memset(h, 0, sizeof *h);
    h->index = h->location = k;
    h->queue = c->nprof - 1 - k;
    h->frequency = fps(c);
    h->fields = LocationBit;
    for (int i = 0; i < c->ndyn; i++)
        if (c->dyn[i].location <= k && (set < 0 || c->dyn[i].location > c->dyn[set].location)) set = i;
    if (set >= 0) h->pulseWidth = c->dyn[set].pulseWidth;
    else if (pulseWidth && pulseWidth->type == 'f') h->pulseWidth = pulseWidth->v.f;
    else return;
    h->fields |= PulseWidthBit;
}

/* whether a comes before b in the line sorting order */
static int before(int order, const Point *a, const Point *b)
{
    switch (order)
    {
    case 0: return a->Y < b->Y;
    case 1: return a->Y > b->Y;
    case 2: return a->I > b->I;
    default: return a->I > b->I || (a->I == b->I && a->Y < b->Y);
    }
}

/* the line of a layer: for each column, the layer-th of its points in the sorting order (ties in file order) */
static void line(Cam *c, const Point *p, int count, int layer, float *z, float *intensity)
{
    for (int x = 0; x < c->width; x++) z[x] = intensity[x] = NO_MEASUREMENT;
    for (int i = 0; i < count; i++)
    {
        int rank = 0, x = (int)p[i].X;
        for (int j = 0; j < count; j++)
            rank += j != i && p[j].I > 0 && (int)p[j].X == x
                    && (before(c->order, &p[j], &p[i]) || (j < i && !before(c->order, &p[i], &p[j])));
        if (p[i].I > 0 && rank == layer) { z[x] = p[i].Y; intensity[x] = p[i].I; }
    }
}

static void *grab(void *arg)
{
    Cam *c = arg;
    int32_t width = c->width, count;
    Header *headers = calloc(c->nprof, sizeof *headers);
    uint8_t *image = malloc(width * c->height);
    float *z = malloc(c->nprof * width * sizeof *z), *intensity = malloc(c->nprof * width * sizeof *z);
    for (int k = 0; k < c->nprof && !c->stop; k++)
    {
        struct timespec pace = { 1 / fps(c), 1000000000L / fps(c) % 1000000000L };
        nanosleep(&pace, NULL);
        Header *h = &headers[k];
        header(c, k, h);
        Point *p = profile(c, k, &count);
        int32_t left = h->queue, bytes = frame(c, k, k + 1, image);
        if (c->profile) c->profile(c->id, p, &count, h);
        if (c->pointCloud) c->pointCloud(c->id, p, &count, &left, &h->frequency, &h->index);
        if (c->peaks)
        {
            Peak *peaks = malloc(count * sizeof *peaks);
            for (int i = 0; i < count; i++) peaks[i] = (Peak){ lroundf(p[i].X), p[i].Y, p[i].I, p[i].phase };
            c->peaks(c->id, peaks, &count, &left, &h->frequency, &h->index);
            free(peaks);
        }
        if (c->rawImage) c->rawImage(c->id, image, &bytes, h);
        if (c->frame) c->frame(c->id, image, &bytes, &h->frequency);
        for (int layer = 0; layer < 10; layer++)
            if (c->line[layer])
            {
                line(c, p, count, layer, z, intensity);
                c->line[layer](c->id, layer, z, intensity, width, 1, h);
            }
        free(p);
    }
    for (int layer = 0; layer < 10 && !c->stop; layer++)
        if (c->batch[layer])
        {
            for (int k = 0; k < c->nprof; k++)
            {
                Point *p = profile(c, k, &count);
                line(c, p, count, layer, z + k * width, intensity + k * width);
                free(p);
            }
            c->batch[layer](c->id, layer, z, intensity, width, c->nprof, 1, headers);
        }
    free(headers); free(image); free(z); free(intensity);
    return NULL;
}

int32_t _StartGrabbing(const char *id)
{
    CAM(id);
    if (c->grabbing) return StartGrabbingFailed;
    c->stop = 0;
    if (pthread_create(&c->thread, NULL, grab, c)) return StartGrabbingFailed;
    c->grabbing = 1;
    return Ok;
}

int32_t _StopGrabbing(const char *id)
{
    CAM(id);
    if (c->grabbing)
    {
        c->stop = 1;
        pthread_join(c->thread, NULL);
        c->grabbing = 0;
    }
    return Ok;
}
