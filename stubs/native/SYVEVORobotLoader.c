/* Stand-in for the URDF loader plugin (native plugin "SYVEVORobotLoader", declared in
 * 002_SYVEVO/src/SYVEVORobotLoader.cs). A small hand-written XML scan reads the robot's links
 * (visual origins and box/sphere/cylinder/mesh geometry) and joints (name, type, parent/child link,
 * origin, axis, limits). Mesh files are not read.
 *
 * Joint list: index 0 is a ROOT_JOINT named after the root link (the link that is no joint's child);
 * then the URDF joints depth-first from the root, so parents come before children. A joint's parent
 * name is the name of the joint whose child link carries it. Visuals of a joint are those of its child
 * link (the root joint: the root link). Poses are local (relative to the parent joint), as URDF origins.
 * Coordinates (eCOORDINATE): 0 ROBOT = as in the URDF (x forward, y left, z up); 1 SYVEVO = (y, -x, z);
 * 2 UNITY = (-y, z, x) (left-handed; quaternion vector part mapped the same way with its sign flipped).
 * Quaternions are w, x, y, z. Limits are lower, upper, velocity as in the URDF (radians, m, per s);
 * the axis is rounded to -1/0/1 per component in the chosen coordinates; initial rotation is 0.
 * Meshes: [x, y, z, nx, ny, nz] per vertex in the visual's frame, 3 indices per triangle, counter-
 * clockwise by the right-hand rule in the chosen coordinates: cross(b - a, c - a) points outwards
 * (in UNITY coordinates this is Unity's clockwise front face). The loaded buffers only grow. */
#include <ctype.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NAME_LEN 256
enum { GEO_NONE = -1, GEO_FILE = 0, GEO_BOX, GEO_SPHERE, GEO_CYLINDER };
enum { J_UNKNOWN = -1, J_ROOT = 0, J_FIXED, J_REVOLUTE, J_CONTINUOUS, J_PRISMATIC, J_FLOATING };
enum { C_ROBOT = 0, C_SYVEVO, C_UNITY };
enum { SEGS = 16, RINGS = 8 };

typedef struct { float xyz[3], rpy[3]; } Origin;
typedef struct { Origin origin; int type; float size[3], radius, length; char file[NAME_LEN]; } Visual;
typedef struct { char name[NAME_LEN]; int nVisuals; Visual *visuals; } Link;
typedef struct {
  char name[NAME_LEN], parentLink[NAME_LEN], childLink[NAME_LEN];
  int type, parent, link;
  Origin origin;
  float axis[3], lower, upper, velocity;
} Joint;

static Link *links; static int nLinks;
static Joint *urdfJoints; static int nUrdfJoints;
static Joint *joints; static int nJoints; /* output order */
static float *vertices; static int vertexCount, vertexCap;
static int *triangles; static int triangleCount, triangleCap;

/* ---- XML scanning ---- */
static int attr(const char *tag, const char *name, char *out, int size) {
  size_t n = strlen(name);
  for (const char *p = tag; (p = strstr(p, name)) != NULL; p += n) {
    if (p > tag && !isspace((unsigned char)p[-1])) continue;
    const char *q = p + n;
    while (isspace((unsigned char)*q)) q++;
    if (*q != '=') continue;
    q++;
    while (isspace((unsigned char)*q)) q++;
    char quote = *q;
    if (quote != '"' && quote != '\'') continue;
    const char *e = strchr(++q, quote);
    if (!e) return 0;
    int len = (int)(e - q) < size - 1 ? (int)(e - q) : size - 1;
    memcpy(out, q, len); out[len] = 0;
    return 1;
  }
  return 0;
}
static void attrFloats(const char *tag, const char *name, float *v, int n) {
  char buf[NAME_LEN];
  if (!attr(tag, name, buf, sizeof buf)) return;
  char *p = buf;
  for (int i = 0; i < n; i++) { char *e; v[i] = strtof(p, &e); if (e == p) break; p = e; }
}
static float attrFloat(const char *tag, const char *name, float def) { float v = def; attrFloats(tag, name, &v, 1); return v; }
static int jointType(const char *t) {
  static const char *names[] = {"fixed", "revolute", "continuous", "prismatic", "floating"};
  for (int i = 0; i < 5; i++) if (!strcmp(t, names[i])) return J_FIXED + i;
  return J_UNKNOWN;
}

