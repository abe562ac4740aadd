/* Stand-in for the SYVEVO motion sender plugin (native plugin "SYVEVOSender", declared in
 * 003_SYVEVO/src/SYVEVO/SYVEVOSenderCFunction.cs). It keeps the joints and the last motion row per
 * channel and sends nothing; when the setting SYVEVO_SENDER_LOG names a file, it appends as text:
 *   begin <channel> <jointCount> <height>
 *   joint <channel> <index> <controllerId> <parentIndex> <flags> <px> <py> <pz> <qw> <qx> <qy> <qz> <name>
 *   end <channel>
 *   frame <frame> <channel> <rowCount>                 (per pushed frame, for each channel updated since the last push)
 *   motion <channel> <jointIndex> <px> <py> <pz> <qw> <qx> <qy> <qz>   (one per row, after its frame line)
 *   release <channel>
 * Quaternions are w, x, y, z as the caller passes them; the name is UTF-8 and ends the line. */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_CHANNELS 64
#define NAME_LEN 128

typedef struct { int index, controllerId, parent; unsigned char flags; float pos[3], quat[4]; char name[NAME_LEN]; } SenderJoint;
typedef struct { float pos[3], quat[4]; int set; } MotionRow;
typedef struct {
  int used, channel, dirty, nJoints, nRows;
  float height;
  SenderJoint *joints;
  MotionRow *rows;
} Channel;

static Channel channels[MAX_CHANNELS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static FILE *openLog(void) {
  const char *path = getenv("SYVEVO_SENDER_LOG");
  return (path && *path) ? fopen(path, "a") : NULL;
}
static void logLine(const char *format, ...) { /* one line appended to the log, when there is one */
  FILE *f = openLog();
  if (!f) return;
  va_list args;
  va_start(args, format); vfprintf(f, format, args); va_end(args);
  fclose(f);
}
static void copyf(float *d, const float *s, int n) { if (s) memcpy(d, s, n * sizeof(float)); else memset(d, 0, n * sizeof(float)); }

static Channel *find(int channel, int create) {
  Channel *freeSlot = NULL;
  for (int i = 0; i < MAX_CHANNELS; i++) {
    if (channels[i].used && channels[i].channel == channel) return &channels[i];
    if (!channels[i].used && !freeSlot) freeSlot = &channels[i];
  }
  if (!create || !freeSlot) return NULL;
  memset(freeSlot, 0, sizeof *freeSlot);
  freeSlot->used = 1; freeSlot->channel = channel;
  return freeSlot;
}
static void clear(Channel *c) { free(c->joints); free(c->rows); memset(c, 0, sizeof *c); }

void MxBeginSenderJoint(int channel, int count, float height) {
  pthread_mutex_lock(&lock);
  Channel *c = find(channel, 1);
  if (c) {
    free(c->joints); free(c->rows);
    c->nJoints = count > 0 ? count : 0; c->nRows = c->nJoints; c->height = height; c->dirty = 0;
    c->joints = calloc(c->nJoints + 1, sizeof(SenderJoint));
    c->rows = calloc(c->nRows + 1, sizeof(MotionRow));
    logLine("begin %d %d %g\n", channel, count, height);
  }
  pthread_mutex_unlock(&lock);
}

void MxSetupSenderJoint(int channel, int index, int controllerId, int parent, int nameLen, const char *name,
                        const float *pos, const float *quat, unsigned char flags) {
  pthread_mutex_lock(&lock);
  Channel *c = find(channel, 0);
  if (c && index >= 0 && index < c->nJoints) {
    SenderJoint *j = &c->joints[index];
    int n = (name && nameLen > 0) ? nameLen : (name ? (int)strlen(name) : 0);
    if (n >= NAME_LEN) n = NAME_LEN - 1;
    j->index = index; j->controllerId = controllerId; j->parent = parent; j->flags = flags;
    if (name) memcpy(j->name, name, n);
    j->name[n] = 0;
    copyf(j->pos, pos, 3); copyf(j->quat, quat, 4);
    logLine("joint %d %d %d %d %d %g %g %g %g %g %g %g %s\n", channel, index, controllerId, parent, flags,
            j->pos[0], j->pos[1], j->pos[2], j->quat[0], j->quat[1], j->quat[2], j->quat[3], j->name);
  }
  pthread_mutex_unlock(&lock);
}

void MxEndSenderJoint(int channel) {
  pthread_mutex_lock(&lock);
  Channel *c = find(channel, 0);
  if (c) logLine("end %d\n", channel);
  pthread_mutex_unlock(&lock);
}

void MxUpdateSenderMotion(int channel, int jointIndex, const float *pos, const float *quat) {
  pthread_mutex_lock(&lock);
  Channel *c = find(channel, 0);
  if (c && jointIndex >= 0) {
    if (jointIndex >= c->nRows) { /* more rows than set-up joints: grow */
      c->rows = realloc(c->rows, (jointIndex + 1) * sizeof(MotionRow));
      memset(c->rows + c->nRows, 0, (jointIndex + 1 - c->nRows) * sizeof(MotionRow));
      c->nRows = jointIndex + 1;
    }
    MotionRow *r = &c->rows[jointIndex];
    copyf(r->pos, pos, 3); copyf(r->quat, quat, 4);
    r->set = 1; c->dirty = 1;
  }
  pthread_mutex_unlock(&lock);
}

void MxPushSender(unsigned int frame) {
  pthread_mutex_lock(&lock);
  FILE *f = NULL;
  for (int i = 0; i < MAX_CHANNELS; i++) {
    Channel *c = &channels[i];
    if (!c->used || !c->dirty) continue;
    c->dirty = 0;
    if (!f && !(f = openLog())) continue;
    int rows = 0;
    for (int j = 0; j < c->nRows; j++) rows += c->rows[j].set;
    fprintf(f, "frame %u %d %d\n", frame, c->channel, rows);
    for (int j = 0; j < c->nRows; j++) {
      MotionRow *r = &c->rows[j];
      if (r->set) fprintf(f, "motion %d %d %g %g %g %g %g %g %g\n", c->channel, j, r->pos[0], r->pos[1], r->pos[2],
                          r->quat[0], r->quat[1], r->quat[2], r->quat[3]);
    }
  }
  if (f) fclose(f);
  pthread_mutex_unlock(&lock);
}

void MxReleaseSender(int channel) {
  pthread_mutex_lock(&lock);
  Channel *c = find(channel, 0);
  if (c) {
    clear(c);
    logLine("release %d\n", channel);
  }
  pthread_mutex_unlock(&lock);
}
