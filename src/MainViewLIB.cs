using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using OpenCvSharp;

namespace mireRa;

/// <summary>
/// Fields are passed by value to native gradient calls, so their order (r, g, b, a) and float type
/// must stay as declared; reordering or adding fields changes the layout the library receives.
/// </summary>
public struct D2DColorF
{
	public float r;
	public float g;
	public float b;
	public float a;

	/// <summary>
	/// Alpha defaults to 1.0, which is fully opaque when a caller gives only r, g and b.
	/// </summary>
	public D2DColorF(float r, float g, float b, float a = 1.0f)
	{
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
    }
};

/// <summary>
/// MainViewLIBのラッパークラス
/// </summary>
public class Main3DViewLIB
{
	/// <summary>
	/// Every import below resolves against this one file name, so the library must be loadable
	/// under exactly this name at run time.
	/// </summary>
	private const string dllname = "Main3DView.dll";

	/// <summary>
	/// ライブラリ内のログ出力コールバック
	/// </summary>
	/// <param name="level">ログレベル</param>
	/// <param name="msg">メッセージ</param>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void LogCallbackDelegate(Int32 level, [MarshalAs(UnmanagedType.LPWStr)] string msg);
	/// <summary>
	/// ログ出力コールバックのセット
	/// </summary>
	[DllImport(dllname, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
	public static extern void SetLogCallback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallbackDelegate? callbackPointer);

	/// <summary>
	/// View作成
	/// </summary>
	/// <param name="hwnd">Window HANDLE</param>
	/// <param name="width">width</param>
	/// <param name="height">heihgt</param>
	/// <returns>Main3DView class pointer</returns>
	[DllImport(dllname)]
	public static extern IntPtr CreateMain3DView(IntPtr hwnd, int width, int height);

	/// <summary>
	/// View解放
	/// </summary>
	/// <param name="handle">Main3DView class pointer</param>
	[DllImport(dllname)]
	public static extern void ReleaseMain3DView(IntPtr handle);

	/// <summary>
	/// Render Callback type
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void Render3DCallbackDelegate(IntPtr usercontext);
	/// <summary>
	/// A delegate passed to native code as a function pointer can be collected once no managed
	/// reference holds it, so callers must keep their Render callbacks referenced while the library
	/// may still invoke them.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void Render2DCallbackDelegate(IntPtr usercontext);
	/// <summary>
	/// Render
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	/// <param name="render3DCallback">After3D render Callback</param>
	/// <param name="render2DCallback">After2D render Callback</param>
	/// <param name="usercontext">Context</param>
	[DllImport(dllname)]
	public static extern int Render(IntPtr handle, [MarshalAs(UnmanagedType.FunctionPtr)] Render3DCallbackDelegate? render3DCallback, [MarshalAs(UnmanagedType.FunctionPtr)] Render2DCallbackDelegate? render2DCallback, IntPtr usercontext);
	/// <summary>
	/// Window resized
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	/// <param name="width">Window width</param>
	/// <param name="height">Window height</param>
	[DllImport(dllname)]
	public static extern int WindowResized(IntPtr handle, int width, int height);


	/// <summary>
	/// Image, Heightmap 画像セット
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	/// <param name="img">base image</param>
	/// <param name="hmap">heightmap image</param>
	[DllImport(dllname)]
	public static extern int SetImageData(IntPtr handle, IntPtr img, IntPtr hmap);
	/// <summary>
	/// Background画像セット
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	/// <param name="cvimg">重ね表示する画像</param>
	[DllImport(dllname)]
	public static extern int SetBGImageData(IntPtr handle, IntPtr cvimg);
	/// <summary>
	/// Background画像表示ON/OFF
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	[DllImport(dllname)]
	public static extern int SetBGImageEnable(IntPtr handle, bool val);
	/// <summary>
	/// Background色セット
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	/// <param name="r">red value</param>
	/// <param name="g">green value</param>
	/// <param name="b">blue value</param>
	/// <param name="a">alpha value</param>
	[DllImport(dllname)]
	public static extern int SetBGColor(IntPtr handle, float r, float g, float b, float a);
	/// <summary>
	/// View行列セット
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	[DllImport(dllname)]
	public static extern int SetViewMat(IntPtr handle, IntPtr m);
	/// <summary>
	/// カメラ座標セット(平行投影時)
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	[DllImport(dllname)]
	public static extern int SetCameraPos(IntPtr handle, float x, float y);
	/// <summary>
	/// 表示するWorldのRelative RotateMatrix
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	[DllImport(dllname)]
	public static extern int SetWorldMat(IntPtr handle, IntPtr m);
	/// <summary>
	/// ワイヤフレームモードON/OFF
	/// </summary>
	/// <param name="handle">Main3DView pointer</param>
	[DllImport(dllname)]
	public static extern int SetWireframeMode(IntPtr handle, bool mode);
	/// <summary>
	/// 透視投影 or 平行投影モード
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetProjectionMode(IntPtr handle, bool mode);
	/// <summary>
	/// 3D表示するときの, Z値に影響するシェーダーのパラメータをセットする
	/// </summary>
	/// <param name="zscale">hmapvalueの係数。
	/// elravio3D.dll のプロジェクタ中心視点で使っていたやつは, 0.0010
	/// 200000「um」スケール（200mm四方の画像）なら, 0.0002 くらいで。
	/// </param>
	/// <param name="hmapOffset">平均はワールド中心の高さ（高さ=0は絶対高さ: MultiDepthImageSummary.ZBase）</param>
	/// <param name="hmapScale">倍率界隈は、hmapOffsetとセットでないと機能しないよ</param>
	/// <param name="hmapRatio">hmap/BGimageの影響率</param>
	/// <param name="hmapGrayRatio">hmap/BGimageのGrayスケール化（平均化）率</param>
	[DllImport(dllname)]
	public static extern int SetShaderParam(nint handle, float zscale, float hmapOffset, float hmapScale, float hmapRatio, float hmapGrayRatio);

	/// <summary>
	/// The out values come back in the same order that SetShaderParam takes them, so a
	/// read-modify-write can pass them straight back after changing one.
	/// </summary>
	[DllImport(dllname)]
	public static extern int GetShaderParam(IntPtr handle, out float zscale, out float hmapOffset, out float hmapScale, out float hmapRatio, out float hmapGrayRatio);
	/// <summary>
	/// 表示範囲のワールド座標の取得
	/// </summary>
	[DllImport(dllname)]
	public static extern int GetWorldRange(IntPtr handle, out float x, out float y);
	/// <summary>
	/// DisplayPoint → ImagePoint
	/// </summary>
	[DllImport(dllname)]
	public static extern int DPToIP(IntPtr handle, Point2f dp, out Point2f ip);
	/// <summary>
	/// ImagePoint → DisplayPoint
	/// </summary>
	[DllImport(dllname)]
	public static extern int IPToDP(IntPtr handle, Point2f ip, out Point2f dp);
	/// <summary>
	/// WorldPoint → DisplayPoint
	/// </summary>
	[DllImport(dllname)]
	public static extern int WorldToDP(IntPtr handle, Point3f wp, out Point2f dp);

	/// <summary>
	/// ペンカラー変更
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetCurrentPenColor(IntPtr handle, int r, int g, int b, float a);
	/// <summary>
	/// Fillカラー変更
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetCurrentFillColor(IntPtr handle, int r, int g, int b, float a);
	/// <summary>
	/// HeatmapグラデーションのFillカラー変更
	/// ヒートマップスタイルのグラデーションをデフォルトで利用する
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetCurrentFillColorToHeatmapGradation(IntPtr handle, Point2f st, Point2f ed, float stpos, float edpos);
	/// <summary>
	/// 2色グラデーションのFillカラー変更
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetCurrentFillColorToTwoColorGradation(IntPtr handle, Point2f st, Point2f ed, D2DColorF stcol, float stpos, D2DColorF edcol, float edpos);
	/// <summary>
	/// テキストカラー変更
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetCurrentTextColor(IntPtr handle, int r, int g, int b, float a);
	/// <summary>
	/// 2D描画の時に使う。外部から好みの変形行列をセットする。
	/// nullをいれると、左右反転した行列 0～1画像座標系になる
	/// </summary>
	[DllImport(dllname)]
	public static extern int SetD2DTransform(IntPtr handle, IntPtr m);
	/// <summary>
	/// 直線描画
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DLine(IntPtr handle, Point2f st, Point2f ed, float strokeWidth, int lineType);
	/// <summary>
	/// 矩形描画
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DRectangle(IntPtr handle, Rect2f rc, float strokeWidth, int lineType);
	/// <summary>
	/// 矩形塗りつぶし描画
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DFillRectangle(IntPtr handle, Rect2f rc);
	/// <summary>
	/// rx and ry are the corner radii in the current 2D coordinate system, not fractions of the
	/// rectangle size.
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DRoundedRectangle(IntPtr handle, Rect2f rc, float rx, float ry, float strokeWidth, int lineType);
	/// <summary>
	/// 矩形塗りつぶし描画
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DFillRoundedRectangle(IntPtr handle, Rect2f rc, float rx, float ry);
	/// <summary>
	/// radiusx and radiusy are half-extents, so radiusx 10 and radiusy 5 draw an ellipse 20 wide
	/// and 10 tall around center.
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DEllipse(IntPtr handle, Point2f center, float radiusx, float radiusy, float strokeWidth, int lineType);
	[DllImport(dllname)]
	public static extern int Draw2DFillEllipse(IntPtr handle, Point2f center, float radiusx, float radiusy);

	/// <summary>
	/// ポリゴン（多角形）描画
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw2DFillPoly(IntPtr handle, Point2f[] points, int npoints);
	/// <summary>
	/// テキストフォントのセット
	/// </summary>
	/// <param name="fontfamily">  ex.  標準: MS UI Gothic    MS Gothic    メイリオ    Meiryo UI   ゴシック体</param>
	/// <param name="locale">   ja-JP     en-US</param>
	/// <param name="fontsize"> 13</param>
	[DllImport(dllname, CharSet = CharSet.Unicode)]
	public static extern int SetCurrentTextFont(IntPtr handle, string fontfamily, string locale, float fontsize, bool bold, Int32 style);
	/// <summary>
	/// テキスト描画
	/// </summary>
	[DllImport(dllname, CharSet = CharSet.Unicode)]
	public static extern int Draw2DText(IntPtr handle, Rect2f textbox, string str);
	/// <summary>
	/// テキストのサイズ制限時（maxWidth , maxHeight）のbounding boxサイズの測定
	/// </summary>
	[DllImport(dllname, CharSet = CharSet.Unicode)]
	public static extern int Measure2DTextBounds(IntPtr handle, string str, float maxWidth, float maxHeight, out Rect2f textbox);

	/// <summary>
	/// pose is a native pointer to the object's transform; these 3D draws take the view handle like
	/// the 2D ones.
	/// </summary>
	[DllImport(dllname)]
	public static extern int Draw3DCube(IntPtr handle, IntPtr pose);
	[DllImport(dllname)]
	public static extern int Draw3DQuadWall(IntPtr handle, IntPtr pose);
	[DllImport(dllname)]
	public static extern int Draw3DPlate(IntPtr handle, IntPtr pose);

	/// <summary>
	/// On success d2dbitmap receives a native bitmap that the caller owns and must release with
	/// DisposeBitmap. rowBytes is the byte stride of one source row, which can exceed width times
	/// pixel size when rows are padded.
	/// </summary>
	[DllImport(dllname)]
	public static extern int CreateD2DBitmapFromRAW(IntPtr handle, IntPtr img, int width, int height, int rowBytes, ref IntPtr d2dbitmap);
	[DllImport(dllname)]
	public static extern int CreateD2DBitmapFromCVImg(IntPtr handle, IntPtr cvimg, ref IntPtr d2dbitmap);
	/// <summary>
	/// This call and the Update and Dispose calls below take the bitmap pointer itself, not the
	/// view handle.
	/// </summary>
	[DllImport(dllname)]
	public static extern int GetD2DBitmapPixelSize(IntPtr d2dbitmap, out int width, out int height);
	/// <summary>
	/// Width, height and rowBytes describe the new source buffer in the same way as for
	/// CreateD2DBitmapFromRAW.
	/// </summary>
	[DllImport(dllname)]
	public static extern int UpdateD2DBitmap(IntPtr d2dbitmap, IntPtr img, int width, int height, int rowBytes);
	[DllImport(dllname)]
	public static extern int UpdateD2DBitmapFromCVImg(IntPtr d2dbitmap, IntPtr cvimg);
	/// <summary>
	/// Call once per bitmap created above; the pointer must not be drawn or updated afterwards.
	/// </summary>
	[DllImport(dllname)]
	public static extern int DisposeBitmap(IntPtr d2dbitmap);
	[DllImport(dllname)]
	public static extern int Draw2DBitmap(IntPtr handle, IntPtr d2dbitmap, Point2f destPos, float opacity);
	[DllImport(dllname)]
	public static extern int Draw2DBitmapEx(IntPtr handle, IntPtr d2dbitmap, Rect2f destRect, Rect2f srcRect, float opacity);
}


/// <summary>
/// 疑似Windows.Form.Control互換クラス
/// Main3DViewControl描画後のコールバックで2D描画に使う
/// </summary>
class Main3DViewPseudoControl
{
	/// <summary>
	/// View座標
	/// </summary>
	public int X { get; set; } = 0;
	/// <summary>
	/// View座標
	/// </summary>
	public int Y { get; set; } = 0;