static void clearModel(void) {
  for (int i = 0; i < nLinks; i++) free(links[i].visuals);
  free(links); free(urdfJoints); free(joints);
  links = NULL; urdfJoints = joints = NULL; nLinks = nUrdfJoints = nJoints = 0;
}

static void parse(const char *text) {
  char stack[32][32]; int depth = 0;
  Link *link = NULL; Joint *joint = NULL; Visual *visual = NULL;
  for (const char *p = text; (p = strchr(p, '<')) != NULL;) {
    if (!strncmp(p, "<!--", 4)) { const char *e = strstr(p, "-->"); if (!e) break; p = e + 3; continue; }
    const char *e = strchr(p, '>');
    if (!e) break;
    int len = (int)(e - p + 1);
    char *tag = malloc(len + 1);
    memcpy(tag, p, len); tag[len] = 0;
    p = e + 1;
    if (tag[1] == '?' || tag[1] == '!') { free(tag); continue; }
    int closing = tag[1] == '/', selfClosing = e[-1] == '/';
    char name[32] = {0};
    sscanf(tag + 1 + closing, "%31[^ \t\r\n/>]", name);
    const char *parent = depth > 0 ? stack[depth - 1] : "";
    if (closing) {
      if (depth > 0) depth--;
      if (!strcmp(name, "link")) link = NULL;
      else if (!strcmp(name, "joint") && depth == 1) joint = NULL;
      else if (!strcmp(name, "visual")) visual = NULL;
      free(tag); continue;
    }
    if (!strcmp(name, "link") && !strcmp(parent, "robot")) {
      links = realloc(links, (nLinks + 1) * sizeof(Link));
      link = &links[nLinks++]; memset(link, 0, sizeof *link);
      attr(tag, "name", link->name, NAME_LEN);
    } else if (!strcmp(name, "joint") && !strcmp(parent, "robot")) {
      urdfJoints = realloc(urdfJoints, (nUrdfJoints + 1) * sizeof(Joint));
      joint = &urdfJoints[nUrdfJoints++]; memset(joint, 0, sizeof *joint);
      attr(tag, "name", joint->name, NAME_LEN);
      char t[64] = "";
      attr(tag, "type", t, sizeof t);
      joint->type = jointType(t);
      joint->axis[0] = 1;
    } else if (!strcmp(name, "visual") && link && !strcmp(parent, "link")) {
      link->visuals = realloc(link->visuals, (link->nVisuals + 1) * sizeof(Visual));
      visual = &link->visuals[link->nVisuals++]; memset(visual, 0, sizeof *visual);
      visual->type = GEO_NONE;
    } else if (!strcmp(parent, "geometry") && visual) {
      if (!strcmp(name, "box")) { visual->type = GEO_BOX; attrFloats(tag, "size", visual->size, 3); }
      else if (!strcmp(name, "sphere")) { visual->type = GEO_SPHERE; visual->radius = attrFloat(tag, "radius", 0); }
      else if (!strcmp(name, "cylinder")) {
        visual->type = GEO_CYLINDER; visual->radius = attrFloat(tag, "radius", 0); visual->length = attrFloat(tag, "length", 0);
      } else if (!strcmp(name, "mesh")) { visual->type = GEO_FILE; attr(tag, "filename", visual->file, NAME_LEN); }
    } else if (!strcmp(name, "origin") && !strcmp(parent, "visual") && visual) {
      attrFloats(tag, "xyz", visual->origin.xyz, 3); attrFloats(tag, "rpy", visual->origin.rpy, 3);
    } else if (joint && !strcmp(parent, "joint")) {
      if (!strcmp(name, "parent")) attr(tag, "link", joint->parentLink, NAME_LEN);
      else if (!strcmp(name, "child")) attr(tag, "link", joint->childLink, NAME_LEN);
      else if (!strcmp(name, "origin")) { attrFloats(tag, "xyz", joint->origin.xyz, 3); attrFloats(tag, "rpy", joint->origin.rpy, 3); }
      else if (!strcmp(name, "axis")) attrFloats(tag, "xyz", joint->axis, 3);
      else if (!strcmp(name, "limit")) {
        joint->lower = attrFloat(tag, "lower", 0); joint->upper = attrFloat(tag, "upper", 0);
        joint->velocity = attrFloat(tag, "velocity", 0);
      }
    }
    if (!selfClosing && depth < 32) { snprintf(stack[depth], 32, "%s", name); depth++; }
    free(tag);
  }
}

