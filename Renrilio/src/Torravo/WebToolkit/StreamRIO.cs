/*
 * Adapts one existing Stream to the PixTools IReplaceableIO interface, so code that works with
 * files by name reads and writes that stream instead. Create and Open ignore their name, type,
 * access and share arguments and return the same wrapped stream as the file object. The other
 * methods cast that object back to T.
 */
using PixTools;
using PixTools.PixCore;
using System;
using System.IO;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// Custom Replaceable IO implementation. Allows existing Streams to be used with RIO classes.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class StreamRIO<T> : IReplaceableIO where T : Stream
    {
        private T stream;

        public StreamRIO(T stream)
        {
            this.stream = stream;
        }

        public T Stream 
        { 
            get 
            { 
                return stream; 
            } 
        }

        public object Create(string fileName, PixFileType type)
        {
            return stream;
        }

        public object Open(string fileName, PixFileType type, PixFileAccess fileAccess, PixFileShare shareMode)
        {
            return stream;
        }

        /// <summary>
        /// Flushes and rewinds to the start without disposing the stream. Once the consumer has
        /// finished writing, the owner can read the result from position zero through Stream.
        /// </summary>
        public bool Close(object file)
        {
            T target = (T)file;
            target.Flush();
            target.Seek(0, SeekOrigin.Begin);
            return true;
        }

        public bool Unlink(string fileName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Read, Seek and Write each check CanRead, CanSeek or CanWrite in turn and throw
        /// NotSupportedException when the stream lacks that capability.
        /// </summary>
        public int Read(object file, byte[] buffer, int count)
        {
            T target = (T)file;
            if (!target.CanRead)
                throw new NotSupportedException();
            // Fills the buffer from offset zero. The returned count may be less than count, and it
            // is 0 at the end of the stream.
            return target.Read(buffer, 0, count);
        }

        public int Seek(object file, int offset, SeekOrigin origin)
        {
            T target = (T)file;
            if (!target.CanSeek)
                throw new NotSupportedException();
            return (int)target.Seek(offset, origin);
        }

        public bool Write(object file, byte[] buffer)
        {
            T target = (T)file;
            if (!target.CanWrite)
                throw new NotSupportedException();
            target.Write(buffer, 0, buffer.Length);
            return true;
        }

        /// <summary>
        /// Names are returned unchanged, because no name ever selects a stream here.
        /// </summary>
        public string NormalizeFileName(string fileName)
        {
            return fileName;
        }
    }
}
