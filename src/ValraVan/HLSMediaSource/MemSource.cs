/*
 * Exposes a caller-supplied byte array as an ISeekableSource by wrapping it in a MemoryStream that
 * does all reading, positioning and seeking. Length is captured once at construction. Clone builds
 * another source over the same array with its own stream starting at zero. Dispose releases the
 * stream, so the source must not be used afterwards.
 */
using System;
using System.IO;
using ValraVan.Utilities;

namespace ValraVan.HLSMediaSource
{
    public class MemSource : ISeekableSource
    {
        byte[] data;

        public MemSource(byte[] TSData) 
        {
            tracer.WriteLine(TraceType.Information, "Opening mem stream of length {0}", TSData.Length);
            data = TSData;
            memStream = new MemoryStream(TSData);
            length = memStream.Length;
        }

        public virtual ISeekableSource Clone()
        {
            // Hands over the same array rather than a copy, so the clone shares the bytes but
            // keeps its own independent position.
            return new MemSource(data);
        }

        public long Position
        {
            get
            {
                return memStream.Position;
            }
        }

        public bool IsCdrom
        {
            get
            {
                return false;
            }
        }

        public bool IsRemovable
        {
            get
            {
                return false;
            }
        }

        public int NextData(byte[] buffer, int offset, int length)
        {
            // May return fewer bytes than requested; a result of 0 means the end of the data was
            // reached.
            return memStream.Read(buffer, offset, length);    
        }

        public bool IsFixedLength 
        {
             get
             {
                return true;
             } 
        }


        public void SeekToStart()
        {
            memStream.Seek(0, SeekOrigin.Begin);
        }

        public long Length
        {
            get 
            {
                return length;
            }
        }

        public bool SeekOffset(long byteCount)
        {
            long wanted = memStream.Position + byteCount;

            if (wanted < 0)
                return false;
            // Landing exactly on the end is refused, so a successful seek always leaves the
            // position in 0..length-1; with length 10 and position 8, byteCount 1 succeeds while 2
            // returns false and leaves the position unchanged.
            if (wanted >= length)
                return false;

            // Seeking relative to Current by byteCount reaches the same absolute target that was
            // just checked.
            memStream.Seek(byteCount, SeekOrigin.Current);

            return true;
        }

        #region IDisposable 
        private bool disposed = false;

        private static TraceCrm tracer = new TraceCrm(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType);


        private MemoryStream memStream = null;

        private long length = 0;

        protected virtual void Dispose(bool disposing)
		{
            // The flag makes repeated calls harmless, and the stream is closed whatever the value
            // of disposing.
            if (!disposed)
            {
                if (memStream != null)
                {
                    memStream.Close();
                    memStream.Dispose();
                    memStream = null;
                }
                disposed = true;
            }
        }



        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        ~MemSource()
        {
            Dispose(false);
        }
        #endregion
    }
}
