/*
 * Row-major double matrices for 2D affine (2x3), 2D projective (3x3) and 3D homogeneous (4x4)
 * transforms. Each matrix keeps its values in a public elem array, which MessagePack stores under
 * key 0. Factory methods build identity, rotation, translation and scaling matrices. The *
 * operators compose matrices and apply them to points and vectors, and a 2x3 matrix is treated as
 * having an implicit bottom row (0, 0, 1) when mixed with a 3x3. In a * b, b acts on a point
 * first. Conversion to and from OpenCV Mat, and inversion through OpenCV, copy values in and out,
 * so no Mat is kept.
 */
using System;
using System.Linq;
using OpenCvSharp;
using MessagePack;
using MessagePack.Formatters;

namespace mireRa
{
	/// <summary>
	/// 2x3 affine matrix [a b c; d e f]; its multiplications behave as if a third row (0, 0, 1)
	/// were present.
	/// </summary>
	[MessagePackObject]
	public class MatD23
	{
		/// <summary>
		/// Index is row * 3 + col; every method reads elem[0..5] directly, so an array shorter than
		/// six entries throws IndexOutOfRangeException.
		/// </summary>
		[Key(0)]
		public double[] elem;

		// コンストラクタ
		public MatD23()
		{
			elem = new double[2 * 3];
		}

		/// <summary>
		/// Arguments are row-major: a, b, c form the first row, and c and f are the translation.
		/// </summary>
		public MatD23(double a,
						double b,
						double c,
						double d,
						double e,
						double f)
		{
			elem = new double[] { a, b, c, d, e, f };
		}

		public MatD23(Mat m)
		{
			// Accepts only an exact 2x3 CV_64F Mat, so a CV_32F Mat such as one from GetCvMat32F
			// throws ArgumentException and must be converted first.
			if (m.Rows != 2 || m.Cols != 3 || m.Type() != MatType.CV_64F)
				throw new ArgumentException();
			elem = new double[2 * 3];
			elem[0] = m.At<double>(0, 0);
			elem[1] = m.At<double>(0, 1);
			elem[2] = m.At<double>(0, 2);
			elem[3] = m.At<double>(1, 0);
			elem[4] = m.At<double>(1, 1);
			elem[5] = m.At<double>(1, 2);
		}

		// 要素へのアクセス
		public double this[int row, int col]
		{
			get
			{
				// Row and column are checked separately, so (0, 5) is rejected even though row * 3
				// + col would land inside elem.
				if (row < 0 || col < 0 || row >= 2 || col >= 3)
					throw new IndexOutOfRangeException();
				return elem[row * 3 + col];
			}
			set
			{
				if (row < 0 || col < 0 || row >= 2 || col >= 3)
					throw new IndexOutOfRangeException();
				elem[row * 3 + col] = value;
			}
		}

		public Mat GetCvMat()
		{
			// A new Mat is built on each call and is not disposed here, so disposing it falls to
			// the caller.
			Mat tmp = new Mat(2, 3, MatType.CV_64F);
			tmp.At<double>(0, 0) = elem[0];
			tmp.At<double>(0, 1) = elem[1];
			tmp.At<double>(0, 2) = elem[2];
			tmp.At<double>(1, 0) = elem[3];
			tmp.At<double>(1, 1) = elem[4];
			tmp.At<double>(1, 2) = elem[5];
			return tmp;
		}

		public Mat GetCvMat32F()
		{
			Mat tmp = new Mat(2, 3, MatType.CV_32F);
			// Each element is rounded to float on its own, so the float Mat can differ slightly
			// from the double one.
			tmp.At<float>(0, 0) = (float)elem[0];
			tmp.At<float>(0, 1) = (float)elem[1];
			tmp.At<float>(0, 2) = (float)elem[2];
			tmp.At<float>(1, 0) = (float)elem[3];
			tmp.At<float>(1, 1) = (float)elem[4];
			tmp.At<float>(1, 2) = (float)elem[5];
			return tmp;
		}
		// 単位行列
		public static MatD23 Eye()
		{
			return new MatD23(1, 0, 0,
							  0, 1, 0);
		}

		// ゼロ行列
		public static MatD23 Zero()
		{
			return new MatD23(0, 0, 0,
							  0, 0, 0);
		}

		// 回転行列
		public static MatD23 RotateMat(double angle)
		{
			double s, c;
			// The angle is in radians and turns x toward y: π/2 maps (1, 0) to (0, 1).
			s = Math.Sin(angle);
			c = Math.Cos(angle);
			return new MatD23(c, -s, 0,
							  s, c, 0);
		}

