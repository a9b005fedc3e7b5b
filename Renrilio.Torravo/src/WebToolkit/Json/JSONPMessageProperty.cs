using Renrilio.Torravo.WebToolkit.Communication;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace Renrilio.Torravo.WebToolkit.Json
{
    /// <summary>
    /// This class contains a JSON service message property.
    /// </summary>
    public class JSONPMessageProperty : IMessageProperty
    {
        /// <summary>
        /// A string format property name.
        /// </summary>
        public const string Name = "RENRILIO.Torravo.WebCapture.JSONPMessageProperty";

        /// <summary>
        /// Initializes a new instance of the <see cref="JSONPMessageProperty"/> class.
        /// </summary>
        public JSONPMessageProperty()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="JSONPMessageProperty"/> class.
        /// </summary>
        /// <param name="other">
        /// An object that represents a JSONP message property.
        /// </param>
        public JSONPMessageProperty(JSONPMessageProperty other)
        {
            // other must not be null. Only MethodName is copied.
            MethodName = other.MethodName;
        }

        /// <summary>
        /// Gets or sets the method name.
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Gets a copy of this JSONP message property.
        /// </summary>
        /// <returns>
        /// A new object with the same method name.
        /// </returns>
        public IMessageProperty CreateCopy()
        {
            // WCF calls CreateCopy when a message's properties are copied. A new instance is
            // returned rather than this one, so later changes to MethodName on either copy do not
            // affect the other.
            return new JSONPMessageProperty(this);
        }
    }
}
