/*
 * Declares a WCF web contract that serves two fixed cross-domain policy files over HTTP GET, each
 * returned as a raw stream.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Renrilio.Torravo.WebCaptureService
{
   [ServiceContract]
   public interface IPolicyManager
   {
      [OperationContract, WebGet(UriTemplate = "/clientaccesspolicy.xml")]
      Stream GetSilverlightPolicy();

      [OperationContract, WebGet(UriTemplate = "/crossdomain.xml")]
      Stream GetFlashPolicy();
   }
}
