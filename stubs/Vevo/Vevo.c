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
#define FLASH_DATA_MAX 1024 /* bytes of user data the flash keeps */

/* CameraStatusCode's numbers */
enum { Ok = 0, InstantionFailed = 1, NotConnected = 2, StartGrabbingFailed = 5, SetParameterFailed = 9, UnknownParameter = 10,
       CameraNotFound = 11, ParamTypeInvalid = 14, FileNotFound = 16, ParamValueInvalid = 17,
       SensorCalibrationFileNotSet = 18, InvalidCalibrationFile = 23, FlashDataLengthExceeded = 24, FileWrite = 28,
       UninitializedFlash = 29 };

typedef struct { float X, Y, I; int32_t phase; } Point;
typedef struct { int32_t X; float Y, I; int32_t phase; } Peak;
typedef struct { uint64_t fields; uint32_t queue; double frequency; uint32_t index; uint8_t input; float pulseWidth; int32_t location; } Header;
typedef struct { int32_t location, height, offset; float pulseWidth; int32_t threshold; } DynSensorControl;
enum { PulseWidthBit = 2, LocationBit = 4 }; /* FsApi.Bit */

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
    double xScale, zScale, fieldScale; /* micrometres a pixel: the flash's calibration (0: none), the field calibration's */
    int32_t sensorType, dataLength, taken, smooth; /* taken: profiles the intensity calibration took in */
    uint8_t *data;
    double gain;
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
        free(cams[i].data);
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

