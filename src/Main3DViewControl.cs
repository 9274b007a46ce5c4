using OpenCvSharp;

namespace mireRa;

/// <summary>
/// Windows Forms control that owns one Main3DViewLIB view: the view is created for the window
/// handle, told of resizes, rendered on paint and released with the handle. Overlay controls
/// (Main3DViewPseudoControl) are drawn in the 2D callback and take the mouse events first.
/// </summary>
public class Main3DViewControl : Control
{
    private IntPtr viewHandle = IntPtr.Zero;

    /// <summary>
    /// Held for as long as the view lives, so that the native library never calls a collected
    /// delegate.
    /// </summary>
    private readonly Main3DViewLIB.Render3DCallbackDelegate render3DCallback;
    private readonly Main3DViewLIB.Render2DCallbackDelegate render2DCallback;

    /// <summary>
    /// Overlay controls in drawing order.
    /// </summary>
    internal List<Main3DViewPseudoControl> PseudoControls { get; } = new();

    public Main3DViewControl()
    {
        render3DCallback = usercontext => { };
        render2DCallback = usercontext =>
        {
            foreach (var control in PseudoControls.Where(c => c.Visible))
            {
                control.Render(this);
            }
        };

        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        viewHandle = Main3DViewLIB.CreateMain3DView(Handle, ClientSize.Width, ClientSize.Height);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Main3DViewLIB.ReleaseMain3DView(viewHandle);
        viewHandle = IntPtr.Zero;
        base.OnHandleDestroyed(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (viewHandle != IntPtr.Zero)
        {
            Main3DViewLIB.WindowResized(viewHandle, ClientSize.Width, ClientSize.Height);
        }
        foreach (var control in PseudoControls)
        {
            control.OnMove(this);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (viewHandle == IntPtr.Zero) return;
        Main3DViewLIB.Render(viewHandle, render3DCallback, render2DCallback, IntPtr.Zero);
    }

    /// <summary>
    /// Hands an event to every visible overlay; true when one of them took it, and then the view
    /// is redrawn.
    /// </summary>
    private bool DispatchToPseudoControls(Func<Main3DViewPseudoControl, bool> handler)
    {
        bool taken = false;
        foreach (var control in PseudoControls.Where(c => c.Visible).ToList())
        {
            taken |= handler(control);
        }
        if (taken) Invalidate();
        return taken;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (!DispatchToPseudoControls(c => c.OnMouseDown(this, e))) base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!DispatchToPseudoControls(c => c.OnMouseUp(this, e))) base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!DispatchToPseudoControls(c => c.OnMouseMove(this, e))) base.OnMouseMove(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (!DispatchToPseudoControls(c => c.OnMouseDoubleClick(this, e))) base.OnMouseDoubleClick(e);
    }

    /// <summary>
    /// Shows the colour image and the height map of the shot, and redraws.
    /// </summary>
    public void ShowImage(HMapImage image)
    {
        Main3DViewLIB.SetImageData(viewHandle, image.cimg.CvPtr, image.hmap.CvPtr);
        Invalidate();
    }

    /// <summary>
    /// Display point (window pixels) to image point (image pixels).
    /// </summary>
    public Point2f DPtoIP(Point2f dp)
    {
        Main3DViewLIB.DPToIP(viewHandle, dp, out Point2f ip);
        return ip;
    }

    public void SetWireframeMode(bool mode)
    {
        Main3DViewLIB.SetWireframeMode(viewHandle, mode);
        Invalidate();
    }

    public void GetShaderParam(out float zscale, out float hmapOffset, out float hmapScale, out float hmapRatio, out float hmapGrayRatio)
    {
        Main3DViewLIB.GetShaderParam(viewHandle, out zscale, out hmapOffset, out hmapScale, out hmapRatio, out hmapGrayRatio);
    }

    public void SetShaderParam(float zscale, float hmapOffset, float hmapScale, float hmapRatio, float hmapGrayRatio)
    {
        Main3DViewLIB.SetShaderParam(viewHandle, zscale, hmapOffset, hmapScale, hmapRatio, hmapGrayRatio);
        Invalidate();
    }

    /// <summary>
    /// A bitmap of the image for Draw2DBitmap; the caller disposes it.
    /// </summary>
    public D2DBitmap CreateD2DBitmap(Mat image)
    {
        IntPtr bitmap = IntPtr.Zero;
        Main3DViewLIB.CreateD2DBitmapFromCVImg(viewHandle, image.CvPtr, ref bitmap);
        return new D2DBitmap(bitmap);
    }

    #region 2D drawing (valid inside the 2D callback)
    public void SetCurrentPenColor(int r, int g, int b, float a)
    {
        Main3DViewLIB.SetCurrentPenColor(viewHandle, r, g, b, a);
    }

    public void SetCurrentFillColor(int r, int g, int b, float a)
    {
        Main3DViewLIB.SetCurrentFillColor(viewHandle, r, g, b, a);
    }

    public void SetCurrentFillColorToTwoColorGradation(Point2f st, Point2f ed, D2DColorF stcol, float stpos, D2DColorF edcol, float edpos)
    {
        Main3DViewLIB.SetCurrentFillColorToTwoColorGradation(viewHandle, st, ed, stcol, stpos, edcol, edpos);
    }

    public void Draw2DLine(Point2f st, Point2f ed, float strokeWidth, int lineType)
    {
        Main3DViewLIB.Draw2DLine(viewHandle, st, ed, strokeWidth, lineType);
    }

    public void Draw2DRectangle(Rect2f rc, float strokeWidth, int lineType)
    {
        Main3DViewLIB.Draw2DRectangle(viewHandle, rc, strokeWidth, lineType);
    }

    public void Draw2DFillRectangle(Rect2f rc)
    {
        Main3DViewLIB.Draw2DFillRectangle(viewHandle, rc);
    }

    public void Draw2DBitmap(D2DBitmap bitmap, Point2f destPos, float opacity)
    {
        Main3DViewLIB.Draw2DBitmap(viewHandle, bitmap.GetPtr(), destPos, opacity);
    }
    #endregion
}
