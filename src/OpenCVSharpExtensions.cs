/*
 * Extension helpers convert between OpenCvSharp point, size and rectangle types and System.Drawing
 * points, and give rectangle corners and centers, vector lengths and offsets. The formatters
 * encode OpenCvSharp structs for MessagePack as fixed-length arrays. Each Serialize writes an
 * array header with the field count, then the fields in a fixed order. The matching Deserialize
 * reads them back in the same order and throws if the count differs. None of the formatters hold
 * state, so each shares one static Instance.
 */
using System;
using System.Drawing;
using OpenCvSharp;
using MessagePack;
using MessagePack.Formatters;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;
namespace mireRa
{
	public static class OpenCVSharpExtensions
	{
		/// <summary>
		/// Narrows each double coordinate to float, so precision is lost, and magnitudes beyond
		/// float range become infinity.
		/// </summary>
		public static Point2f ToPoint2f(this Point2d p)
		{
			return new Point2f((float)p.X, (float)p.Y);
		}

		public static Point2d ToPoint2d(this Point2f p)
		{
			return new Point2d(p.X, p.Y);
		}

		/// <summary>
		/// Reads X as Width and Y as Height, so the point (3, 4) becomes a 3 x 4 size.
		/// </summary>
		public static Size2d ToSize2d(this Point2d p)
		{
			return new Size2d(p.X, p.Y);
		}

		public static Point2d GetCenter(this Rect2d rc)
		{
			// The halving is double division, so odd sizes are not truncated: X = 1 and Width = 3
			// give a center X of 2.5.
			return new Point2d(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
		}
		/// <summary>
		/// Corners start at Location and go clockwise when y grows downward: the rectangle (0, 0,
		/// 2, 1) gives (0,0), (2,0), (2,1), (0,1).
		/// </summary>
		public static Point2d[] CornerPoints(this Rect2d rc)
		{
			return new Point2d[]
			{
				rc.Location,
				new Point2d(rc.X + rc.Width, rc.Y),
				new Point2d(rc.X + rc.Width, rc.Y + rc.Height),
				new Point2d(rc.X, rc.Y + rc.Height)
			};
		}
		/// <summary>
		/// Uses the same corner order as CornerPoints; each sum is computed in double and rounded
		/// to float once.
		/// </summary>
		public static Point2f[] CornerPointsF(this Rect2d rc)
		{
			return new Point2f[]
			{
				rc.Location.ToPoint2f(),
				new Point2f((float)(rc.X + rc.Width), (float)(rc.Y)),
				new Point2f((float)(rc.X + rc.Width), (float)(rc.Y + rc.Height)),
				new Point2f((float)(rc.X), (float)(rc.Y + rc.Height))
			};
		}

		/// <summary>
		/// Copies into a new array and leaves the input unchanged; an empty input gives an empty
		/// array, and a null input throws at pts.Length.
		/// </summary>
		public static PointF[] ToDrawingPointF(this Point2f[] pts)
		{
			var newPts = new PointF[pts.Length];
			for (int i = 0; i < pts.Length; ++i)
			{
				newPts[i] = new PointF(pts[i].X, pts[i].Y);
			}
			return newPts;
		}
		public static float Norm(this Point2f p)
		{
			// The squares and their sum are computed in float before Math.Sqrt; for example (3, 4)
			// gives 5.
			return (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
		}
		public static double Norm(this Point2d p)
		{
			return Math.Sqrt((p.X * p.X + p.Y * p.Y));
		}
		public static Point2f Offset(this Point2f p, float dx, float dy)
		{
			// Returns a shifted copy; the struct passed in is not modified.
			return new Point2f(p.X + dx, p.Y + dy);
		}
		public static Point2d Offset(this Point2d p, double dx, double dy)
		{
			return new Point2d(p.X + dx, p.Y + dy);
		}
	}

	class OpenCVSharpTypeFormatter
	{
	}

	/// <summary>
	/// Encodes a Rect2d as a four-element array of doubles: X, Y, Width, Height.
	/// </summary>
	public class Rect2dMessagePackFormatter : IMessagePackFormatter<Rect2d>
	{
		public static readonly Rect2dMessagePackFormatter Instance = new Rect2dMessagePackFormatter();

		public Rect2d Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			// Rejects any other element count before reading fields, so an array with extra items
			// throws rather than having them skipped.
			if (reader.ReadArrayHeader() != 4) throw new Exception("invalid format");

			Rect2d result;
			// The read order must stay in step with the write order in Serialize, or the fields
			// swap silently.
			result.X = reader.ReadDouble();
			result.Y = reader.ReadDouble();
			result.Width = reader.ReadDouble();
			result.Height = reader.ReadDouble();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Rect2d value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(4);
			writer.Write(value.X);
			writer.Write(value.Y);
			writer.Write(value.Width);
			writer.Write(value.Height);
		}
	}