		// 平行移動
		public static MatD23 TranslateMat(double offsetx, double offsety)
		{
			return new MatD23(1, 0, offsetx,
							  0, 1, offsety);
		}

		// 平行移動
		public static MatD23 TranslateMat(Point2d offset)
		{
			return new MatD23(1, 0, offset.X,
							  0, 1, offset.Y);
		}

		// スケーリング
		public static MatD23 ScaleMat(double sx, double sy)
		{
			return new MatD23(sx, 0, 0,
							  0, sy, 0);
		}

		public MatD23 Mul(MatD23 b)
		{
			// Composes as 3x3 matrices with the implicit bottom row: this matrix's linear part
			// multiplies b's translation, and this matrix's translation is added. For example,
			// TranslateMat(5, 0) * ScaleMat(2, 2) maps (1, 0) to (7, 0), and the reverse order
			// maps it to (12, 0).
			return new MatD23(
					elem[0] * b.elem[0] + elem[1] * b.elem[3],
					elem[0] * b.elem[1] + elem[1] * b.elem[4],
					elem[0] * b.elem[2] + elem[1] * b.elem[5] + elem[2],
					elem[3] * b.elem[0] + elem[4] * b.elem[3],
					elem[3] * b.elem[1] + elem[4] * b.elem[4],
					elem[3] * b.elem[2] + elem[4] * b.elem[5] + elem[5]);
		}
		public MatD33 Mul(MatD33 b)
		{
			// This matrix gets the bottom row (0, 0, 1), so the product's last row is b's last row
			// copied unchanged.
			return new MatD33(
			elem[0]*b.elem[0] + elem[1]*b.elem[3] + elem[2]*b.elem[6],
			elem[0]*b.elem[1] + elem[1]*b.elem[4] + elem[2]*b.elem[7],
			elem[0]*b.elem[2] + elem[1]*b.elem[5] + elem[2]*b.elem[8],
			elem[3]*b.elem[0] + elem[4]*b.elem[3] + elem[5]*b.elem[6],
			elem[3]*b.elem[1] + elem[4]*b.elem[4] + elem[5]*b.elem[7],
			elem[3]*b.elem[2] + elem[4]*b.elem[5] + elem[5]*b.elem[8],
										  b.elem[6],
										  b.elem[7],
										  b.elem[8]);
		}

		public Vec3d Mul(Vec3d v)
		{
			// The third component passes through, and the translation column is scaled by it:
			// Item2 = 0 moves nothing (a direction), and Item2 = 1 translates (a point).
			return new Vec3d()
			{
				Item0 = elem[0] * v.Item0 + elem[1] * v.Item1 + elem[2] * v.Item2,
				Item1 = elem[3] * v.Item0 + elem[4] * v.Item1 + elem[5] * v.Item2,
				Item2 = v.Item2
			};
		}
		public Vec2d Mul(Vec2d v)
		{
			// The vector is treated as a point, so the translation is always added.
			return new Vec2d()
			{
				Item0 = elem[0] * v.Item0 + elem[1] * v.Item1 + elem[2],
				Item1 = elem[3] * v.Item0 + elem[4] * v.Item1 + elem[5]
			};
		}

		public Point2d Mul(Point2d ps)
		{
			Point2d ps_;
			ps_.X = elem[0] * ps.X + elem[1] * ps.Y + elem[2];
			ps_.Y = elem[3] * ps.X + elem[4] * ps.Y + elem[5];
			return ps_;
		}

		public Point2f Mul(Point2f ps)
		{
			Point2f ps_;
			// Computed in double from the float inputs and rounded to float once per coordinate.
			ps_.X = (float)(elem[0] * ps.X + elem[1] * ps.Y + elem[2]);
			ps_.Y = (float)(elem[3] * ps.X + elem[4] * ps.Y + elem[5]);
			return ps_;
		}

		// 行列積
		public static MatD23 operator *(MatD23 a, MatD23 b)
		{
			return a.Mul(b);
		}
		public static MatD33 operator *(MatD23 a, MatD33 b)
		{
			return a.Mul(b);
		}
		public static Vec2d operator *(MatD23 a, Vec2d b)
		{
			return a.Mul(b);
		}
		public static Vec3d operator *(MatD23 a, Vec3d b)
		{
			return a.Mul(b);
		}
		public static Point2d operator *(MatD23 a, Point2d b)
		{
			return a.Mul(b);
		}
		public static Point2f operator *(MatD23 a, Point2f b)
		{
			return a.Mul(b);
		}

