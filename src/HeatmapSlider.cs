/*
 * A WinForms control that draws a horizontal colour gradient bar with two draggable handles,
 * LValue and RValue, each a fraction of the bar width, which set where the colour ramp starts and
 * ends. The mouse handlers wired in InitializeComponent keep hover and drag state in four flags,
 * and OnPaint reads those flags and both values each time the control is invalidated. Under the
 * bar it prints four millimetre labels scaled from a value in the controller's configuration
 * outside design mode. Setting either value through its property repaints the control and raises
 * ValueChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace mireRa
{
    public class HeatmapSlider : Control
    {
        /// <summary>
        /// Half-width of a handle in pixels: a handle at x is filled from x-3 to x+3, 7 pixels
        /// wide, and the pointer counts as on it when it is less than 3 pixels away.
        /// </summary>
        private const int barHWidth = 3;
        private const int padding = 5;
        /// <summary>
        /// Height of the strip kept free under the bar for the two lines of labels.
        /// </summary>
        private const int bottomSpace = 30;

        /// <summary>
        /// Handle positions as fractions of the ScaleBarRect width. Mouse dragging keeps LValue in
        /// [0, RValue-0.01] and RValue in [LValue+0.01, 1], but the property setters accept any
        /// value.
        /// </summary>
        private double _lvalue = 0.2;
        private double _rvalue = 0.8;
        /// <summary>
        /// The hover flags switch the handles to highlight colours in OnPaint. The dragging flags
        /// are set on mouse down, cleared on mouse up, and tell MouseMove which handle to move.
        /// </summary>
        private bool lhover = false;
        private bool rhover = false;
        private bool ldragging = false;
        private bool rdragging = false;

        private System.ComponentModel.IContainer components = null;

        public event EventHandler ValueChanged;

        public HeatmapSlider()
        {
            InitializeComponent();

            // Every mouse move calls Invalidate, so double buffering keeps the frequent repaints
            // from flickering.
            this.DoubleBuffered = true;
        }

        public double LValue
        {
            get
            {
                return _lvalue;
            }
            set
            {
                // Exact equality check: assigning the current value again causes no repaint and no
                // ValueChanged.
                if (_lvalue == value)
                    return;

                _lvalue = value;

                Invalidate();
                ValueChanged?.Invoke(this, new EventArgs());
            }
        }

        public double RValue
        {
            get
            {
                return _rvalue;
            }
            set
            {
                if (_rvalue == value)
                    return;

                _rvalue = value;

                Invalidate();
                ValueChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// The bar is inset by padding on every side, and bottomSpace is kept free below it as
        /// well. For a 200 by 80 control this gives (5, 5, 190, 40).
        /// </summary>
        private Rectangle ScaleBarRect
        {
            get
            {
                int l = padding;
                int t = padding;
                int h = Height - bottomSpace - padding - padding;
                int w = Width - padding - padding;

                return new Rectangle(l, t, w, h);
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            Graphics g = pe.Graphics;

            Rectangle r = ScaleBarRect;

            // An angle of 0 runs the gradient left to right across r. The black and white end
            // colours are replaced once InterpolationColors is set.
            using (LinearGradientBrush brush = new LinearGradientBrush(r, Color.Black, Color.White, 0.0f))
            {
                ColorBlend cb = new ColorBlend();

                cb.Colors = new Color[] { Color.FromArgb(0, 2, 91), Color.FromArgb(0, 2, 91), Color.FromArgb(0, 108, 251), Color.FromArgb(0, 221, 221), Color.FromArgb(51, 221, 0), Color.FromArgb(255, 252, 0), Color.FromArgb(255, 180, 0), Color.FromArgb(255, 104, 0), Color.FromArgb(226, 22, 0), Color.FromArgb(191, 0, 83), Color.FromArgb(145, 0, 65), Color.FromArgb(145, 0, 65) };

                // Twelve stops: fixed ones at 0 and 1, and ten spread evenly from LValue to
                // RValue, so the colours outside the handles stay at the two end colours.
                float[] startPosition = new float[2 + 10];

                startPosition[0] = 0.0f;
                startPosition[1 + 10] = 1.0f;

                // With LValue 0.2 and RValue 0.8, stop n sits at 0.2 + 0.6n/9, giving 0.2 ... 0.8.
                for (int n = 0; n < 10; n++)
                    startPosition[n + 1] = (float)(_lvalue + (_rvalue - _lvalue) * n / 9.0);

                cb.Positions = startPosition;

                brush.InterpolationColors = cb;

                g.FillRectangle(brush, r);
            }

            // Shrinking by one pixel keeps the outline's right and bottom edges inside r.
            Rectangle rect = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);

            g.DrawRectangle(Pens.Gray, rect);

            // Handle pixel x is r.Left plus the fraction of the width, truncated. With r.Left 5,
            // width 190 and LValue 0.2 this gives 43. The handle is drawn from y 0, over the top
            // padding, down to the label strip.
            int lv = (int)(r.Left + r.Width * _lvalue);

            g.FillRectangle(lhover ? SystemBrushes.ControlText : SystemBrushes.Highlight, new Rectangle(lv - barHWidth, 0, 1 + barHWidth + barHWidth, Height - bottomSpace));
            g.DrawLine(lhover ? Pens.White : Pens.Gray, lv, 0, lv, Height - bottomSpace - 1);

            int rv = (int)(r.Left + r.Width * _rvalue);

            g.FillRectangle(rhover ? SystemBrushes.ControlText : SystemBrushes.Highlight, new Rectangle(rv - barHWidth, 0, 1 + barHWidth + barHWidth, Height - bottomSpace));
            g.DrawLine(rhover ? Pens.White : Pens.Gray, rv, 0, rv, Height - bottomSpace - 1);

            {
                // In design mode this fixed scale is used and Program.Controller is not read.
                double umdnz = 0.0327675;

                if (!DesignMode)
                {
                    umdnz = Program.Controller.SysConfig.UMDnZ * 65536.0 / 1000.0;
                }

                // lz and rz are the labels for the bar's two ends (value 0 and 1), and la and ra
                // are the labels at the handles. Value 0.5 maps to zero. With the design-mode
                // scale and LValue 0.2, la is -0.00983 (shown as -0.010mm) and lz is -0.01638
                // (shown as -0.016mm).
                var lz = umdnz * (-0.5);
                var rz = umdnz * (+0.5);

                var la = umdnz * (_lvalue - 0.5);
                var ra = umdnz * (_rvalue - 0.5);

                using (StringFormat fmt = new StringFormat())
                {
                    using (Font fnt = new Font("Arial", 12.0f, FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        fmt.Alignment = StringAlignment.Near;
                        fmt.LineAlignment = StringAlignment.Far;

                        // The left pair is left-aligned and the right pair right-aligned. The
                        // handle value goes on the upper line and the range end 12 pixels below
                        // it.
                        g.DrawString($"{la:F3}mm", fnt, SystemBrushes.ControlText, new RectangleF(0, Height - bottomSpace + 2, Width, 14), fmt);
                        g.DrawString($"{lz:F3}mm", fnt, SystemBrushes.ControlText, new RectangleF(0, Height - bottomSpace + 2+12, Width, 14), fmt);

                        fmt.Alignment = StringAlignment.Far;
                        fmt.LineAlignment = StringAlignment.Far;

                        g.DrawString($"{ra:F3}mm", fnt, SystemBrushes.ControlText, new RectangleF(0, Height - bottomSpace + 2, Width, 14), fmt);
                        g.DrawString($"{rz:F3}mm", fnt, SystemBrushes.ControlText, new RectangleF(0, Height - bottomSpace + 2 + 12, Width, 14), fmt);
                    }
                }
            }
        }

        /// <summary>
        /// While a handle is dragged, the pointer x is turned into a fraction of the bar width and
        /// clamped so the handles stay at least 0.01 apart. With r.X 5, width 190 and the pointer
        /// at 100, the fraction is 0.5. Otherwise only hover is updated, and the left handle is
        /// tested first, so when the handles are within 3 pixels of each other only the left one
        /// highlights.
        /// </summary>
        private void HeatmapSlider_MouseMove(object sender, MouseEventArgs e)
        {
            // Hover is cleared on every move so the highlight turns off once the pointer leaves a
            // handle.
            lhover = false;
            rhover = false;

            var r = ScaleBarRect;

            if (ldragging)
            {
                var a = (double)(e.Location.X - r.X) / ScaleBarRect.Width;
                this.LValue = Math.Min(Math.Max(0.0, a), _rvalue - 0.01);
                Invalidate();
                return;
            }

            if (rdragging)
            {
                var a = (double)(e.Location.X - r.X) / ScaleBarRect.Width;
                this.RValue = Math.Min(Math.Max(_lvalue + 0.01, a), 1.0);
                Invalidate();
                return;
            }

            int lv = (int)(r.Left + r.Width * _lvalue);
            int rv = (int)(r.Left + r.Width * _rvalue);

            if (Math.Abs(e.Location.X - lv) < barHWidth)
            {
                lhover = true;
            }
            else if (Math.Abs(e.Location.X - rv) < barHWidth)
            {
                rhover = true;
            }

            Invalidate();
        }

        /// <summary>
        /// Clears all state, then lets only a left press within 3 pixels of a handle start a drag.
        /// The left handle is tested first. Other buttons just leave every flag cleared.
        /// </summary>
        private void HeatmapSlider_MouseDown(object sender, MouseEventArgs e)
        {
            ldragging = false;
            rdragging = false;
            lhover = false;
            rhover = false;

            if (e.Button != MouseButtons.Left)
                return;

            var r = ScaleBarRect;

            int lv = (int)(r.Left + r.Width * _lvalue);
            int rv = (int)(r.Left + r.Width * _rvalue);

            if (Math.Abs(e.Location.X - lv) < barHWidth)
            {
                ldragging = true;
                lhover = true;
                return;
            }
            else if (Math.Abs(e.Location.X - rv) < barHWidth)
            {
                rdragging = true;
                rhover = true;
                return;
            }
        }

        /// <summary>
        /// Ends any drag for any button. Hover stays as it is until the next mouse move.
        /// </summary>
        private void HeatmapSlider_MouseUp(object sender, MouseEventArgs e)
        {

            ldragging = false;
            rdragging = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hooks the three mouse handlers; the control needs no other setup.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.MouseDown += new MouseEventHandler(this.HeatmapSlider_MouseDown);
            this.MouseMove += new MouseEventHandler(this.HeatmapSlider_MouseMove);
            this.MouseUp += new MouseEventHandler(this.HeatmapSlider_MouseUp);
            this.ResumeLayout(false);
        }
    }
}