	/// <summary>
	/// Integer counterpart of the Rect2d formatter, using a four-element array of Int32 values in
	/// the same field order.
	/// </summary>
	public class RectMessagePackFormatter : IMessagePackFormatter<Rect>
	{
		public static readonly RectMessagePackFormatter Instance = new RectMessagePackFormatter();

		public Rect Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			if (reader.ReadArrayHeader() != 4) throw new Exception("invalid format");

			Rect result;
			result.X = reader.ReadInt32();
			result.Y = reader.ReadInt32();
			result.Width = reader.ReadInt32();
			result.Height = reader.ReadInt32();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Rect value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(4);
			writer.WriteInt32(value.X);
			writer.WriteInt32(value.Y);
			writer.WriteInt32(value.Width);
			writer.WriteInt32(value.Height);
		}
	}
	/// <summary>
	/// Encodes a Size2d as a two-element array of doubles: Width, then Height.
	/// </summary>
	public class Size2dMessagePackFormatter : IMessagePackFormatter<Size2d>
	{
		public static readonly Size2dMessagePackFormatter Instance = new Size2dMessagePackFormatter();

		public Size2d Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			if (reader.ReadArrayHeader() != 2) throw new Exception("invalid format");

			Size2d result;
			result.Width = reader.ReadDouble();
			result.Height = reader.ReadDouble();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Size2d value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(2);
			writer.Write(value.Width);
			writer.Write(value.Height);
		}
	}

	/// <summary>
	/// Encodes a Size as a two-element array of Int32 values: Width, then Height.
	/// </summary>
	public class SizeMessagePackFormatter : IMessagePackFormatter<Size>
	{
		public static readonly SizeMessagePackFormatter Instance = new SizeMessagePackFormatter();

		public Size Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			if (reader.ReadArrayHeader() != 2) throw new Exception("invalid format");

			Size result;
			result.Width = reader.ReadInt32();
			result.Height = reader.ReadInt32();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Size value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(2);
			writer.WriteInt32(value.Width);
			writer.WriteInt32(value.Height);
		}
	}
	/// <summary>
	/// Encodes a Point2d as a two-element array of doubles: X, then Y.
	/// </summary>
	public class Point2dMessagePackFormatter : IMessagePackFormatter<Point2d>
	{
		public static readonly Point2dMessagePackFormatter Instance = new Point2dMessagePackFormatter();

		public Point2d Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			if (reader.ReadArrayHeader() != 2) throw new Exception("invalid format");

			Point2d result;
			result.X = reader.ReadDouble();
			result.Y = reader.ReadDouble();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Point2d value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(2);
			writer.Write(value.X);
			writer.Write(value.Y);
		}
	}
	/// <summary>
	/// Encodes a Point2f as two single-precision floats, so the float values are stored exactly as
	/// they are.
	/// </summary>
	public class Point2fMessagePackFormatter : IMessagePackFormatter<Point2f>
	{
		public static readonly Point2fMessagePackFormatter Instance = new Point2fMessagePackFormatter();

		public Point2f Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			if (reader.ReadArrayHeader() != 2) throw new Exception("invalid format");

			Point2f result;
			result.X = reader.ReadSingle();
			result.Y = reader.ReadSingle();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Point2f value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(2);
			writer.Write(value.X);
			writer.Write(value.Y);
		}
	}
	/// <summary>
	/// Encodes an integer Point as a two-element array of Int32 values: X, then Y.
	/// </summary>
	public class PointMessagePackFormatter : IMessagePackFormatter<Point>
	{
		public static readonly PointMessagePackFormatter Instance = new PointMessagePackFormatter();

		public Point Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
		{
			if (reader.ReadArrayHeader() != 2) throw new Exception("invalid format");

			Point result;
			result.X = reader.ReadInt32();
			result.Y = reader.ReadInt32();
			return result;
		}

		public void Serialize(ref MessagePackWriter writer, Point value, MessagePackSerializerOptions options)
		{
			writer.WriteArrayHeader(2);
			writer.WriteInt32(value.X);
			writer.WriteInt32(value.Y);
		}
	}
}