		// 逆行列
		public MatD23 Invert()
		{
			// res starts as all zeros and is filled only from the inverted Mat.
			MatD23 res = new MatD23();
			using (var t = new ResourcesTracker())
			{
				// InvertAffineTransform inverts the 2x3 as an affine map with the implicit bottom
				// row. The values are copied into res inside the using block, before the tracker
				// is disposed.
				var tmp = t.T(t.T(GetCvMat()).InvertAffineTransform());
				res.elem[0] = tmp.At<double>(0, 0);
				res.elem[1] = tmp.At<double>(0, 1);
				res.elem[2] = tmp.At<double>(0, 2);
				res.elem[3] = tmp.At<double>(1, 0);
				res.elem[4] = tmp.At<double>(1, 1);
				res.elem[5] = tmp.At<double>(1, 2);
			}
			return res;
		}

		// 等しいかどうか
		public bool Equal(MatD23 m)
		{
			// Exact element comparison, so rounding residue, such as after inverting twice, makes
			// this false; the tolerance overload allows for that.
			return elem.SequenceEqual(m.elem);
		}

		// 要素ごとの差の絶対値が許容範囲内かどうか
		public bool Equal(MatD23 m, double tolerance)
		{
			for (int i = 0; i < 6; ++i)
			{
				// A difference exactly equal to tolerance still counts as equal.
				if (Math.Abs(elem[i] - m.elem[i]) > tolerance)
					return false;
			}
			return true;
		}
		public void TransformPoints(ref Point2d[] pts)
		{
			for (int i = 0; i < pts.Count(); ++i)
			{
				// Each element is overwritten in place; the array keeps its length and the same
				// array object stays in use.
				pts[i] = this * pts[i];
			}
		}
		public void TransformPoints(ref Point2f[] pts)
		{
			for (int i = 0; i < pts.Length; ++i)
			{
				pts[i] = this * pts[i];
			}
		}
	}

	/// <summary>
	/// 3x3 projective matrix stored row-major; point multiplies divide by the homogeneous w.
	/// </summary>
	[MessagePackObject]
	public class MatD33
	{
		/// <summary>
		/// Index is row * 3 + col over nine entries, stored under MessagePack key 0.
		/// </summary>
		[Key(0)]
		public double[] elem = new double[3 * 3];

		// コンストラクタ
		public MatD33()
		{
			elem = new double[3 * 3];
		}

		public MatD33(double a,
					  double b,
					  double c,
					  double d,
					  double e,
					  double f,
					  double g,
					  double h,
					  double i)
		{
			elem = new double[] { a, b, c, d, e, f, g, h, i };
		}

		public MatD33(Mat m)
		{
			// Accepts only an exact 3x3 CV_64F Mat; values are copied, and the Mat is not kept.
			if (m.Rows != 3 || m.Cols != 3 || m.Type() != MatType.CV_64F)
				throw new ArgumentException();
			elem = new double[3 * 3];
			elem[0] = m.At<double>(0, 0);
			elem[1] = m.At<double>(0, 1);
			elem[2] = m.At<double>(0, 2);
			elem[3] = m.At<double>(1, 0);
			elem[4] = m.At<double>(1, 1);
			elem[5] = m.At<double>(1, 2);
			elem[6] = m.At<double>(2, 0);
			elem[7] = m.At<double>(2, 1);
			elem[8] = m.At<double>(2, 2);
		}

		// 要素へのアクセス
		public double this[int row, int col]
		{
			get
			{
				if (row < 0 || col < 0 || row >= 3 || col >= 3)
					throw new IndexOutOfRangeException();
				return elem[row * 3 + col];
			}
			set
			{
				if (row < 0 || col < 0 || row >= 3 || col >= 3)
					throw new IndexOutOfRangeException();
				elem[row * 3 + col] = value;
			}
		}

		public Mat GetCvMat()
		{
			Mat tmp = new Mat(3, 3, MatType.CV_64F);
			tmp.At<double>(0, 0) = elem[0];
			tmp.At<double>(0, 1) = elem[1];
			tmp.At<double>(0, 2) = elem[2];
			tmp.At<double>(1, 0) = elem[3];
			tmp.At<double>(1, 1) = elem[4];
			tmp.At<double>(1, 2) = elem[5];
			tmp.At<double>(2, 0) = elem[6];
			tmp.At<double>(2, 1) = elem[7];
			tmp.At<double>(2, 2) = elem[8];
			return tmp;
		}

