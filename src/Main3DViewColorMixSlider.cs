/*
 * A vertical slider drawn inside a Main3DViewControl. Its Value runs from 0 at the bottom of its
 * bar to 1 at the top, over a gradient from white to orange. The parent forwards layout and mouse
 * events to the On* overrides. OnMove sets RealX and RealY, which both rectangle properties and
 * Render build on. A left press within knobCursorHitLen pixels of the knob starts a drag, later
 * moves map the pointer's Y to Value, and mouse up ends the drag. Value raises ValueChanged on
 * each real change.
 */
using OpenCvSharp;
using System;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace mireRa
{
    /// <summary>
    /// 3DViewのカラーミキシングスライダー
    /// </summary>
    class Main3DViewColorMixSlider : Main3DViewPseudoControl
    {
        private const int padding = 5;
        private const int barWidth = 12;
        private const int knobHalfWidth = 12;
        private const int knobHalfHeight = 4;
        /// <summary>
        /// The pointer counts as on the knob when its vertical distance from the knob line is under
        /// 8 pixels.
        /// </summary>
        private const int knobCursorHitLen = 8;

        /// <summary>
        /// Dragging keeps the value in [0, 1], but the setter accepts any value.
        /// </summary>
        private double _value = 0.0;
        private bool hover = false;
        private bool dragging = false;

        /// <summary>
        /// 値が変更された
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// 値
        /// </summary>
        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Assigning the current value again raises no ValueChanged.
                if (_value == value)
                    return;

                _value = value;

                ValueChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// スケールバーの領域
        /// </summary>
        private Rect2f ScaleBarRect
        {
            get
            {
                // The bar starts at RealX+11 and is barWidth (12) wide, with the same top and
                // height as SliderAreaRect. At the default height of 200 it is 190 pixels tall.
                int l = this.RealX + padding + barWidth - 6;
                int t = this.RealY + padding;
                int h = this.Height - padding - padding;
                int w = padding + barWidth - padding;

                return new Rect2f(l, t, w, h);
            }
        }

        /// <summary>
        /// スライダーの領域
        /// </summary>
        private Rect2f SliderAreaRect
        {
            get
            {
                // The hit area spans from RealX+5 to RealX+29, which is wider than the bar at
                // RealX+11 to RealX+23, so the whole knob is covered. It shares the bar's top and
                // bottom, so Y maps to Value the same way in both.
                int l = this.RealX + padding;
                int t = this.RealY + padding;
                int h = this.Height - padding - padding;
                int w = padding + barWidth + knobHalfWidth - padding;

                return new Rect2f(l, t, w, h);
            }
        }

        /// <summary>
        /// アイコン画像
        /// </summary>
        public D2DBitmap BmpFace { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Main3DViewColorMixSlider()
        {
            this.Width = 100;
            this.Height = 200;
        }

        /// <summary>
        /// 描画処理
        /// </summary>
        /// <param name="view"></param>
        public override void Render(Main3DViewControl view)
        {
            Rect2f r = this.ScaleBarRect;

            // White at the bar's bottom (offset 0) and orange at its top (offset 1), so the colour
            // under the knob follows Value.
            view.SetCurrentFillColorToTwoColorGradation(new Point2f(this.ScaleBarRect.X, this.ScaleBarRect.Bottom), new Point2f(this.ScaleBarRect.X, this.ScaleBarRect.Y), new D2DColorF(1, 1, 1, 1), 0.0f, new D2DColorF(1, 0.4f, 0, 1), 1.0f);
            view.Draw2DFillRectangle(r);

            view.SetCurrentPenColor(64, 64, 64, 1.0f);
            view.Draw2DRectangle(r, 1.0f, 0);

            // The knob's Y rises as Value grows. With RealY 0 and height 200 the bar spans y 5 to
            // 195, so Value 0.25 puts the knob at 147.5.
            float knobY = (float)(r.Bottom - r.Height * this.Value);

            if (this.hover || this.dragging)
                view.SetCurrentFillColor(128, 128, 128, 1.0f);
            else
                view.SetCurrentFillColor(0, 0, 0, 1.0f);

            // The knob is 8 pixels tall and centred on knobY. The white line drawn next marks the
            // exact value.
            view.Draw2DFillRectangle(new Rect2f(this.RealX + padding, knobY - knobHalfHeight, padding + barWidth + knobHalfWidth - padding, knobHalfHeight + knobHalfHeight));

            view.SetCurrentPenColor(255, 255, 255, 1.0f);
            view.Draw2DLine(new Point2f(this.RealX + padding, knobY), new Point2f(this.RealX + padding + barWidth + knobHalfWidth, knobY), 1.0f, 0);
        }

        /// <summary>
        /// 親コントロールサイズ変更時
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public override bool OnMove(Control parent)
        {
            this.RealX = this.X >= 0 ? this.X : (parent.ClientSize.Width - this.Width + this.X);
            this.RealY = this.Y >= 0 ? this.Y : (parent.ClientSize.Height - this.Height + this.Y);

            return false;
        }

        /// <summary>
        /// マウスダウン時
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnMouseDown(Control parent, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return false;

            Rect2f area = this.SliderAreaRect;

            if (area.Contains(e.Location.X, e.Location.Y) == false)
                return false;

            // Any left press inside the area is consumed, even one off the knob. Only a press near
            // the knob starts a drag, and the value does not jump to the pointer.
            bool result = false;

            this.dragging = false;
            this.hover = false;

            if (e.Button == MouseButtons.Left)
            {
                Rect2f r = this.ScaleBarRect;

                int knobY = (int)(r.Bottom - r.Height * this.Value);

                if (Math.Abs(e.Location.Y - knobY) < knobCursorHitLen)
                {
                    this.dragging = true;
                    this.hover = true;
                }
                result = true;
            }

            return result;
        }

        /// <summary>
        /// マウスアップ時
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnMouseUp(Control parent, MouseEventArgs e)
        {
            // Ends the drag. Hover stays until the next move, and returning false lets other
            // controls see the release.
            this.dragging = false;

            return false;
        }

        /// <summary>
        /// マウス移動時
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnMouseMove(Control parent, MouseEventArgs e)
        {
            this.hover = false;

            bool result = false;

            Rect2f area = this.SliderAreaRect;

            // The pointer's height above the area's bottom is divided by the bar height and
            // clamped to [0, 1]. With the bottom at 195, height 190 and the pointer at y 100,
            // Value becomes 0.5, and a pointer below the bottom gives 0.
            if (this.dragging)
            {
                double a = (double)(area.Bottom - e.Location.Y) / this.ScaleBarRect.Height;
                this.Value = Math.Min(Math.Max(0.0, a), 1.0);
                result = true;
            }
            else
            {
                // Without a drag, moves are consumed only inside the area, where hover is set when
                // the pointer is near the knob.
                if (area.Contains(e.Location.X, e.Location.Y))
                {
                    int knobY = (int)(area.Bottom - area.Height * this.Value);

                    if (Math.Abs(e.Location.Y - knobY) < knobCursorHitLen)
                    {
                        this.hover = true;
                    }
                    result = true;
                }
            }
            return result;
        }
    }
}