static int findLink(const char *name) {
  for (int i = 0; i < nLinks; i++) if (!strcmp(links[i].name, name)) return i;
  return -1;
}
static void addChildren(int parentJoint, const char *linkName) {
  for (int i = 0; i < nUrdfJoints; i++) {
    if (strcmp(urdfJoints[i].parentLink, linkName)) continue;
    if (nJoints > nUrdfJoints) return; /* malformed tree */
    Joint *j = &joints[nJoints];
    *j = urdfJoints[i];
    j->parent = parentJoint; j->link = findLink(j->childLink);
    int idx = nJoints++;
    addChildren(idx, j->childLink);
  }
}

int MxURDF_Load(const char *file) {
  clearModel();
  FILE *f = file ? fopen(file, "rb") : NULL;
  if (!f) return 0;
  fseek(f, 0, SEEK_END);
  long size = ftell(f);
  fseek(f, 0, SEEK_SET);
  char *text = malloc(size + 1);
  size_t got = fread(text, 1, size, f);
  text[got] = 0;
  fclose(f);
  parse(text);
  free(text);
  int root = -1;
  for (int i = 0; i < nLinks && root < 0; i++) {
    int isChild = 0;
    for (int k = 0; k < nUrdfJoints; k++) isChild |= !strcmp(urdfJoints[k].childLink, links[i].name);
    if (!isChild) root = i;
  }
  if (root < 0) { clearModel(); return 0; }
  joints = calloc(nUrdfJoints + 1, sizeof(Joint));
  Joint *r = &joints[nJoints++];
  snprintf(r->name, NAME_LEN, "%s", links[root].name);
  snprintf(r->childLink, NAME_LEN, "%s", links[root].name);
  r->type = J_ROOT; r->parent = -1; r->link = root;
  addChildren(0, links[root].name);
  return 1;
}

void MxURDF_UnLoad(int unLoadMemory) {
  clearModel();
  if (unLoadMemory) {
    free(vertices); free(triangles);
    vertices = NULL; triangles = NULL; vertexCap = triangleCap = 0;
  }
  vertexCount = triangleCount = 0;
}

int MxURDF_GetRootNumber(void) { return nJoints > 0 ? 0 : -1; }
int MxURDF_GetJointNumber(void) { return nJoints; }

static Joint *getJoint(int i) { return (i >= 0 && i < nJoints) ? &joints[i] : NULL; }
static void copyName(char *out, const char *s, int size) { if (out && size > 0) snprintf(out, size, "%s", s); }

int MxURDF_GetJointName(int i, char *outName, char *outParent, int bufSize) {
  Joint *j = getJoint(i);
  if (!j) return 0;
  copyName(outName, j->name, bufSize);
  copyName(outParent, j->parent >= 0 ? joints[j->parent].name : "", bufSize);
  return 1;
}
int MxURDF_GetJointType(int i) { Joint *j = getJoint(i); return j ? j->type : J_UNKNOWN; }

/* ---- coordinates ---- */
static void convertVector(float *out, const float *v, int coord) {
  float x = v[0], y = v[1], z = v[2];
  if (coord == C_SYVEVO) { out[0] = y; out[1] = -x; out[2] = z; }
  else if (coord == C_UNITY) { out[0] = -y; out[1] = z; out[2] = x; }
  else { out[0] = x; out[1] = y; out[2] = z; }
}
static void rpyToQuat(float *q, const float *rpy) { /* q = qz(yaw) * qy(pitch) * qx(roll) */
  float cr = cosf(rpy[0] / 2), sr = sinf(rpy[0] / 2), cp = cosf(rpy[1] / 2), sp = sinf(rpy[1] / 2);
  float cy = cosf(rpy[2] / 2), sy = sinf(rpy[2] / 2);
  q[0] = cr * cp * cy + sr * sp * sy;
  q[1] = sr * cp * cy - cr * sp * sy;
  q[2] = cr * sp * cy + sr * cp * sy;
  q[3] = cr * cp * sy - sr * sp * cy;
}
static void convertPose(const Origin *o, float *pos, float *quat, int coord) {
  float q[4], v[3];
  if (pos) convertVector(pos, o->xyz, coord);
  if (!quat) return;
  rpyToQuat(q, o->rpy);
  convertVector(v, q + 1, coord);
  quat[0] = q[0];
  for (int k = 0; k < 3; k++) quat[1 + k] = coord == C_UNITY ? -v[k] : v[k];
}

int MxURDF_GetJointPose(int i, float *outPos, float *outQuat, int coord) {
  Joint *j = getJoint(i);
  if (!j) return 0;
  convertPose(&j->origin, outPos, outQuat, coord);
  return 1;
}