		public Mat GetCvMat32F()
		{
			Mat tmp = new Mat(3, 3, MatType.CV_32F);
			tmp.At<float>(0, 0) = (float)elem[0];
			tmp.At<float>(0, 1) = (float)elem[1];
			tmp.At<float>(0, 2) = (float)elem[2];
			tmp.At<float>(1, 0) = (float)elem[3];
			tmp.At<float>(1, 1) = (float)elem[4];
			tmp.At<float>(1, 2) = (float)elem[5];
			tmp.At<float>(2, 0) = (float)elem[6];
			tmp.At<float>(2, 1) = (float)elem[7];
			tmp.At<float>(2, 2) = (float)elem[8];
			return tmp;
		}

		// 単位行列
		public static MatD33 Eye()
		{
			return new MatD33(1, 0, 0,
							  0, 1, 0,
							  0, 0, 1);
		}

		// ゼロ行列
		public static MatD33 Zero()
		{
			return new MatD33(0, 0, 0,
							  0, 0, 0,
							  0, 0, 0);
		}

		// 回転行列
		public static MatD33 RotateMat(double angle)
		{
			double s, c;
			s = Math.Sin(angle);
			c = Math.Cos(angle);
			return new MatD33(c, -s, 0,
							  s, c, 0,
							  0, 0, 1);
		}

		// 平行移動
		public static MatD33 TranslateMat(double offsetx, double offsety)
		{
			return new MatD33(1, 0, offsetx,
							  0, 1, offsety,
							  0, 0, 1);
		}

		// スケーリング
		public static MatD33 ScaleMat(double sx, double sy)
		{
			return new MatD33(sx, 0, 0,
							  0, sy, 0,
							  0, 0, 1);
		}

		public MatD33 Mul(MatD33 b)
		{
			// c is a separate matrix, so b may be this same instance (A * A) without reading
			// values that were already overwritten.
			var c = new MatD33();
			const int n = 3;
			for (int i = 0; i < n; ++i)
			{
				for (int j = 0; j < n; ++j)
				{
					double tmp = 0;
					for (int k = 0; k < n; ++k)
					{
						tmp += this[i, k] * b[k, j];
					}
					c[i, j] = tmp;
				}
			}
			return c;
		}
		public MatD33 Mul(MatD23 b)
		{
			// b is given the bottom row (0, 0, 1), so each row's third entry is added once to the
			// translation column.
			return new MatD33(
				elem[0] * b.elem[0] + elem[1] * b.elem[3],
				elem[0] * b.elem[1] + elem[1] * b.elem[4],
				elem[0] * b.elem[2] + elem[1] * b.elem[5] + elem[2],
				elem[3] * b.elem[0] + elem[4] * b.elem[3],
				elem[3] * b.elem[1] + elem[4] * b.elem[4],
				elem[3] * b.elem[2] + elem[4] * b.elem[5] + elem[5],
				elem[6] * b.elem[0] + elem[7] * b.elem[3],
				elem[6] * b.elem[1] + elem[7] * b.elem[4],
				elem[6] * b.elem[2] + elem[7] * b.elem[5] + elem[8]
				);
		}

		public Vec3d Mul(Vec3d v)
		{
			// Full homogeneous product with no division, so a caller who wants a 2D point must
			// divide by Item2.
			return new Vec3d()
			{
				Item0 = elem[0] * v.Item0 + elem[1] * v.Item1 + elem[2] * v.Item2,
				Item1 = elem[3] * v.Item0 + elem[4] * v.Item1 + elem[5] * v.Item2,
				Item2 = elem[6] * v.Item0 + elem[7] * v.Item1 + elem[8] * v.Item2,
			};
		}
		public Vec2d Mul(Vec2d v)
		{
			// The vector is taken as (x, y, 1), and the result is divided by w. With elem = [1 0
			// 0; 0 1 0; 0 0 2], (4, 6) maps to (2, 3). A point where w is 0 gives infinite or NaN
			// coordinates.
			double w = elem[6] * v.Item0 + elem[7] * v.Item1 + elem[8];
			return new Vec2d()
			{
				Item0 = (elem[0] * v.Item0 + elem[1] * v.Item1 + elem[2]) / w,
				Item1 = (elem[3] * v.Item0 + elem[4] * v.Item1 + elem[5]) / w,
			};
		}

