using OpenCvSharp;
using System.ComponentModel;

namespace mireRa;

/// <summary>
/// Main window: the 3D view with its overlay button (wireframe) and colour-mix slider, the
/// heat-map slider and the status bar, joined to Program.Controller.
/// </summary>
public class MainForm : Form
{
    private readonly Main3DViewControl view = new() { Dock = DockStyle.Fill };
    // A negative X keeps the overlays at the right edge of the view.
    private readonly Main3DViewButton wireframeButton = new() { X = -10, Y = 10 };
    private readonly Main3DViewColorMixSlider colorMixSlider = new() { X = -10, Y = 60 };
    private readonly HeatmapSlider heatmapSlider = new() { Dock = DockStyle.Bottom, Height = 60 };
    private readonly StatusStrip statusStrip = new();
    private readonly ToolStripStatusLabel statusLabel = new();

    public MainForm()
    {
        var ctrl = Program.Controller;

        Text = $"{Application.ProductName} - {ctrl.ApplicationMode}";
        ClientSize = new System.Drawing.Size(1024, 768);

        view.PseudoControls.Add(wireframeButton);
        view.PseudoControls.Add(colorMixSlider);
        statusStrip.Items.Add(statusLabel);
        statusLabel.Text = ctrl.StatusMessage;

        // The filled view is added first, so that it takes what the bottom bars leave.
        Controls.Add(view);
        Controls.Add(heatmapSlider);
        Controls.Add(statusStrip);

        wireframeButton.Command += WireframeButton_Command;
        colorMixSlider.ValueChanged += ColorMixSlider_ValueChanged;
        heatmapSlider.ValueChanged += HeatmapSlider_ValueChanged;

        view.MouseDown += (s, e) => Program.Controller.OnMouseDown(view, e);
        view.MouseMove += (s, e) => Program.Controller.OnMouseMove(view, e);
        view.MouseUp += (s, e) => Program.Controller.OnMouseUp(view, e);

        ctrl.PropertyChanged += Controller_PropertyChanged;
        ctrl.Alert += Controller_Alert;
        ctrl.ImageChanged += Controller_ImageChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The button's art is missing: its face is a blank placeholder.
        using (var face = new Mat(wireframeButton.Height - 2, wireframeButton.Width - 2, MatType.CV_8UC4, new Scalar(192, 192, 192, 255)))
        {
            wireframeButton.BmpFace = view.CreateD2DBitmap(face);
        }
        view.ShowImage(Program.Controller.GrabImage);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        var ctrl = Program.Controller;
        ctrl.PropertyChanged -= Controller_PropertyChanged;
        ctrl.Alert -= Controller_Alert;
        ctrl.ImageChanged -= Controller_ImageChanged;
        ctrl.Shutdown();

        wireframeButton.BmpFace?.Dispose();
        base.OnFormClosed(e);
    }

    private void WireframeButton_Command(object sender, EventArgs e)
    {
        wireframeButton.IsChecked = !wireframeButton.IsChecked;
        view.SetWireframeMode(wireframeButton.IsChecked);
    }

    private void ColorMixSlider_ValueChanged(object sender, EventArgs e)
    {
        view.GetShaderParam(out float zscale, out float hmapOffset, out float hmapScale, out _, out float hmapGrayRatio);
        view.SetShaderParam(zscale, hmapOffset, hmapScale, (float)colorMixSlider.Value, hmapGrayRatio);
    }

    /// <summary>
    /// The handles' centre becomes the offset and the inverse of their span the scale.
    /// </summary>
    private void HeatmapSlider_ValueChanged(object sender, EventArgs e)
    {
        view.GetShaderParam(out float zscale, out _, out _, out float hmapRatio, out float hmapGrayRatio);
        float hmapOffset = (float)((heatmapSlider.LValue + heatmapSlider.RValue) / 2);
        float hmapScale = (float)(1 / (heatmapSlider.RValue - heatmapSlider.LValue));
        view.SetShaderParam(zscale, hmapOffset, hmapScale, hmapRatio, hmapGrayRatio);
    }

    private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppController.StatusMessage))
        {
            statusLabel.Text = Program.Controller.StatusMessage;
        }
    }

    private void Controller_Alert(object sender, AppController.AlertArgs e)
    {
        MessageBox.Show(this, e.message, e.caption);
    }

    /// <summary>
    /// Raised on the caller's thread: the view is updated on the UI thread.
    /// </summary>
    private void Controller_ImageChanged(object sender, EventArgs e)
    {
        BeginInvoke(new Action(() => view.ShowImage(Program.Controller.GrabImage)));
    }
}
