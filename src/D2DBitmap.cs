/*
 * Wraps a native bitmap handle. At construction it reads the bitmap's pixel size once through
 * Main3DViewLIB and keeps the handle, which GetPtr returns unchanged. Disposal follows the
 * finalizer pattern: the finalizer passes false and Dispose passes true.
 */
using System;

namespace mireRa {
    public partial class D2DBitmap : IDisposable {
        public Int32 Width { get; private set; }
        public Int32 Height { get; private set; }

        private IntPtr handle;
        public D2DBitmap(IntPtr hbmp) {
            handle = hbmp;

            Main3DViewLIB.GetD2DBitmapPixelSize(hbmp, out int width, out int height);
            Width = width;
            Height = height;
        }

        #region IDisposable Support
        private Boolean disposedValue = false; // 重複する呼び出しを検出するには


        ~D2DBitmap() {
            Dispose(false);
        }
        // このコードは、破棄可能なパターンを正しく実装できるように追加されました。
        public void Dispose() {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
            Dispose(true);
            // Suppressing finalization after an explicit Dispose keeps the finalizer from running
            // cleanup a second time.
            GC.SuppressFinalize(this);
        }
        #endregion

        public IntPtr GetPtr() {
            return handle;
        }

    }
}