int MxURDF_GetJointInformation(int i, int *axis, float *limits, float *initialRotation, int coord) {
  Joint *j = getJoint(i);
  if (!j) return 0;
  if (axis) {
    float a[3];
    convertVector(a, j->axis, coord);
    for (int k = 0; k < 3; k++) axis[k] = a[k] > 0.5f ? 1 : (a[k] < -0.5f ? -1 : 0);
  }
  if (limits) { limits[0] = j->lower; limits[1] = j->upper; limits[2] = j->velocity; }
  if (initialRotation) initialRotation[0] = 0;
  return 1;
}

static Visual *getVisual(int i, int v) {
  Joint *j = getJoint(i);
  if (!j || j->link < 0 || v < 0 || v >= links[j->link].nVisuals) return NULL;
  return &links[j->link].visuals[v];
}
int MxURDF_GetVisualNumber(int i) { Joint *j = getJoint(i); return (j && j->link >= 0) ? links[j->link].nVisuals : 0; }
int MxURDF_GetVisualPose(int i, int v, float *outPos, float *outQuat, int coord) {
  Visual *vis = getVisual(i, v);
  if (!vis) return 0;
  convertPose(&vis->origin, outPos, outQuat, coord);
  return 1;
}
int MxURDF_GetVisualRootPose(int i, float *outPos, float *outQuat, int coord) { return MxURDF_GetVisualPose(i, 0, outPos, outQuat, coord); }

/* ---- meshes ---- */
static int primitiveVertexCount(const Visual *v) {
  if (v->type == GEO_BOX) return 24;
  if (v->type == GEO_SPHERE) return (RINGS + 1) * (SEGS + 1);
  if (v->type == GEO_CYLINDER) return 2 * (SEGS + 1) + 2 * (SEGS + 2);
  return 0;
}
static void reserve(int nv, int nt) {
  if (nv > vertexCap) { vertexCap = nv; vertices = realloc(vertices, nv * 6 * sizeof(float)); }
  if (nt > triangleCap) { triangleCap = nt; triangles = realloc(triangles, nt * 3 * sizeof(int)); }
}
static void vert(float x, float y, float z, float nx, float ny, float nz) {
  float *p = &vertices[6 * vertexCount++];
  p[0] = x; p[1] = y; p[2] = z; p[3] = nx; p[4] = ny; p[5] = nz;
}
static void tri(int a, int b, int c) { int *t = &triangles[3 * triangleCount++]; t[0] = a; t[1] = b; t[2] = c; }

static void buildBox(const float *s) {
  static const float n[6][3] = {{1, 0, 0}, {-1, 0, 0}, {0, 1, 0}, {0, -1, 0}, {0, 0, 1}, {0, 0, -1}};
  for (int f = 0; f < 6; f++) {
    int a = f / 2, b = (a + 1) % 3, c = (a + 2) % 3; /* face normal on axis a, spanned by b and c */
    float sign = n[f][a], corners[4][2] = {{-1, -1}, {1, -1}, {1, 1}, {-1, 1}};
    int base = vertexCount;
    for (int k = 0; k < 4; k++) {
      float p[3];
      p[a] = sign * s[a] / 2; p[b] = corners[k][0] * s[b] / 2; p[c] = corners[k][1] * s[c] / 2;
      vert(p[0], p[1], p[2], n[f][0], n[f][1], n[f][2]);
    }
    if (sign > 0) { tri(base, base + 1, base + 2); tri(base, base + 2, base + 3); }
    else { tri(base, base + 2, base + 1); tri(base, base + 3, base + 2); }
  }
}
static void buildSphere(float r) {
  for (int i = 0; i <= RINGS; i++) {
    float th = (float)M_PI * i / RINGS;
    for (int k = 0; k <= SEGS; k++) {
      float ph = 2 * (float)M_PI * k / SEGS;
      float nx = sinf(th) * cosf(ph), ny = sinf(th) * sinf(ph), nz = cosf(th);
      vert(r * nx, r * ny, r * nz, nx, ny, nz);
    }
  }
  for (int i = 0; i < RINGS; i++)
    for (int k = 0; k < SEGS; k++) {
      int a = i * (SEGS + 1) + k, b = a + SEGS + 1;
      tri(a, b, b + 1); tri(a, b + 1, a + 1);
    }
}
static void buildCylinder(float r, float len) {
  int base = vertexCount;
  for (int k = 0; k <= SEGS; k++) {
    float ph = 2 * (float)M_PI * k / SEGS, c = cosf(ph), s = sinf(ph);
    vert(r * c, r * s, -len / 2, c, s, 0);
    vert(r * c, r * s, len / 2, c, s, 0);
  }
  for (int k = 0; k < SEGS; k++) { int a = base + 2 * k; tri(a, a + 2, a + 3); tri(a, a + 3, a + 1); }
  for (int cap = 0; cap < 2; cap++) {
    float z = cap ? len / 2 : -len / 2, nz = cap ? 1.0f : -1.0f;
    int center = vertexCount;
    vert(0, 0, z, 0, 0, nz);
    for (int k = 0; k <= SEGS; k++) {
      float ph = 2 * (float)M_PI * k / SEGS;
      vert(r * cosf(ph), r * sinf(ph), z, 0, 0, nz);
    }
    for (int k = 0; k < SEGS; k++) {
      if (cap) tri(center, center + 1 + k, center + 2 + k);
      else tri(center, center + 2 + k, center + 1 + k);
    }
  }
}

