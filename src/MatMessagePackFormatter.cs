/*
 * Converts OpenCvSharp Mat values to and from MessagePack and supplies a resolver that returns
 * registered formatters for several OpenCV value types. A Mat is written as a five-element array:
 * its type code, its flags, an array of dimension sizes, the byte length of one row, and a binary
 * blob of all rows packed back to back. Deserialize reads those items in the same order, checks
 * the row length and blob size against a newly allocated Mat, and copies the blob in row by row.
 * Only two-dimensional matrices are handled. The resolver looks up each requested type once in a
 * fixed dictionary and caches the result per type.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;
using OpenCvSharp;

namespace mireRa
{
    public class MatMessagePackFormatter : IMessagePackFormatter<Mat>
    {
        public static readonly MatMessagePackFormatter Instance = new MatMessagePackFormatter();

        public unsafe Mat Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            var arraySize = reader.ReadArrayHeader();
            // A nil value was already handled above, so anything other than a five-item array
            // header is rejected.
            if (arraySize != 5)
            {
                throw new Exception("invalid format");
            }

            var type = reader.ReadInt32();
            var flags = reader.ReadInt32();
            var dimsLength = reader.ReadArrayHeader();
            var dims = new int[dimsLength];
            for (var i = 0; i < dimsLength; i++)
            {
                dims[i] = reader.ReadInt32();
            }

            // The dimension sizes have already been read by this point, so a matrix with any other
            // number of dimensions throws NotImplementedException after part of its data has been
            // consumed.
            if (dimsLength == 2)
            {
                var row = dims[0];
                var col = dims[1];
                var colBytes = reader.ReadInt32();
                var mat = new Mat(row, col, MatType.FromInt32(type));
                // The declared row length must equal Cols times ElemSize. For example, 640 columns
                // of 3-byte elements must give 1920. The Mat is disposed before throwing so that
                // its native buffer is released.
                if (colBytes < 0 || colBytes != (long)mat.Cols * mat.ElemSize())
                {
                    mat.Dispose();
                    throw new Exception("invalid format");
                }

                var dataBuffer = reader.ReadBytes().Value;
                // The blob must hold at least colBytes times Rows bytes. Any bytes beyond that are
                // ignored.
                if (dataBuffer.Length < (long)colBytes * mat.Rows)
                {
                    mat.Dispose();
                    throw new Exception("invalid format");
                }
                // Each row is copied to the address returned by Mat.Ptr(i), so the copy follows
                // the Mat's own row addresses rather than assuming that its rows are contiguous.
                for (int i = 0; i < row; i++)
                {
                    ReadOnlySequence<byte> srcRow = dataBuffer.Slice(colBytes * i, colBytes);
                    Span<byte> dstRow = new Span<byte>(mat.Ptr(i).ToPointer(), colBytes);
                    srcRow.CopyTo(dstRow);
                }

                return mat;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Writes nil for a null Mat. Otherwise it writes the five-item layout that Deserialize
        /// expects.
        /// </summary>
        public unsafe void Serialize(ref MessagePackWriter writer, Mat value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(5);
            writer.WriteInt32(value.Type().Value);
            writer.WriteInt32(value.Flags);
            writer.WriteArrayHeader(value.Dims);
            for (var i = 0; i < value.Dims; i++)
            {
                writer.WriteInt32(value.Size(i));
            }

            // The header and dimension sizes are already written at this point, so a Mat that is
            // not 2D throws after partial output.
            if (value.Dims == 2)
            {
                // The row length is Width times ElemSize. For example, 100 columns of 4-byte float
                // elements give 400.
                var colBytes = value.Width * value.ElemSize();
                writer.WriteInt32(colBytes);
                // The bin header declares the whole payload up front, so the raw rows written
                // below must add up to exactly colBytes times Height bytes.
                writer.WriteBinHeader(colBytes * value.Height);
                for (var i = 0; i < value.Height; i++)
                {
                    // Only colBytes bytes are taken from each row start, so any padding between
                    // rows in the Mat's memory is left out and the written blob is packed.
                    ReadOnlySpan<byte> row = new ReadOnlySpan<byte>(value.Ptr(i).ToPointer(), colBytes);
                    writer.WriteRaw(row);
                }

                return;
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }
}

namespace mireRa
{
    public class OpenCVSharpTypeResolver : IFormatterResolver
    {
        public static OpenCVSharpTypeResolver Instance = new OpenCVSharpTypeResolver();

        private OpenCVSharpTypeResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// The static constructor runs once for each T, so the dictionary lookup happens once per
        /// type. Formatter stays null for any type that is not in the map.
        /// </summary>
        static class FormatterCache<T>
        {
            public static readonly IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                Formatter = (IMessagePackFormatter<T>)OpenCVSharpTypeFormatterHelper.GetFormatter(typeof(T));
            }
        }
    }

    internal static class OpenCVSharpTypeFormatterHelper
    {
        static readonly System.Collections.Generic.Dictionary<Type, object> map = new System.Collections.Generic.Dictionary<Type, object>
    {
        {typeof(Rect), RectMessagePackFormatter.Instance},
        {typeof(Rect2d), Rect2dMessagePackFormatter.Instance},
        {typeof(Size), SizeMessagePackFormatter.Instance},
        {typeof(Size2d), Size2dMessagePackFormatter.Instance},
        {typeof(Point), PointMessagePackFormatter.Instance},
        {typeof(Point2f), Point2fMessagePackFormatter.Instance},
        {typeof(Point2d), Point2dMessagePackFormatter.Instance},
        {typeof(Mat), MatMessagePackFormatter.Instance},
    };

        /// <summary>
        /// Returns the registered formatter instance, or null for any unregistered type.
        /// </summary>
        internal static object GetFormatter(Type t)
        {
            object formatter;
            if (map.TryGetValue(t, out formatter))
            {
                return formatter;
            }

            return null;
        }
    }
}
