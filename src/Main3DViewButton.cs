/*
 * A 32 by 32 pixel push button drawn through the 2D drawing calls of a Main3DViewControl rather
 * than as a WinForms control. The parent forwards layout and mouse events to the On* overrides,
 * and each returns true when the button takes the event. Render draws at RealX and RealY, which
 * OnMove computes, so OnMove has to run before the first render. A left press inside Bounds sets
 * IsPushed and raises Command at once, on the press rather than the release. IsChecked gives the
 * same sunken look as a held press.
 */
using OpenCvSharp;
using System;
using System.Linq;
using System.Windows.Forms;

namespace mireRa
{
    /// <summary>
    /// 3DViewのボタン
    /// </summary>
    class Main3DViewButton : Main3DViewPseudoControl
    {
        /// <summary>
        /// 押されてる
        /// </summary>
        public bool IsPushed { get; set; }

        /// <summary>
        /// チェックされてる
        /// </summary>
        public bool IsChecked { get; set; }

        /// <summary>
        /// ボタンのフェイスイメージ
        /// </summary>
        public D2DBitmap BmpFace { get; set; }

        /// <summary>
        /// ボタンが押された
        /// </summary>
        public event EventHandler Command;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Main3DViewButton()
        {
            this.Width = 32;
            this.Height = 32;
        }

        /// <summary>
        /// 描画処理
        /// </summary>
        /// <param name="view"></param>
        public override void Render(Main3DViewControl view)
        {
            // Draws the face, darker when pushed or checked, then the optional bitmap, then a
            // two-colour bevel. Left and bottom edges share one pen and top and right edges the
            // other, and the light and dark colours swap when pushed, so the button looks raised
            // or sunken.
            int cx = this.RealX;
            int cy = this.RealY;

            int cw = this.Width;
            int ch = this.Height;

            if (this.IsPushed || this.IsChecked)
            {
                view.SetCurrentFillColor(160, 160, 160, 1.0f);
            }
            else
            {
                view.SetCurrentFillColor(192, 192, 192, 1.0f);
            }

            // The face and bitmap are offset one pixel so they sit inside the bevel lines drawn at
            // cx and cy.
            var rect = new Rect2f(1 + cx, 1 + cy, cw, ch);

            view.Draw2DFillRectangle(rect);

            if (this.BmpFace != null)
            {
                view.Draw2DBitmap(this.BmpFace, new Point2f(1 + cx, 1 + cy), 1.0f);
            }

            // Widening by 2 puts the right and bottom bevel lines at cx+34 and cy+34 for a
            // 32-pixel face, one pixel outside the face that spans cx+1 to cx+33.
            cw += 2;
            ch += 2;

            if (this.IsPushed || this.IsChecked)
            {
                view.SetCurrentPenColor(225, 225, 225, 1.0f);
            }
            else
            {
                view.SetCurrentPenColor(96, 96, 96, 1.0f);
            }


            view.Draw2DLine(new Point2f(cx + 0, cy + 0), new Point2f(cx + 0, cy + ch), 2.0f, 0);
            view.Draw2DLine(new Point2f(cx + 0, cy + ch), new Point2f(cx + cw, cy + ch), 2.0f, 0);

            if (this.IsPushed || this.IsChecked)
            {
                view.SetCurrentPenColor(128, 128, 128, 1.0f);
            }
            else
            {
                view.SetCurrentPenColor(245, 245, 245, 1.0f);
            }

            view.Draw2DLine(new Point2f(cx + 0, cy + 0), new Point2f(cx + cw, cy + 0), 2.0f, 0);
            view.Draw2DLine(new Point2f(cx + cw, cy + 0), new Point2f(cx + cw, cy + ch), 2.0f, 0);
         }

        /// <summary>
        /// 親コントロールサイズ変更時
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public override bool OnMove(Control parent)
        {
            // A negative X or Y anchors the button from the right or bottom edge. With X -10,
            // Width 32 and a client width of 800, RealX is 758.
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

            // A left click outside releases the push state and returns false so other controls can
            // handle the click.
            if (!this.Bounds.Contains(e.Location))
            {
                this.IsPushed = false;
                return false;
            }

            this.IsPushed = true;

            this.Command(this, new EventArgs());

            return true;
        }

        /// <summary>
        /// マウスアップ時
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnMouseUp(Control parent, MouseEventArgs e)
        {
            // Releases the push wherever the button is let go, and returns false so other controls
            // also see the release.
            this.IsPushed = false;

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
            // IsHover changes only on a real change. Moves are never consumed.
            bool h = this.Bounds.Contains(e.Location);

            if (this.IsHover == h)
                return false;

            this.IsHover = h;

            return false;
        }

        /// <summary>
        /// マウスダブルクリック時
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnMouseDoubleClick(Control parent, MouseEventArgs e)
        {
            // A double click inside the button is consumed without any action, and one outside is
            // passed on.
            if (this.Bounds.Contains(e.Location) == false)
            {
                return false;
            }
            return true;
        }
    }
}