	/// <summary>
	/// RealX and RealY are the on-screen position that hit tests use; only the class and derived
	/// classes set them, normally from X and Y while rendering.
	/// </summary>
	public int RealX { get; protected set; } = 0;
	public int RealY { get; protected set; } = 0;
	/// <summary>
	/// IsHover is only a flag here; nothing in this class sets it, so the owner of the overlay must
	/// update it from mouse events.
	/// </summary>
	public bool IsHover { get; set; } = false;
	/// <summary>
	/// Bounds is built from RealX and RealY, not X and Y, so it stays at 0,0 until a derived class
	/// assigns the real position.
	/// </summary>
	public Rectangle Bounds => new Rectangle(RealX , RealY, Width, Height);

	/// <summary>
	/// Width and Height start at 0, which gives an empty Bounds that no point falls inside until a
	/// size is set.
	/// </summary>
	public int Width { get; set; } = 0;
	public int Height { get; set; } = 0;
	/// <summary>
	/// Visible is stored here but not checked by this class; the caller decides whether to skip
	/// Render and mouse handling for hidden controls.
	/// </summary>
	public bool Visible { get; set; } = true;

	/// <summary>
	/// ツールチップ
	/// </summary>
	public string ToolTip { get; set; } = "";

	/// <summary>
	/// The base control draws nothing and ignores input; all behaviour comes from overriding Render
	/// and the On handlers.
	/// </summary>
	public Main3DViewPseudoControl()
	{

	}
	/// <summary>
	/// 描画シーケンス
	/// </summary>
	/// <param name="view"></param>
	public virtual void  Render(Main3DViewControl view)
	{
	}
	/// <summary>
	/// マウスイベントの挙動は実装者が無理やり入れるルールで（面倒だから）
	/// </summary>
	/// <returns>Controlが再描画されたらtrue</returns>
	public virtual bool OnMove(Control? parent) { return false; }
	/// <summary>
	/// Each handler returns true only when the control needs a redraw, so the caller can repaint
	/// once after dispatching an event.
	/// </summary>
	public virtual bool OnMouseDown(Control? parent,MouseEventArgs e) { return false; }
	public virtual bool OnMouseUp(Control? parent,MouseEventArgs e) { return false; }
	public virtual bool OnMouseMove(Control? parent,MouseEventArgs e) { return false; }
	public virtual bool OnMouseDoubleClick(Control? parent,MouseEventArgs e) { return false; }

}
