/* Stand-in for the SYVEVO suit's device SDK (native plugin "MOXISDK", declared in
 * 003_SYVEVO/src/SYVEVO/MOXICFunction.cs). Plain simulation, no hardware, no network.
 *
 * Conventions (all arrays are caller-allocated):
 * - Quaternions are w, x, y, z; positions x, y, z. Joint motion/initial data rows are 7 floats:
 *   w, x, y, z, px, py, pz. The raw, Unity and Unreal flavours all use the same (Unity) space; the
 *   facing axis is ignored.
 * - MxCAdd*BoneJoint takes the joint's LOCAL rest rotation and position (relative to the joint named
 *   as parent; relative to the avatar base when the parent is empty or unknown). Joint index = add order.
 * - A device rotation is a world-space (avatar-base space) delta from the rest pose: a joint with an
 *   attached device gets   world rotation = device rotation * rest world rotation,
 *   a joint without a device keeps its rest local rotation under its (moving) parent. Positions are
 *   the rest local positions carried along the chain. Identity device rotations give the rest pose.
 * - MxCGetUnityBoneJointMotionData gives the LOCAL row (relative to the parent joint; for a root
 *   joint this is avatar-base space).
 * - Device rotations come from a text file: MOXISDK_MOTION (or MxCConnectFile's file), one frame per
 *   line, groups "device w x y z"; '#' starts a comment line. Live sessions read the next line on each
 *   MxCAcquireDeviceData while capturing (wrapping around); file sessions advance on
 *   MxCFetchSensorDataFromFile (holding the last frame) and jump with MxCGotoFrame.
 * - MxCGetDeviceRawData: a still sensor turned by the device's current rotation: gravity (raw[3..5])
 *   is the 1 g downward direction (Unity -Y) expressed in the device's own frame, acceleration
 *   (raw[0..2]) the opposite of it (what an accelerometer at rest measures); raw[6..8] stay 0.
 * - Status numbers (shared/GAPS.md 1, 5.3): 0 idle, 4 connected and ready (6 when no sensor is
 *   connected), 10 calibrating, 20 during set-pose, 21 capturing; file sessions 2 when connected.
 * - bool parameters/returns are 4-byte BOOL (int); callbacks are called on the calling thread.
 * Settings: MOXISDK_MOTION, MOXISDK_DEVICES (connected sensors, e.g. "1-13,16,17"),
 * MOXISDK_FAILED_DEVICES (sensors reported as not connected), MOXISDK_CONNECT_CODE (connection
 * callback code, default 0 = OK), MOXISDK_HUB_VERSION, MOXISDK_TRANSPONDER_VERSION,
 * MOXISDK_MOTI_VERSION, MOXISDK_TRANSPONDER_BATTERY, MOXISDK_MOTI_BATTERY,
 * MOXISDK_MOCAP_ERROR ("type;b0,b1,..": set-pose fails and the error callback gets these bytes),
 * MOXISDK_DROP_AFTER (N > 0: a live session drops its connection on its Nth MxCAcquireDeviceData, as
 * an unplugged suit does: status 0 and the stored connection callback gets DISCONNECTED).
 * MOXISDK_DEVICES=none leaves every sensor unconnected. Settings are read with getenv, i.e. from the
 * process environment (set them before the process starts, or with libc setenv). */
#define _GNU_SOURCE /* recursive mutex initializer */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_SESSIONS 32
#define MAX_DEV 72
#define NAME_LEN 128
#define VERSION_LEN 127 /* callers pass StringBuilder(128) or larger */

typedef void (*DebugCb)(const char *log);
typedef void (*ConnectionCb)(int channel, int code, void *custom);
typedef void (*CalibrationCb)(int channel, unsigned char link, int nIMU, int isOK, void *custom);
typedef void (*CheckDeviceCb)(int channel, unsigned char link, int nMOTI, void *custom);
typedef void (*StopCb)(int channel, unsigned int isOK);
typedef void (*StartCb)(int channel, int isOK, int result, void *custom);
typedef void (*ErrorCb)(int channel, int type, int size, void *data, void *custom);

enum { ST_IDLE = 0, ST_FILE_CONNECTED = 2, ST_ALL_READY = 4, ST_NO_DEVICE = 6, ST_CALIBRATING = 10,
       ST_RESET_POSE = 20, ST_CAPTURING = 21 };
enum { CC_OK = 0, CC_DISCONNECTED = 1, CC_FAILED = -1 };