int MxURDF_LoadVisualGeometry(int i, int v, int coord) {
  Visual *vis = getVisual(i, v);
  vertexCount = triangleCount = 0;
  if (!vis || vis->type <= GEO_FILE) return 0;
  reserve(primitiveVertexCount(vis), 2 * (RINGS + 1) * (SEGS + 1));
  if (vis->type == GEO_BOX) buildBox(vis->size);
  else if (vis->type == GEO_SPHERE) buildSphere(vis->radius);
  else buildCylinder(vis->radius, vis->length);
  for (int k = 0; k < vertexCount; k++) {
    float *p = &vertices[6 * k], t[3];
    convertVector(t, p, coord); memcpy(p, t, sizeof t);
    convertVector(t, p + 3, coord); memcpy(p + 3, t, sizeof t);
  }
  if (coord == C_UNITY) /* the mirror turned the cross products around: restore them */
    for (int k = 0; k < triangleCount; k++) { int *t = &triangles[3 * k], s = t[1]; t[1] = t[2]; t[2] = s; }
  return 1;
}

int MxURDF_GetVisualGeometryInfo(int i, int v, char *outName, int nameBufSize) {
  static const char *names[] = {"box", "sphere", "cylinder"};
  Visual *vis = getVisual(i, v);
  if (!vis) { copyName(outName, "", nameBufSize); return 0; }
  copyName(outName, vis->type == GEO_FILE ? vis->file : (vis->type > GEO_FILE ? names[vis->type - 1] : ""), nameBufSize);
  return primitiveVertexCount(vis);
}

float MxURDF_GetRobotBottom(void) { /* lowest joint origin along the robot's up axis (z) */
  if (nJoints == 0) return 0;
  float *z = calloc(nJoints, sizeof(float)), bottom = 0;
  float (*rot)[4] = calloc(nJoints, sizeof *rot);
  for (int i = 0; i < nJoints; i++) {
    Joint *j = &joints[i];
    float q[4], v[3] = {0, 0, 0};
    rpyToQuat(q, j->origin.rpy);
    if (j->parent < 0) { memcpy(rot[i], q, sizeof q); z[i] = j->origin.xyz[2]; }
    else {
      const float *p = rot[j->parent], *o = j->origin.xyz; /* z of parent rotation applied to origin */
      float w = p[0], x = p[1], y = p[2], zz = p[3];
      v[2] = 2 * (x * zz - w * y) * o[0] + 2 * (y * zz + w * x) * o[1] + (1 - 2 * (x * x + y * y)) * o[2];
      z[i] = z[j->parent] + v[2];
      rot[i][0] = w * q[0] - x * q[1] - y * q[2] - zz * q[3];
      rot[i][1] = w * q[1] + x * q[0] + y * q[3] - zz * q[2];
      rot[i][2] = w * q[2] - x * q[3] + y * q[0] + zz * q[1];
      rot[i][3] = w * q[3] + x * q[2] - y * q[1] + zz * q[0];
    }
    if (z[i] < bottom) bottom = z[i];
  }
  free(z); free(rot);
  return bottom;
}

int MxURDF_GetLoadedVertexCount(void) { return vertexCount; }
float *MxURDF_GetLoadedVertices(void) { return vertices; }
int MxURDF_GetLoadedTriangleCount(void) { return triangleCount; }
int *MxURDF_GetLoadedTriangleIndices(void) { return triangles; }
