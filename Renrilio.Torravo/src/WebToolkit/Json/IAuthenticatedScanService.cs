/*
 * Exposes session creation as an HTTP GET with a JSON reply. The UriTemplate maps each query
 * parameter to a string argument, and JSONPBehavior looks up the query parameter named method to
 * mark the reply for JSONP.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Renrilio.Torravo.WebToolkit.Json
{
    [ServiceContract]
    public interface IAuthenticatedScanService
    {
        /// <summary>
        /// Unlike IScanService.CreateSession, every argument here arrives as a string, and there is
        /// no remoteSession parameter.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json,UriTemplate = "createsession?license={license}&app={app}&closeexisting={closeexisting}&locale={locale}&timeout={timeout}&customize={customize}&warndisableoption={warndisableoption}", BodyStyle = WebMessageBodyStyle.Bare)]
        [JSONPBehavior( Callback = "method" )]
        Result AuthCreateSession(string license,
                             string app,
                             string closeexisting,
                             string locale,
                             string timeout,
                             string customize, 
                             string warndisableoption ) ;
    } 
}
