using System;

namespace mireRa {
    public partial class D2DBitmap {
        /// <summary>
        /// Releases the native bitmap once; later calls, including the finalizer's, do nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing) {
            if (!disposedValue) {
                Main3DViewLIB.DisposeBitmap(handle);
                handle = IntPtr.Zero;

                disposedValue = true;
            }
        }
    }
}
