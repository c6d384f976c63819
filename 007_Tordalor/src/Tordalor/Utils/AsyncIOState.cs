/*
 * Carries the open FileStream, the destination buffer and the running count of bytes read between
 * a Begin call and its completion callbacks. Writes pass a null buffer.
 */
using System.IO;

namespace Tordalor.Utils
{
    class AsyncIOState
    {
        private FileStream _fs;
        private byte[] _readBuffer;
        

        internal FileStream Fs
        {
            get { return _fs; }
        }

        internal byte[] ReadBuffer
        {
            get { return _readBuffer; }
        }

        
        internal int BytesRead
        {
            set;
            get;
        }

        
        internal AsyncIOState(FileStream fs, byte[] readBuffer)
        {
            _fs = fs;
            _readBuffer = readBuffer;
            this.BytesRead=0;
        }

    }
}