		public Point2d Mul(Point2d ps)
		{
			Point2d ps_;
			double w = elem[6] * ps.X + elem[7] * ps.Y + elem[8];
			ps_.X = (elem[0] * ps.X + elem[1] * ps.Y + elem[2]) / w;
			ps_.Y = (elem[3] * ps.X + elem[4] * ps.Y + elem[5]) / w;
			return ps_;
		}

		public Point2f Mul(Point2f ps)
		{
			Point2f ps_;
			// w and both quotients are computed in double; rounding to float happens only at the
			// end.
			double w = elem[6] * ps.X + elem[7] * ps.Y + elem[8];
			ps_.X = (float)((elem[0] * ps.X + elem[1] * ps.Y + elem[2]) / w);
			ps_.Y = (float)((elem[3] * ps.X + elem[4] * ps.Y + elem[5]) / w);
			return ps_;
		}

		// 行列積
		public static MatD33 operator *(MatD33 a, MatD33 b)
		{
			return a.Mul(b);
		}
		public static MatD33 operator *(MatD33 a, MatD23 b)
		{
			return a.Mul(b);
		}
		public static Vec2d operator *(MatD33 a, Vec2d b)
		{
			return a.Mul(b);
		}
		public static Vec3d operator *(MatD33 a, Vec3d b)
		{
			return a.Mul(b);
		}
		public static Point2d operator *(MatD33 a, Point2d b)
		{
			return a.Mul(b);
		}
		public static Point2f operator *(MatD33 a, Point2f b)
		{
			return a.Mul(b);
		}

		// 逆行列
		public MatD33 Invert()
		{
			using (var t = new ResourcesTracker())
			{
				// Inversion uses SVD, which gives a pseudo-inverse for a singular matrix and does
				// not throw. The result is copied into a new MatD33 before the tracker is
				// disposed.
				var tmp = t.T(t.T(t.T(GetCvMat()).Inv(DecompTypes.SVD)).ToMat());
				return new MatD33(tmp);
			}
		}

		// 等しいかどうか
		public bool Equal(MatD33 m)
		{
			return elem.SequenceEqual(m.elem);
		}

		// 要素ごとの差の絶対値が許容範囲内かどうか
		public bool Equal(MatD33 m, double tolerance)
		{
			for (int i = 0; i < 9; ++i)
			{
				if (Math.Abs(elem[i] - m.elem[i]) > tolerance)
					return false;
			}
			return true;
		}

		public void TransformPoints(ref Point2d[] pts)
		{
			for (int i = 0; i < pts.Count(); ++i)
			{
				pts[i] = this * pts[i];
			}
		}
		public void TransformPoints(ref Point2f[] pts)
		{
			for (int i = 0; i < pts.Length; ++i)
			{
				pts[i] = this * pts[i];
			}
		}
	}
	/// <summary>
	/// 4x4 homogeneous matrix for 3D transforms, stored row-major (index row * 4 + col); it offers
	/// only matrix products and no point multiply.
	/// </summary>
	[MessagePackObject]
	public class MatD44
	{
		[Key(0)]
		public double[] elem = new double[4 * 4];

		// コンストラクタ
		public MatD44()
		{
			elem = new double[4 * 4];
		}

		public MatD44(double a, double b, double c, double d,
					  double e, double f, double g, double h,
					  double i, double j, double k, double l,
					  double m, double n, double o, double p)
		{
			elem = new double[] { a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p };
		}

		public MatD44(Mat m)
		{
			// Accepts only an exact 4x4 CV_64F Mat, and reads it row by row into elem.
			if (m.Rows != 4 || m.Cols != 4 || m.Type() != MatType.CV_64F)
				throw new ArgumentException();
			elem = new double[4 * 4];
			for (int i = 0; i < 4; ++i)
				for (int j = 0; j < 4; ++j)
					elem[i * 4 + j] = m.At<double>(i, j);
		}

		// 要素へのアクセス
		public double this[int row, int col]
		{
			get
			{
				if (row < 0 || col < 0 || row >= 4 || col >= 4)
					throw new IndexOutOfRangeException();
				return elem[row * 4 + col];
			}
			set
			{
				if (row < 0 || col < 0 || row >= 4 || col >= 4)
					throw new IndexOutOfRangeException();
				elem[row * 4 + col] = value;
			}
		}