typedef struct { float q[4]; } Quat;
typedef struct { int n; int *dev; Quat *q; char *line; } Frame;
typedef struct {
  char name[NAME_LEN];
  int parent, device;
  float radius, restLQ[4], restLP[3], restWQ[4], restWP[3];
  float curLQ[4], curWQ[4], curWP[3];
} Joint;
typedef struct {
  int used, channel, sensorType, status, isFile, connected, frame, acquired;
  int nJoints, capJoints;
  Joint *joints;
  Frame *frames; int nFrames;
  float devQ[MAX_DEV][4], applyQ[MAX_DEV][4];
  unsigned char applied[MAX_DEV], calibrated[MAX_DEV];
  char filePath[1024];
  ConnectionCb connCb; ErrorCb errCb;
  FILE *recMotion, *recSensor, *exportFile;
} Session;

static Session sessions[MAX_SESSIONS + 1];
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static char appDataPath[1024];
static int tcpPort;
static int fwStatus, fwQueries, fwActive;
static float fwProgress;

#define LOCK pthread_mutex_lock(&lock)
#define UNLOCK pthread_mutex_unlock(&lock)

/* ---- quaternion helpers (w, x, y, z) ---- */
static void qset(float *d, const float *s) { memcpy(d, s, 4 * sizeof(float)); }
static void qident(float *q) { q[0] = 1; q[1] = q[2] = q[3] = 0; }
static void qmul(float *r, const float *a, const float *b) {
  float t[4];
  t[0] = a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3];
  t[1] = a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2];
  t[2] = a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1];
  t[3] = a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0];
  qset(r, t);
}
static void qinv(float *r, const float *a) { r[0] = a[0]; r[1] = -a[1]; r[2] = -a[2]; r[3] = -a[3]; }
static void qnorm(float *q) {
  float n = sqrtf(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
  if (n < 1e-9f) { qident(q); return; }
  for (int i = 0; i < 4; i++) q[i] /= n;
}
static void qrot(float *r, const float *q, const float *v) {
  float p[4] = {0, v[0], v[1], v[2]}, c[4], t[4];
  qinv(c, q); qmul(t, q, p); qmul(t, t, c);
  r[0] = t[1]; r[1] = t[2]; r[2] = t[3];
}
static void copyf(float *dst, const float *src, int n) { if (dst && src) memcpy(dst, src, n * sizeof(float)); }

static Session *get(unsigned int id) {
  return (id >= 1 && id <= MAX_SESSIONS && sessions[id].used) ? &sessions[id] : NULL;
}

/* ---- settings ---- */
static int envInt(const char *name, int def) {
  const char *v = getenv(name);
  return (v && *v) ? atoi(v) : def;
}
static void parseDeviceList(const char *s, unsigned char *set, unsigned char val) {
  while (s && *s) {
    char *end; long a = strtol(s, &end, 10), b = a;
    if (end == s) { s++; continue; }
    s = end;
    if (*s == '-') { b = strtol(s + 1, &end, 10); s = end; }
    for (long d = a; d <= b; d++) if (d >= 0 && d < MAX_DEV) set[d] = val;
  }
}
static int deviceConnectedSetting(int dev) {
  unsigned char set[MAX_DEV] = {0};
  const char *v = getenv("MOXISDK_DEVICES");
  parseDeviceList((v && *v) ? v : "1-13,16,17", set, 1);
  parseDeviceList(getenv("MOXISDK_FAILED_DEVICES"), set, 0);
  return dev >= 0 && dev < MAX_DEV && set[dev];
}
static int isConnected(Session *s, int dev) { return s && s->status >= 2 && deviceConnectedSetting(dev); }
static unsigned char linkStatus(Session *s) { /* 1 upper (1-5), 2 lower (6-10), 3 both */
  int up = 1, low = 1;
  for (int d = 1; d <= 5; d++) up &= isConnected(s, d);
  for (int d = 6; d <= 10; d++) low &= isConnected(s, d);
  return (unsigned char)(up | (low << 1));
}
static int countConnected(Session *s, const int *list, int n) {
  int c = 0;
  for (int i = 0; i < n; i++) c += isConnected(s, list[i]);
  return c;
}
static const int motiIds[] = {11, 12, 13, 16, 17};
static int countIMU(Session *s) { int c = 0; for (int d = 1; d <= 17; d++) c += isConnected(s, d); return c; }

static void writeVersion(char *out, const char *env, const char *def) {
  const char *v = getenv(env);
  if (!out) return;
  snprintf(out, VERSION_LEN + 1, "%s", (v && *v) ? v : def);
}

/* ---- motion file ---- */
static void freeFrames(Session *s) {
  for (int i = 0; i < s->nFrames; i++) { free(s->frames[i].dev); free(s->frames[i].q); free(s->frames[i].line); }
  free(s->frames); s->frames = NULL; s->nFrames = 0;
}
static int loadMotion(Session *s, const char *path) {
  freeFrames(s);
  if (!path || !*path) return 1;
  FILE *f = fopen(path, "r");
  if (!f) return 0;
  char buf[8192]; int cap = 0;
  while (fgets(buf, sizeof buf, f)) {
    char *p = buf; while (*p == ' ' || *p == '\t') p++;
    if (*p == '#' || *p == '\n' || *p == '\r' || !*p) continue;
    Frame fr = {0, NULL, NULL, NULL};
    int fcap = 0;
    fr.line = strdup(p);
    fr.line[strcspn(fr.line, "\r\n")] = 0;
    for (;;) {
      int dev, used; float w, x, y, z;
      if (sscanf(p, "%d %f %f %f %f%n", &dev, &w, &x, &y, &z, &used) != 5) break;
      p += used;
      if (fr.n == fcap) { fcap = fcap ? fcap * 2 : 16; fr.dev = realloc(fr.dev, fcap * sizeof(int)); fr.q = realloc(fr.q, fcap * sizeof(Quat)); }
      fr.dev[fr.n] = dev;
      fr.q[fr.n].q[0] = w; fr.q[fr.n].q[1] = x; fr.q[fr.n].q[2] = y; fr.q[fr.n].q[3] = z;
      qnorm(fr.q[fr.n].q);
      fr.n++;
    }
    if (s->nFrames == cap) { cap = cap ? cap * 2 : 64; s->frames = realloc(s->frames, cap * sizeof(Frame)); }
    s->frames[s->nFrames++] = fr;
  }
  fclose(f);
  return 1;
}
static void applyFrame(Session *s, int i) {
  for (int d = 0; d < MAX_DEV; d++) qident(s->devQ[d]);
  if (i < 0 || i >= s->nFrames) return;
  Frame *fr = &s->frames[i];
  for (int k = 0; k < fr->n; k++) if (fr->dev[k] >= 0 && fr->dev[k] < MAX_DEV) qset(s->devQ[fr->dev[k]], fr->q[k].q);
}
static const float *deviceRotation(Session *s, int d) {
  if (s->applied[d]) return s->applyQ[d];
  return s->devQ[d];
}
static void writeFrameLine(Session *s, FILE *f) {
  if (!f) return;
  int first = 1;
  for (int d = 1; d < MAX_DEV; d++) {
    if (!isConnected(s, d) && !s->applied[d]) continue;
    const float *q = deviceRotation(s, d);
    fprintf(f, "%s%d %g %g %g %g", first ? "" : " ", d, q[0], q[1], q[2], q[3]);
    first = 0;
  }
  fputc('\n', f);
  fflush(f);
}

/* ---- skeleton ---- */
static void computeRest(Session *s) {
  for (int j = 0; j < s->nJoints; j++) {
    Joint *J = &s->joints[j];
    if (J->parent >= 0) {
      Joint *P = &s->joints[J->parent];
      float v[3];
      qmul(J->restWQ, P->restWQ, J->restLQ);
      qrot(v, P->restWQ, J->restLP);
      for (int k = 0; k < 3; k++) J->restWP[k] = P->restWP[k] + v[k];
    } else {
      qset(J->restWQ, J->restLQ); copyf(J->restWP, J->restLP, 3);
    }
    qset(J->curLQ, J->restLQ); qset(J->curWQ, J->restWQ); copyf(J->curWP, J->restWP, 3);
  }
}
static void generateMotion(Session *s) {
  for (int j = 0; j < s->nJoints; j++) {
    Joint *J = &s->joints[j];
    float pw[4], pp[3] = {0, 0, 0}, inv[4], v[3];
    qident(pw);
    if (J->parent >= 0) { qset(pw, s->joints[J->parent].curWQ); copyf(pp, s->joints[J->parent].curWP, 3); }
    if (J->device >= 0 && J->device < MAX_DEV) qmul(J->curWQ, deviceRotation(s, J->device), J->restWQ);
    else qmul(J->curWQ, pw, J->restLQ);
    qnorm(J->curWQ);
    qrot(v, pw, J->restLP);
    for (int k = 0; k < 3; k++) J->curWP[k] = pp[k] + v[k];
    qinv(inv, pw); qmul(J->curLQ, inv, J->curWQ);
  }
}
static void jointRow(Joint *J, float *data, int world, int initial) {
  if (!data) return;
  if (initial) { qset(data, world ? J->restWQ : J->restLQ); copyf(data + 4, world ? J->restWP : J->restLP, 3); }
  else { qset(data, world ? J->curWQ : J->curLQ); copyf(data + 4, world ? J->curWP : J->restLP, 3); }
}

/* ---- session lifetime ---- */

unsigned int MxCSetupNetworkConfig(int port) { tcpPort = port; return 1; }

unsigned int MxCStartMocap(int channel, int sensorType) {
  LOCK;
  unsigned int id = 0;
  for (unsigned int i = 1; i <= MAX_SESSIONS; i++) if (!sessions[i].used) { id = i; break; }
  if (id) {
    Session *s = &sessions[id];
    memset(s, 0, sizeof *s);
    s->used = 1; s->channel = channel; s->sensorType = sensorType;
    for (int d = 0; d < MAX_DEV; d++) { qident(s->devQ[d]); qident(s->applyQ[d]); }
  }
  UNLOCK;
  return id;
}

/* Closes a session's output file (recording, export); 1 when one was open. */
static int closeOut(FILE **out) {
  if (!*out) return 0;
  fclose(*out); *out = NULL;
  return 1;
}
static void closeFiles(Session *s) { closeOut(&s->recMotion); closeOut(&s->recSensor); closeOut(&s->exportFile); }

void MxCFinishMocap(unsigned int id) {
  LOCK;
  Session *s = get(id);
  if (s) { closeFiles(s); freeFrames(s); free(s->joints); memset(s, 0, sizeof *s); }
  UNLOCK;
}

void MxCBindMocapErrorCallback(unsigned int id, ErrorCb cb) { LOCK; Session *s = get(id); if (s) s->errCb = cb; UNLOCK; }

static int connectSession(unsigned int id, const char *file, ConnectionCb cb) {
  LOCK;
  Session *s = get(id);
  if (!s) { UNLOCK; return 0; }
  s->connCb = cb;
  s->isFile = file != NULL;
  int code = envInt("MOXISDK_CONNECT_CODE", CC_OK);
  const char *path = file ? file : getenv("MOXISDK_MOTION");
  snprintf(s->filePath, sizeof s->filePath, "%s", path ? path : "");
  if (!loadMotion(s, path) && file) code = CC_FAILED;
  int ok = code >= 0 && code != CC_DISCONNECTED;
  if (ok) {
    s->connected = 1; s->frame = 0; s->acquired = 0;
    s->status = s->isFile ? ST_FILE_CONNECTED : ST_ALL_READY;
    if (!s->isFile && countIMU(s) == 0) s->status = ST_NO_DEVICE;
    applyFrame(s, s->isFile ? 0 : -1);
  } else s->status = ST_IDLE;
  int ch = s->channel;
  UNLOCK;
  if (cb) cb(ch, code, file ? (void *)s->filePath : NULL);
  return ok;
}
int MxCConnect(unsigned int id, ConnectionCb cb) { return connectSession(id, NULL, cb); }
int MxCConnectFile(unsigned int id, const char *file, ConnectionCb cb) { return connectSession(id, file ? file : "", cb); }

/* The connection ends (MxCDisconnect, or a dropped suit): idle, nothing calibrated. Gives the stored
 * connection callback, for the caller to tell DISCONNECTED after unlocking. */
static ConnectionCb endConnection(Session *s) {
  s->connected = 0; s->status = ST_IDLE; s->frame = 0;
  memset(s->calibrated, 0, sizeof s->calibrated);
  return s->connCb;
}
void MxCDisconnect(unsigned int id) {
  LOCK;
  Session *s = get(id);
  ConnectionCb cb = NULL; int ch = 0;
  if (s && s->connected) { cb = endConnection(s); ch = s->channel; }
  UNLOCK;
  if (cb) cb(ch, CC_DISCONNECTED, NULL);
}

/* ---- skeleton building ---- */
void MxCBeginSkeleton(unsigned int id, int n) {
  LOCK;
  Session *s = get(id);
  if (s) {
    free(s->joints);
    s->capJoints = n > 0 ? n : 16; s->nJoints = 0;
    s->joints = calloc(s->capJoints, sizeof(Joint));
  }
  UNLOCK;
}
static int addJoint(unsigned int id, const char *name, const char *parent, const float *q, const float *p) {
  LOCK;
  Session *s = get(id);
  if (!s) { UNLOCK; return -1; }
  if (s->nJoints == s->capJoints) {
    s->capJoints = s->capJoints ? s->capJoints * 2 : 16;
    s->joints = realloc(s->joints, s->capJoints * sizeof(Joint));
  }
  Joint *J = &s->joints[s->nJoints];
  memset(J, 0, sizeof *J);
  snprintf(J->name, NAME_LEN, "%s", name ? name : "");
  J->parent = -1; J->device = -1; J->radius = 0.05f;
  for (int j = 0; parent && *parent && j < s->nJoints; j++) if (!strcmp(s->joints[j].name, parent)) J->parent = j;
  if (q) { qset(J->restLQ, q); qnorm(J->restLQ); } else qident(J->restLQ);
  copyf(J->restLP, p, 3);
  int idx = s->nJoints++;
  computeRest(s);
  UNLOCK;
  return idx;
}
int MxCAddBoneJoint(unsigned int id, const char *n, const char *pn, float *q, float *p) { return addJoint(id, n, pn, q, p); }
int MxCAddUnityBoneJoint(unsigned int id, const char *n, const char *pn, float *q, float *p) { return addJoint(id, n, pn, q, p); }
int MxCAddUnrealBoneJoint(unsigned int id, const char *n, const char *pn, float *q, float *p, int axis) { (void)axis; return addJoint(id, n, pn, q, p); }

static Joint *joint(Session *s, int j) { return (s && j >= 0 && j < s->nJoints) ? &s->joints[j] : NULL; }

void MxCAttachControllerToJoint(unsigned int id, int dev, int j) { LOCK; Joint *J = joint(get(id), j); if (J) J->device = dev; UNLOCK; }
void MxCAddJointRadius(unsigned int id, int j, float r) { LOCK; Joint *J = joint(get(id), j); if (J) J->radius = r; UNLOCK; }
void MxCEndSkeleton(unsigned int id) { LOCK; Session *s = get(id); if (s) computeRest(s); UNLOCK; }

/* ---- device checks, calibration, capture ---- */
int MxCCheckDevice(unsigned int id, CheckDeviceCb cb) {
  LOCK;
  Session *s = get(id);
  if (!s) { UNLOCK; return 0; }
  int ch = s->channel, n = countConnected(s, motiIds, 5);
  unsigned char link = linkStatus(s);
  UNLOCK;
  if (cb) cb(ch, link, n, NULL);
  return 1;
}

int MxCDoCalibration(unsigned int id, CalibrationCb cb) {
  LOCK;
  Session *s = get(id);
  if (!s || !s->connected) { UNLOCK; return 0; }
  s->status = ST_CALIBRATING;
  for (int d = 0; d < MAX_DEV; d++) s->calibrated[d] = (unsigned char)isConnected(s, d);
  int ch = s->channel, n = countIMU(s);
  unsigned char link = linkStatus(s);
  UNLOCK;
  if (cb) cb(ch, link, n, link != 0, NULL);
  return 1;
}

static int stopTo(unsigned int id, StopCb cb) {
  LOCK;
  Session *s = get(id);
  if (!s || !s->connected) { UNLOCK; return 0; }
  s->status = s->isFile ? ST_FILE_CONNECTED : (countIMU(s) ? ST_ALL_READY : ST_NO_DEVICE);
  int ch = s->channel;
  UNLOCK;
  if (cb) cb(ch, 1);
  return 1;
}
int MxCStopCalibration(unsigned int id, StopCb cb) { return stopTo(id, cb); }
int MxCStopCapture(unsigned int id, StopCb cb) { return stopTo(id, cb); }

int MxCSetupNaturalPose(unsigned int id, StartCb cb) {
  LOCK;
  Session *s = get(id);
  if (!s) { UNLOCK; return 0; }
  int ch = s->channel, ok = s->connected, type = 0, n = 0;
  unsigned char bytes[16] = {0};
  const char *err = getenv("MOXISDK_MOCAP_ERROR");
  ErrorCb ecb = s->errCb;
  if (ok && err && *err) { /* "type;b0,b1,..." */
    char *p;
    type = (int)strtol(err, &p, 10);
    while (*p && n < 16) {
      if (*p == ';' || *p == ',' || *p == ' ') { p++; continue; }
      char *e; long b = strtol(p, &e, 0);
      if (e == p) break;
      bytes[n++] = (unsigned char)b; p = e;
    }
    ok = 0;
  }
  if (ok) { s->status = ST_RESET_POSE; s->frame = 0; }
  UNLOCK;
  if (!ok && type && ecb) ecb(ch, type, n, bytes, NULL);
  if (cb) cb(ch, ok, ok ? 0 : (type ? type : -1), NULL);
  if (ok) { LOCK; if (get(id)) s->status = ST_CAPTURING; UNLOCK; }
  return ok;
}


int MxCSetCaptureDataFormat(unsigned int id, int fmt, int gait, int latency, int mode) {
  (void)fmt; (void)gait; (void)latency; (void)mode;
  return get(id) != NULL;
}

/* ---- per-frame data ---- */
int MxCAcquireDeviceData(unsigned int id, int extrapolate) {
  (void)extrapolate;
  LOCK;
  Session *s = get(id);
  int ok = s && s->connected;
  ConnectionCb dropCb = NULL; int ch = 0, drop = envInt("MOXISDK_DROP_AFTER", 0);
  if (ok && !s->isFile && drop > 0 && ++s->acquired >= drop) { /* the suit goes away */
    dropCb = endConnection(s); ch = s->channel; ok = 0;
  }
  if (ok && !s->isFile && s->status == ST_CAPTURING) {
    applyFrame(s, s->nFrames ? s->frame % s->nFrames : -1);
    s->frame++;
    writeFrameLine(s, s->recMotion);
    writeFrameLine(s, s->recSensor);
  }
  UNLOCK;
  if (dropCb) dropCb(ch, CC_DISCONNECTED, NULL);
  return ok;
}
int MxCFetchSensorDataFromFile(unsigned int id) {
  LOCK;
  Session *s = get(id);
  int ok = s && s->connected && s->isFile;
  if (ok) {
    if (s->frame + 1 < s->nFrames) s->frame++;
    applyFrame(s, s->frame);
    writeFrameLine(s, s->recMotion);
  }
  UNLOCK;
  return ok;
}
void MxCGotoFrame(unsigned int id, int f) {
  LOCK;
  Session *s = get(id);
  if (s && s->nFrames) {
    s->frame = f < 0 ? 0 : (f >= s->nFrames ? s->nFrames - 1 : f);
    applyFrame(s, s->frame);
  }
  UNLOCK;
}
int MxCGetFrameNumber(unsigned int id) { LOCK; Session *s = get(id); int n = s ? s->nFrames : 0; UNLOCK; return n; }
int MxCGetFrameCounter(unsigned int id) { LOCK; Session *s = get(id); int n = s ? s->frame : 0; UNLOCK; return n; }
int MxCGetFrameBytesLength(unsigned int id, int f) {
  LOCK; Session *s = get(id);
  int n = (s && f >= 0 && f < s->nFrames) ? (int)strlen(s->frames[f].line) + 1 : 0;
  UNLOCK; return n;
}
int MxCGetFrameBytes(unsigned int id, int f, unsigned char *data, int len) {
  LOCK; Session *s = get(id);
  int ok = s && data && f >= 0 && f < s->nFrames && len > 0;
  if (ok) { int n = (int)strlen(s->frames[f].line) + 1; memcpy(data, s->frames[f].line, n < len ? n : len); }
  UNLOCK; return ok;
}

static void applyDevice(unsigned int id, int dev, const float *q) {
  LOCK;
  Session *s = get(id);
  if (s && dev >= 0 && dev < MAX_DEV && q) { qset(s->applyQ[dev], q); qnorm(s->applyQ[dev]); s->applied[dev] = 1; }
  UNLOCK;
}
void MxCApplyUnityDeviceData(unsigned int id, int dev, float *q, float *p) { (void)p; applyDevice(id, dev, q); }


int MxCGenerateMotionFromMocapData(unsigned int id, int basePos, int baseDir, int toeIK, int multi, int devPos, int g) {
  (void)basePos; (void)baseDir; (void)toeIK; (void)multi; (void)devPos; (void)g;
  LOCK; Session *s = get(id); if (s) generateMotion(s); UNLOCK;
  return s != NULL;
}

static void boneData(unsigned int id, int j, float *data, int world, int initial) {
  LOCK; Joint *J = joint(get(id), j); if (J) jointRow(J, data, world, initial); UNLOCK;
}
void MxCGetUnityBoneJointMotionData(unsigned int id, int j, float *data) { boneData(id, j, data, 0, 0); }

/* ---- locator and base (state only: the project reads neither back) ---- */
void MxCSetLocator(unsigned int id, int dev, float h) { (void)id; (void)dev; (void)h; }
void MxCResetCharacterPosition(unsigned int id, int beBase, int beRoot) {
  LOCK; Session *s = get(id);
  (void)beBase;
  if (s && beRoot) { computeRest(s); }
  UNLOCK;
}

/* ---- device state ---- */
void MxCGetDeviceRawData(unsigned int id, int dev, float *q, float *raw, float *p, int conv) {
  (void)conv;
  LOCK; Session *s = get(id);
  if (s && dev >= 0 && dev < MAX_DEV) {
    if (q) qset(q, deviceRotation(s, dev));
    if (raw) { /* a still sensor: gravity (raw[3..5]) is 1 g down in the device's frame, acceleration (raw[0..2]) its opposite */
      float c[4], down[3] = {0, -1, 0};
      memset(raw, 0, 9 * sizeof(float));
      qinv(c, deviceRotation(s, dev)); qrot(raw + 3, c, down);
      for (int i = 0; i < 3; i++) raw[i] = -raw[3 + i];
    }
    if (p) memset(p, 0, 3 * sizeof(float));
  }
  UNLOCK;
}
int MxCGetDeviceStatus(unsigned int id) { LOCK; Session *s = get(id); int st = s ? s->status : 0; UNLOCK; return st; }
int MxCIsDeviceCalibration(unsigned int id, int dev) {
  LOCK; Session *s = get(id); int c = s && dev >= 0 && dev < MAX_DEV && s->calibrated[dev] && isConnected(s, dev); UNLOCK; return c;
}
int MxCIsDeviceConnected(unsigned int id, int dev) { LOCK; int c = isConnected(get(id), dev); UNLOCK; return c; }
int MxCGetConnectionChannel(unsigned int id) { LOCK; Session *s = get(id); int c = s ? s->channel : -1; UNLOCK; return c; }

unsigned char MxCGetTransponderBattery(unsigned int id) { (void)id; return (unsigned char)envInt("MOXISDK_TRANSPONDER_BATTERY", 90); }
unsigned char MxCGetMOTiBattery(unsigned int id, int dev) {
  LOCK; int c = isConnected(get(id), dev); UNLOCK;
  return c ? (unsigned char)envInt("MOXISDK_MOTI_BATTERY", 80) : 0;
}
int MxCGetTransponderVersion(unsigned int id, char *out) {
  writeVersion(out, "MOXISDK_TRANSPONDER_VERSION", "IR23072,V1B5,V1B5"); return get(id) != NULL;
}
int MxCGetHubVersion(unsigned int id, char *out) {
  writeVersion(out, "MOXISDK_HUB_VERSION", "1,IC-18121,V1B10;2,IC-18121,V1B10"); return get(id) != NULL;
}
int MxCGetMOTiVersion(unsigned int id, char *out) {
  char def[VERSION_LEN + 1] = "";
  LOCK; Session *s = get(id);
  for (int i = 0; i < 5; i++) if (isConnected(s, motiIds[i])) {
    size_t l = strlen(def);
    snprintf(def + l, sizeof def - l, "%s%d,IM-23073,V1B3", l ? ";" : "", motiIds[i]);
  }
  UNLOCK;
  writeVersion(out, "MOXISDK_MOTI_VERSION", def);
  return s != NULL;
}

/* ---- plugin-wide ---- */
void MxCBindDebugLogCallback(DebugCb cb) {
  if (cb) cb("MOXISDK stand-in: debug log bound"); /* only during this call: the caller may not keep the delegate */
}
void MxCSetAppDataPath(const char *path) { snprintf(appDataPath, sizeof appDataPath, "%s", path ? path : ""); }

void MxCQueryFirmwareUpdateStatus(int *status, float *progress) {
  LOCK;
  if (fwActive && fwStatus >= 0) { /* 0 finding, 1 checking, 2 updating, 3 finished */
    fwStatus = fwQueries < 3 ? fwQueries : 3;
    fwProgress = fwStatus == 3 ? 1.0f : (fwStatus == 2 ? 0.5f : 0.0f);
    fwQueries++;
  }
  if (status) *status = fwStatus;
  if (progress) *progress = fwProgress;
  UNLOCK;
}
int MxCUpdateDeviceFirmware(const char *dir, const char *name, int block, int part, int type) {
  (void)part; (void)type;
  char path[2048];
  if (dir && *dir && name && *name) snprintf(path, sizeof path, "%s%s%s", dir, dir[strlen(dir) - 1] == '/' ? "" : "/", name);
  else snprintf(path, sizeof path, "%s", (dir && *dir) ? dir : (name ? name : ""));
  FILE *f = fopen(path, "rb");
  long size = -1;
  if (f) { fseek(f, 0, SEEK_END); size = ftell(f); fclose(f); }
  LOCK;
  fwActive = 1; fwQueries = 0; fwProgress = 0;
  fwStatus = size < 0 ? -1 : (size == 0 ? -9 : 0); /* -1 file error, -9 not matched */
  if (fwStatus == 0 && block) { fwStatus = 3; fwProgress = 1; fwQueries = 4; }
  int ok = fwStatus >= 0;
  UNLOCK;
  return ok;
}

/* ---- recording and export ---- */
/* Replaces a session's output file (closing the open one); 1 when the new one opened. */
static int openOut(FILE **out, const char *file) {
  closeOut(out);
  *out = (file && *file) ? fopen(file, "w") : NULL;
  return *out != NULL;
}
int MxCStartRecordMotionData(unsigned int id, const char *file, float fps, int fmt, float scale) {
  (void)fps; (void)fmt; (void)scale;
  LOCK; Session *s = get(id); int ok = s && openOut(&s->recMotion, file); UNLOCK; return ok;
}
int MxCFinishRecordMotionData(unsigned int id) {
  LOCK; Session *s = get(id); int ok = s && closeOut(&s->recMotion); UNLOCK; return ok;
}
int MxCStartRecordSensorData(unsigned int id, const char *file, float fps, int sync) {
  (void)fps; (void)sync;
  LOCK; Session *s = get(id); int ok = s && openOut(&s->recSensor, file); UNLOCK; return ok;
}
void MxCFinishRecordSensorData(unsigned int id) {
  LOCK; Session *s = get(id); if (s) closeOut(&s->recSensor); UNLOCK;
}
int MxCStartExportSensorData(unsigned int id, const char *file, float fps) {
  (void)fps;
  LOCK; Session *s = get(id); int ok = s && openOut(&s->exportFile, file); UNLOCK; return ok;
}
int MxCExportSensorData(unsigned int id, double t, float *data) {
  (void)t; (void)data; /* the row is the current device rotations, in the motion file format */
  LOCK; Session *s = get(id); int ok = s && s->exportFile; if (ok) writeFrameLine(s, s->exportFile); UNLOCK; return ok;
}
int MxCFinishExportSensorData(unsigned int id) {
  LOCK; Session *s = get(id); int ok = s && closeOut(&s->exportFile); UNLOCK; return ok;
}

/* ---- options and diagnostics (state only) ---- */
int MxCUseFootConstraint(unsigned int id, int use) { (void)use; return get(id) != NULL; }
int MxCGetContactJoints(unsigned int id, int *list, float *rate, int n, float *h) { (void)id; (void)list; (void)rate; (void)n; (void)h; return 0; }
int MxCGetLastOnFloorStatus(unsigned int id) { return get(id) != NULL; }
float MxCGetChairHeight(unsigned int id) { (void)id; return 0; }
float MxCGetJointRadius(unsigned int id, int j) { LOCK; Joint *J = joint(get(id), j); float r = J ? J->radius : -1; UNLOCK; return r; }
float MxCGetHipAccelerationZeroLevel(unsigned int id) { (void)id; return 1.0f; }
float MxCGetFootAccelerationZeroLevel(unsigned int id) { (void)id; return 1.0f; }
int MxCGetGait(unsigned int id, int dev) { (void)dev; return get(id) ? 1 : 0; } /* 1 = stand */
int MxCGetDebugData(unsigned int id, float *buf, int iS, int iE) {
  (void)id;
  if (!buf || iE < iS || iS < 0) return 0;
  memset(buf + iS, 0, (iE - iS + 1) * sizeof(float));
  return iE - iS + 1;
}
int MxCTwiddleFloorContact(unsigned int id, int on) { (void)on; return get(id) != NULL; }

/* ---- robot (state only: the project reads no joint angle back) ---- */
unsigned int MxCRbSetup(unsigned int id, float fps) { (void)fps; return get(id) ? id : 0; }
void MxCRbAddElbowHinge(unsigned int id, int j) { (void)id; (void)j; }
void MxCRbAddWristBallSocket(unsigned int id, int j) { (void)id; (void)j; }
void MxCRbAddShoulderBallSocket(unsigned int id, int j) { (void)id; (void)j; }
void MxCRbAddThumbLinks(unsigned int id, int j) { (void)id; (void)j; }
void MxCRbAddFingerLinks(unsigned int id, int j) { (void)id; (void)j; }
void MxCRbCalculateRobotLimbAngles(unsigned int id) { (void)id; }
