using System;
using System.IO;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Renrilio.Torravo.WebToolkit.Json
{
    /// <summary>
    /// The web message encoding of WebHttp (JSON, XML and raw streams), which wraps a JSON reply
    /// carrying a JSONPMessageProperty as "method(json);".
    /// </summary>
    public class JSONPBindingElement : MessageEncodingBindingElement
    {
        private readonly WebMessageEncodingBindingElement _inner = new WebMessageEncodingBindingElement();

        public JSONPBindingElement()
        {
            // Import bodies carry whole files as base64 strings.
            XmlDictionaryReaderQuotas.Max.CopyTo(_inner.ReaderQuotas);
        }

        public override MessageVersion MessageVersion
        {
            get { return MessageVersion.None; }
            set { }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new JSONPEncoderFactory(_inner.CreateMessageEncoderFactory());
        }

        public override BindingElement Clone()
        {
            return new JSONPBindingElement();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }
    }

    /// <summary>
    /// Factory of the JSONP encoder over the web message encoder.
    /// </summary>
    public class JSONPEncoderFactory : MessageEncoderFactory
    {
        private readonly MessageEncoder _encoder;

        public JSONPEncoderFactory(MessageEncoderFactory inner)
        {
            _encoder = new JSONPEncoder(inner.Encoder);
        }

        public override MessageEncoder Encoder
        {
            get { return _encoder; }
        }

        public override MessageVersion MessageVersion
        {
            get { return _encoder.MessageVersion; }
        }
    }

    /// <summary>
    /// Reads as the web message encoder does; writes its output, wrapped in the JSONP callback
    /// when the reply is JSON and names one.
    /// </summary>
    public class JSONPEncoder : MessageEncoder
    {
        private readonly MessageEncoder _inner;

        public JSONPEncoder(MessageEncoder inner)
        {
            _inner = inner;
        }

        public override string ContentType { get { return _inner.ContentType; } }
        public override string MediaType { get { return _inner.MediaType; } }
        public override MessageVersion MessageVersion { get { return _inner.MessageVersion; } }

        public override bool IsContentTypeSupported(string contentType)
        {
            return _inner.IsContentTypeSupported(contentType);
        }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            return _inner.ReadMessage(buffer, bufferManager, contentType);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            return _inner.ReadMessage(stream, maxSizeOfHeaders, contentType);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            byte[] data = Write(message);
            byte[] buffer = bufferManager.TakeBuffer(messageOffset + data.Length);
            Array.Copy(data, 0, buffer, messageOffset, data.Length);
            return new ArraySegment<byte>(buffer, messageOffset, data.Length);
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            byte[] data = Write(message);
            stream.Write(data, 0, data.Length);
        }

        private byte[] Write(Message message)
        {
            // A fault (a query value that cannot be converted, say) has no form that this encoding can write: it is
            // answered with an empty body, under the error status that WCF gives a fault.
            if (message.IsFault)
                return new byte[0];
            object property, format;
            JSONPMessageProperty jsonp = message.Properties.TryGetValue(JSONPMessageProperty.Name, out property) ? property as JSONPMessageProperty : null;
            bool json = message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format)
                && ((WebBodyFormatMessageProperty)format).Format == WebContentFormat.Json;
            MemoryStream stream = new MemoryStream();
            _inner.WriteMessage(message, stream);
            if (jsonp == null || string.IsNullOrEmpty(jsonp.MethodName) || !json)
                return stream.ToArray();
            return Encoding.UTF8.GetBytes(jsonp.MethodName + "(" + Encoding.UTF8.GetString(stream.ToArray()) + ");");
        }
    }
}