		public Mat GetCvMat()
		{
			Mat tmp = new Mat(4, 4, MatType.CV_64F);
			for (int i = 0; i < 4; ++i)
				for (int j = 0; j < 4; ++j)
					tmp.At<double>(i, j) = elem[i * 4 + j];
			return tmp;
		}

		public Mat GetCvMat32F()
		{
			Mat tmp = new Mat(4, 4, MatType.CV_32F);
			for (int i = 0; i < 4; ++i)
				for (int j = 0; j < 4; ++j)
					tmp.At<float>(i, j) = (float)elem[i * 4 + j];
			return tmp;
		}

		// 単位行列
		public static MatD44 Eye()
		{
			return new MatD44(1, 0, 0, 0,
							  0, 1, 0, 0,
							  0, 0, 1, 0,
							  0, 0, 0, 1);
		}

		// ゼロ行列
		public static MatD44 Zero()
		{
			MatD44 m = new MatD44();
			Array.Clear(m.elem, 0, 16);
			return m;
		}

		// X軸回転行列
		public static MatD44 RotateXMat(double angle)
		{
			double s, c;
			s = Math.Sin(angle);
			c = Math.Cos(angle);
			// The angle is in radians and turns y toward z: π/2 maps (0, 1, 0) to (0, 0, 1).
			return new MatD44(1, 0, 0, 0,
							  0, c, -s, 0,
							  0, s, c, 0,
							  0, 0, 0, 1);
		}

		// Y軸回転行列
		public static MatD44 RotateYMat(double angle)
		{
			double s, c;
			s = Math.Sin(angle);
			c = Math.Cos(angle);
			// +s sits in row 0 and -s in row 2, so z turns toward x: right-handed, like the X and Z
			// rotations.
			return new MatD44(c, 0, s, 0,
							  0, 1, 0, 0,
							  -s, 0, c, 0,
							  0, 0, 0, 1);
		}

		// Z軸回転行列
		public static MatD44 RotateZMat(double angle)
		{
			double s, c;
			s = Math.Sin(angle);
			c = Math.Cos(angle);
			// Turns x toward y, like the 2D RotateMat: π/2 maps (1, 0, 0) to (0, 1, 0).
			return new MatD44(c, -s, 0, 0,
							  s, c, 0, 0,
							  0, 0, 1, 0,
							  0, 0, 0, 1);
		}

		// 平行移動
		public static MatD44 TranslateMat(double offsetx, double offsety, double offsetz)
		{
			// The translation sits in the last column, so these matrices act on column vectors (x,
			// y, z, 1).
			return new MatD44(1, 0, 0, offsetx,
							  0, 1, 0, offsety,
							  0, 0, 1, offsetz,
							  0, 0, 0, 1);
		}

		// スケーリング
		public static MatD44 ScaleMat(double sx, double sy, double sz)
		{
			return new MatD44(sx, 0, 0, 0,
							  0, sy, 0, 0,
							  0, 0, sz, 0,
							  0, 0, 0, 1);
		}

		public MatD44 Mul(MatD44 b)
		{
			// The result goes into a fresh matrix, so multiplying a matrix by itself is fine.
			var c = new MatD44();
			const int n = 4;
			for (int i = 0; i < n; ++i)
			{
				for (int j = 0; j < n; ++j)
				{
					double tmp = 0;
					for (int k = 0; k < n; ++k)
					{
						tmp += this[i, k] * b[k, j];
					}
					c[i, j] = tmp;
				}
			}
			return c;
		}

		// 行列積
		public static MatD44 operator *(MatD44 a, MatD44 b)
		{
			return a.Mul(b);
		}

		// 逆行列
		public MatD44 Invert()
		{
			using (var t = new ResourcesTracker())
			{
				// Same SVD inversion as in MatD33: a singular matrix gives a pseudo-inverse rather
				// than an exception.
				var tmp = t.T(t.T(t.T(GetCvMat()).Inv(DecompTypes.SVD)).ToMat());
				return new MatD44(tmp);
			}
		}

		// 等しいかどうか
		public bool Equal(MatD44 m)
		{
			return elem.SequenceEqual(m.elem);
		}

		// 要素ごとの差の絶対値が許容範囲内かどうか
		public bool Equal(MatD44 m, double tolerance)
		{
			for (int i = 0; i < 16; ++i)
			{
				// Differences equal to tolerance pass, and the scan stops at the first element
				// that differs by more.
				if (Math.Abs(elem[i] - m.elem[i]) > tolerance)
					return false;
			}
			return true;
		}
	}
}
