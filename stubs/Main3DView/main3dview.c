/*
 * Stand-in for the native 3D view library (Main3DView.dll), which draws with Direct3D/Direct2D
 * and is not rebuilt here. Built by gcc into libMain3DView.so beside the exe, to which Mono maps
 * the DllImport name. It exports only the functions that the program calls, with the signatures
 * of src/MainViewLIB.cs, and keeps the state such a library keeps: each view's window and image
 * size, shader parameters and wireframe mode, and each bitmap's pixel size. It maps display points
 * to image points (the image stretched over the window) and, on Render, calls the 3D and 2D
 * callbacks and reports through the log callback how many 2D primitives the frame drew. It draws
 * no pixels.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* The values of the enum Main3DViewLIB.LogLevel. */
enum { LOG_TRACE = 0, LOG_DEBUG = 1, LOG_INFO = 2, LOG_WARN = 3, LOG_ERROR = 4, LOG_FATAL = 5 };

typedef struct { float x, y; } Point2f;
typedef struct { float x, y, width, height; } Rect2f;
typedef struct { float r, g, b, a; } ColorF;

/* The leading members of a cv::Mat. */
typedef struct { int flags, dims, rows, cols; } MatHeader;

typedef struct {
    int width, height;
} Bitmap;

typedef struct {
    int winWidth, winHeight;
    int imgWidth, imgHeight;
    float zscale, hmapOffset, hmapScale, hmapRatio, hmapGrayRatio;
    int wireframe;
    int primitives; /* 2D primitives drawn in the current frame */
} View;

typedef void (*LogCallback)(int32_t level, const uint16_t *msg);
typedef void (*RenderCallback)(void *usercontext);

static LogCallback logCallback;

/* Messages are ASCII; the callback takes UTF-16 (LPWStr). */
static void logf_(int level, const char *fmt, ...)
{
    char text[256];
    uint16_t wide[256];
    va_list ap;
    int i;

    if (!logCallback) return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    for (i = 0; text[i]; i++) wide[i] = (unsigned char)text[i];
    wide[i] = 0;
    logCallback(level, wide);
}

void SetLogCallback(LogCallback callback)
{
    logCallback = callback;
}

void *CreateMain3DView(void *hwnd, int width, int height)
{
    View *v = calloc(1, sizeof(View));
    (void)hwnd;
    v->winWidth = width;
    v->winHeight = height;
    v->zscale = 0.001f;
    v->hmapOffset = 0.5f;
    v->hmapScale = 1.0f;
    logf_(LOG_INFO, "View created (%dx%d)", width, height);
    return v;
}

void ReleaseMain3DView(void *handle)
{
    if (!handle) return;
    free(handle);
    logf_(LOG_INFO, "View released");
}

int WindowResized(void *handle, int width, int height)
{
    View *v = handle;
    if (!v) return -1;
    v->winWidth = width;
    v->winHeight = height;
    return 0;
}

int Render(void *handle, RenderCallback render3D, RenderCallback render2D, void *usercontext)
{
    View *v = handle;
    if (!v) return -1;
    v->primitives = 0;
    if (render3D) render3D(usercontext);
    if (render2D) render2D(usercontext);
    logf_(LOG_DEBUG, "Frame %dx%d: %d 2D primitives, wireframe %s",
          v->winWidth, v->winHeight, v->primitives, v->wireframe ? "on" : "off");
    return 0;
}

int SetImageData(void *handle, void *img, void *hmap)
{
    View *v = handle;
    const MatHeader *m = img ? img : hmap;
    if (!v || !m) return -1;
    v->imgWidth = m->cols;
    v->imgHeight = m->rows;
    return 0;
}

int SetWireframeMode(void *handle, int mode)
{
    View *v = handle;
    if (!v) return -1;
    v->wireframe = mode != 0;
    return 0;
}

int SetShaderParam(void *handle, float zscale, float hmapOffset, float hmapScale, float hmapRatio, float hmapGrayRatio)
{
    View *v = handle;
    if (!v) return -1;
    v->zscale = zscale;
    v->hmapOffset = hmapOffset;
    v->hmapScale = hmapScale;
    v->hmapRatio = hmapRatio;
    v->hmapGrayRatio = hmapGrayRatio;
    return 0;
}

int GetShaderParam(void *handle, float *zscale, float *hmapOffset, float *hmapScale, float *hmapRatio, float *hmapGrayRatio)
{
    View *v = handle;
    if (!v) return -1;
    *zscale = v->zscale;
    *hmapOffset = v->hmapOffset;
    *hmapScale = v->hmapScale;
    *hmapRatio = v->hmapRatio;
    *hmapGrayRatio = v->hmapGrayRatio;
    return 0;
}

int DPToIP(void *handle, Point2f dp, Point2f *ip)
{
    View *v = handle;
    if (!v || v->winWidth <= 0 || v->winHeight <= 0) return -1;
    ip->x = dp.x * v->imgWidth / v->winWidth;
    ip->y = dp.y * v->imgHeight / v->winHeight;
    return 0;
}

/* Colours are taken and not kept: nothing is drawn with them. */
int SetCurrentPenColor(void *handle, int r, int g, int b, float a)
{
    (void)r; (void)g; (void)b; (void)a;
    return handle ? 0 : -1;
}

int SetCurrentFillColor(void *handle, int r, int g, int b, float a)
{
    (void)r; (void)g; (void)b; (void)a;
    return handle ? 0 : -1;
}

int SetCurrentFillColorToTwoColorGradation(void *handle, Point2f st, Point2f ed, ColorF stcol, float stpos, ColorF edcol, float edpos)
{
    (void)st; (void)ed; (void)stcol; (void)stpos; (void)edcol; (void)edpos;
    return handle ? 0 : -1;
}

/* A drawn 2D primitive is only counted for the frame report. */
static int countPrimitive(void *handle)
{
    View *v = handle;
    if (!v) return -1;
    v->primitives++;
    return 0;
}

int Draw2DLine(void *handle, Point2f st, Point2f ed, float strokeWidth, int lineType)
{
    (void)st; (void)ed; (void)strokeWidth; (void)lineType;
    return countPrimitive(handle);
}

int Draw2DRectangle(void *handle, Rect2f rc, float strokeWidth, int lineType)
{
    (void)rc; (void)strokeWidth; (void)lineType;
    return countPrimitive(handle);
}

int Draw2DFillRectangle(void *handle, Rect2f rc)
{
    (void)rc;
    return countPrimitive(handle);
}

int CreateD2DBitmapFromCVImg(void *handle, void *cvimg, void **d2dbitmap)
{
    const MatHeader *m = cvimg;
    Bitmap *bmp;
    if (!handle || !m) return -1;
    bmp = calloc(1, sizeof(Bitmap));
    bmp->width = m->cols;
    bmp->height = m->rows;
    *d2dbitmap = bmp;
    return 0;
}

int GetD2DBitmapPixelSize(void *d2dbitmap, int *width, int *height)
{
    const Bitmap *bmp = d2dbitmap;
    if (!bmp) return -1;
    *width = bmp->width;
    *height = bmp->height;
    return 0;
}

int DisposeBitmap(void *d2dbitmap)
{
    Bitmap *bmp = d2dbitmap;
    if (!bmp) return -1;
    logf_(LOG_DEBUG, "Bitmap %dx%d released", bmp->width, bmp->height);
    free(bmp);
    return 0;
}

int Draw2DBitmap(void *handle, void *d2dbitmap, Point2f destPos, float opacity)
{
    (void)destPos; (void)opacity;
    if (!d2dbitmap) return -1;
    return countPrimitive(handle);
}