/* the camera's float parameter of that name, or NULL where none is set as a float */
static float *floatParam(Cam *c, const char *name)
{
    Param *p = param(c, -1, name);
    return p && p->type == 'f' ? &p->v.f : NULL;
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
    float *pulseWidth = floatParam(c, "PulseWidth");
    int set = -1;
    memset(h, 0, sizeof *h);
    h->index = h->location = k;
    h->queue = c->nprof - 1 - k;
    h->frequency = fps(c);
    h->fields = LocationBit;
    for (int i = 0; i < c->ndyn; i++)
        if (c->dyn[i].location <= k && (set < 0 || c->dyn[i].location > c->dyn[set].location)) set = i;
    if (set >= 0) h->pulseWidth = c->dyn[set].pulseWidth;
    else if (pulseWidth) h->pulseWidth = *pulseWidth;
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
        int32_t left = h->queue, bytes = c->rawImage || c->frame ? frame(c, k, k + 1, image) : 0;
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

/* Calibration and the sensor's flash. A calibration file holds one number: micrometres a pixel. */

static int32_t readScale(const char *file, double *scale)
{
    FILE *f = file ? fopen(file, "r") : NULL;
    if (!f) return FileNotFound;
    int valid = fscanf(f, "%lf", scale) == 1 && *scale > 0;
    fclose(f);
    return valid ? Ok : InvalidCalibrationFile;
}

static int32_t readScales(const char *xFile, const char *zFile, double *x, double *z)
{
    int32_t st = readScale(xFile, x);
    return st ? st : readScale(zFile, z);
}

static int32_t writeScale(const char *file, double scale)
{
    FILE *f = file ? fopen(file, "w") : NULL;
    if (!f) return FileWrite;
    fprintf(f, "%.9g\n", scale);
    fclose(f);
    return Ok;
}

int32_t _CalibrationFlashWriter(const char *id, const char *xFile, const char *zFile, int32_t sensorType, const char *serial)
{
    CAM(id);
    double x, z;
    int32_t st = readScales(xFile, zFile, &x, &z);
    if (st) return st;
    c->xScale = x;
    c->zScale = z;
    c->sensorType = sensorType;
    if (serial) snprintf(c->serial, sizeof c->serial, "%s", serial);
    return Ok;
}

int32_t _CalibrationFlashReader(const char *id, const char *xFile, const char *zFile)
{
    CAM(id);
    if (!c->zScale) return UninitializedFlash;
    int32_t st = writeScale(xFile, c->xScale);
    return st ? st : writeScale(zFile, c->zScale);
}

int32_t _ConvertPixelsToMicrometers(const char *id, float *x, float *z)
{
    CAM(id);
    if (!c->zScale) return SensorCalibrationFileNotSet;
    *x *= c->xScale;
    *z *= c->zScale;
    return Ok;
}

int32_t _WriteSensorData(const char *id, const uint8_t *data, int32_t length)
{
    CAM(id);
    if ((uint32_t)length > FLASH_DATA_MAX) return FlashDataLengthExceeded;
    free(c->data);
    c->data = malloc(length + 1);
    memcpy(c->data, data, length);
    c->dataLength = length;
    return Ok;
}

int32_t _ReadSensorData(const char *id, uint8_t **data, intptr_t *length)
{
    CAM(id);
    if (!c->data) return UninitializedFlash;
    *data = c->data;
    *length = c->dataLength;
    return Ok;
}

typedef struct
{
    double averageStd, maximumStd, minimumStd, averageIntensity, usedPulseLength;
    uint64_t calibrationBlock;
    double averageAbsoluteDeviation, maximumAbsoluteDeviation, grooveMeasurements[5];
    uint64_t numOfGrooveMeasurements;
    double calculatedGrooveCorrection, profileZValues[2048], profileStdDevValues[2048];
} FieldCalibrationResults;

/* the calibration block is the camera's profiles: z in micrometres by the z file, per column over the profiles */
int32_t _FieldCalibrationStart(const char *id, const char *xFile, const char *zFile, const double *expected, int32_t n,
                               FieldCalibrationResults *r)
{
    CAM(id);
    double x, z, count[2048] = { 0 }, sum[2048] = { 0 }, squares[2048] = { 0 }, intensity = 0, mean = 0, measured = 0, wanted = 0;
    int32_t st = readScales(xFile, zFile, &x, &z), columns = 0, points = 0, width = c->width < 2048 ? c->width : 2048;
    if (st) return st;
    if (n < 1 || n > 5) return ParamValueInvalid;
    for (int i = 0; i < c->npts; i++)
    {
        Point *p = &c->pts[i];
        if (p->I <= 0 || p->X >= width) continue;
        count[(int)p->X]++;
        sum[(int)p->X] += p->Y * z;
        squares[(int)p->X] += p->Y * z * p->Y * z;
        intensity += p->I;
        points++;
    }
    memset(r->profileZValues, 0, sizeof r->profileZValues);
    memset(r->profileStdDevValues, 0, sizeof r->profileStdDevValues);
    r->averageStd = r->maximumStd = r->averageAbsoluteDeviation = r->maximumAbsoluteDeviation = 0;
    for (int col = 0; col < width; col++)
    {
        if (!count[col]) continue;
        double m = r->profileZValues[col] = sum[col] / count[col];
        double sd = r->profileStdDevValues[col] = sqrt(fmax(0, squares[col] / count[col] - m * m));
        if (!columns || sd < r->minimumStd) r->minimumStd = sd;
        r->maximumStd = fmax(r->maximumStd, sd);
        r->averageStd += sd;
        mean += m;
        columns++;
    }
    r->averageStd /= columns;
    mean /= columns;
    for (int col = 0; col < width; col++)
    {
        if (!count[col]) continue;
        r->averageAbsoluteDeviation += fabs(r->profileZValues[col] - mean) / columns;
        r->maximumAbsoluteDeviation = fmax(r->maximumAbsoluteDeviation, fabs(r->profileZValues[col] - mean));
    }
    r->averageIntensity = intensity / points;
    float *pulseWidth = floatParam(c, "PulseWidth");
    r->usedPulseLength = pulseWidth ? *pulseWidth : 0;
    for (int i = 0; i < n; i++) /* the height range in the i-th of n equal slices of the columns */
    {
        double low = INFINITY, high = -INFINITY;
        for (int col = i * width / n; col < (i + 1) * width / n; col++)
            if (count[col]) { low = fmin(low, r->profileZValues[col]); high = fmax(high, r->profileZValues[col]); }
        r->grooveMeasurements[i] = high > low ? high - low : 0;
        measured += r->grooveMeasurements[i];
        wanted += expected[i];
    }
    r->numOfGrooveMeasurements = n;
    r->calculatedGrooveCorrection = wanted / measured;
    c->fieldScale = z * r->calculatedGrooveCorrection;
    return Ok;
}

int32_t _FieldCalibrationSave(const char *id, const char *file)
{
    CAM(id);
    return c->fieldScale ? writeScale(file, c->fieldScale) : SensorCalibrationFileNotSet;
}

static void writePgm(const char *file, const uint8_t *image, int width, int height)
{
    FILE *f = file ? fopen(file, "wb") : NULL;
    if (!f) return;
    fprintf(f, "P5\n%d %d\n255\n", width, height);
    fwrite(image, 1, width * height, f);
    fclose(f);
}

int32_t _IntensityCalibrationStart(const char *id, const char *xFile, const char *zFile, const char *intensityFile,
                                   int32_t smoothHorizontal, double gain)
{
    CAM(id);
    double x, z;
    int32_t st = readScales(xFile, zFile, &x, &z);
    FILE *f = intensityFile && *intensityFile ? fopen(intensityFile, "r") : NULL;
    if (st) return st;
    if (intensityFile && *intensityFile && !f) return FileNotFound;
    if (f) fclose(f);
    if (gain <= 0) return ParamValueInvalid;
    c->smooth = smoothHorizontal;
    c->gain = gain;
    c->taken = 0;
    return Ok;
}

/* takes in one more profile, writes the frame of those taken so far and answers the fraction done */
double _IntensityCalibrationProgress(const char *id, const char *bitmap)
{
    Cam *c = find(id);
    if (!c || !c->connected || !c->nprof) return 0;
    if (c->taken < c->nprof) c->taken++;
    uint8_t *image = malloc(c->width * c->height);
    frame(c, 0, c->taken, image);
    writePgm(bitmap, image, c->width, c->height);
    free(image);
    return (double)c->taken / c->nprof;
}

/* each column's factor: gain x (mean intensity / the column's mean intensity), averaged with its neighbours when smoothing */
static double *factors(Cam *c)
{
    double *f = calloc(c->width, sizeof *f), *sum = calloc(c->width, sizeof *f), *count = calloc(c->width, sizeof *f), total = 0;
    int points = 0;
    for (int i = 0; i < c->first[c->taken]; i++)
        if (c->pts[i].I > 0) { sum[(int)c->pts[i].X] += c->pts[i].I; count[(int)c->pts[i].X]++; total += c->pts[i].I; points++; }
    for (int x = 0; x < c->width; x++) f[x] = count[x] ? c->gain * (total / points) / (sum[x] / count[x]) : c->gain;
    memcpy(sum, f, c->width * sizeof *f);
    for (int x = 0; x < c->width && c->smooth; x++)
    {
        int from = x > 0 ? x - 1 : x, to = x < c->width - 1 ? x + 1 : x;
        f[x] = 0;
        for (int i = from; i <= to; i++) f[x] += sum[i] / (to - from + 1);
    }
    free(sum);
    free(count);
    return f;
}

void _IntensityCalibrationStop(const char *id, const char *correctedBitmap)
{
    Cam *c = find(id);
    if (!c || !c->connected) return;
    double *f = factors(c);
    uint8_t *image = malloc(c->width * c->height);
    frame(c, 0, c->taken, image);
    for (int i = 0; i < c->width * c->height; i++) image[i] = (uint8_t)fmin(255, image[i] * f[i % c->width]);
    writePgm(correctedBitmap, image, c->width, c->height);
    free(image);
    free(f);
}

int32_t _IntensityCalibrationSave(const char *id, const char *outputFile)
{
    Cam *c = find(id);
    FILE *out = c && c->connected && c->taken && outputFile ? fopen(outputFile, "w") : NULL;
    if (!out) return 0;
    double *f = factors(c);
    for (int x = 0; x < c->width; x++) fprintf(out, "%.9g\n", f[x]);
    fclose(out);
    free(f);
    return 1;
}
