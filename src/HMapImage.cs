/*
 * Pairs a BGRA colour image with a same-sized 16-bit single-channel height map, serialised by
 * MessagePack under keys 0 and 1. The parameterless constructor takes its size from
 * Program.Controller, so the controller must exist first. Clear sets colour to opaque black and
 * heights to 32768, the middle of the 16-bit range.
 */
using MessagePack;
using OpenCvSharp;
using System;

namespace mireRa
{
    /// <summary>
    /// Class hold height map and grayscale as composite class
    /// </summary>
    [MessagePackObject]
    public class HMapImage : IDisposable, ICloneable
    {
        [Key(0)]
        public Mat cimg = null;

        [Key(1)]
        public Mat hmap = null;

        public HMapImage()
        {
            cimg = new Mat(Program.Controller.ImageHeight, Program.Controller.ImageWidth, MatType.CV_8UC4);
            hmap = new Mat(Program.Controller.ImageHeight, Program.Controller.ImageWidth, MatType.CV_16UC1);
            Clear();
        }

        public HMapImage(int width, int height)
        {
            cimg = new Mat(height, width, MatType.CV_8UC4);
            hmap = new Mat(height, width, MatType.CV_16UC1);
            Clear();
        }

        [IgnoreMember]
        public int Width { get { return cimg.Width; } }
        [IgnoreMember]
        public int Height { get { return cimg.Height; } }

        public void Clear()
        {
            cimg.SetTo(new Scalar(0, 0, 0, 255));
            hmap.SetTo(new Scalar(32768));

        }

        #region Public members under Dispose-pattern support

        #region IDisposable Support
        [IgnoreMember]
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            // A repeat call does nothing. The Mats are released only when disposing is true, but
            // both fields are nulled in either case.
            if (!disposedValue)
            {
                if (disposing)
                {
                    cimg.Dispose();
                    hmap.Dispose();
                }

                cimg = null;
                hmap = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
        // ICloneable member
        public object Clone()
        {
            // Both Mats are deep-copied with Mat.Clone, so the copy keeps the source's size rather
            // than the controller's.
            return new HMapImage()
            {
                cimg = this.cimg.Clone(),
                hmap = this.hmap.Clone(),
            };
        }


    }
}
