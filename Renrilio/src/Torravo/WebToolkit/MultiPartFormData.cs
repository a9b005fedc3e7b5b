/*
 * Builds a multipart/form-data request body in memory. The first Save call writes one part for
 * each entry of the parameter dictionary, then the header of a single file part, and every Save
 * call appends raw bytes to that file part. Reading ResultStream appends the closing boundary once
 * and rewinds the stream. Save must therefore be called at least once before ResultStream is read,
 * and all Save calls belong before that first read.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renrilio.Torravo.WebToolkit
{
    class MultiPartFormData
    {
        readonly string _boundary;
        readonly Dictionary<string, string> _postParameters;
        readonly Encoding _encoding = Encoding.UTF8;
        Stream _multiPartFormDataStream;
        /// <summary>
        /// Set once the closing boundary has been written, so that repeated reads of ResultStream
        /// do not append it again.
        /// </summary>
        bool _finalizedStream = false;

        public MultiPartFormData(Dictionary<string, string> parameters, string boundary)
        {
            _postParameters = parameters;
            _boundary = boundary;
        }

        /// <summary>
        /// Gets the content stream representing multipart/form data
        /// </summary>
        /// <returns></returns>
        public Stream ResultStream
        {
            get
            {
                if (!_finalizedStream)
                {
                    string closingBoundary = "\r\n--" + _boundary + "--\r\n";
                    _multiPartFormDataStream.Write(_encoding.GetBytes(closingBoundary), 0, closingBoundary.Length);
                    _finalizedStream = true;
                }
                // Rewinding on every read lets each caller consume the whole body from its start.
                _multiPartFormDataStream.Position = 0;
                return _multiPartFormDataStream;
            }
        }

        /// <summary>
        /// Saves file contents to a stream for multipart post
        /// </summary>
        /// <param name="buffer">file contents buffer</param>
        public void Save(byte[] buffer)
        {
            // Only the first call creates the stream and writes the parameter parts and the file
            // header. Later calls just append more content to the same file part.
            if (this._multiPartFormDataStream == null)
            {
                this._multiPartFormDataStream = new MemoryStream();
                _finalizedStream = false;

                WriteParameters();
                string fileHeader = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"file\";\r\nContent-Type: application/octet-stream\r\n\r\n", _boundary);
                this._multiPartFormDataStream.Write(_encoding.GetBytes(fileHeader), 0, fileHeader.Length);
            }

            // Write the image file content
            this._multiPartFormDataStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Formats and saves the parameters to the stream
        /// </summary>
        private void WriteParameters()
        {
            //write parameters
            foreach (KeyValuePair<string, string> pair in _postParameters)
            {
                // Each pair becomes its own part. For example, boundary "xyz" and pair ("id","5")
                // give "--xyz\r\nContent-Disposition: form-data; name=\"id\"\r\n\r\n5\r\n".
                string postData = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", _boundary, pair.Key, pair.Value);
                byte[] postBytes = _encoding.GetBytes(postData);
                this._multiPartFormDataStream.Write(postBytes, 0, postBytes.Length);
            }
        }
    }
}
