using System;
using Renrilio.Torravo.WebCaptureInterfaces.Properties;

namespace Renrilio.Torravo.WebCaptureInterfaces
{
	/// <summary>
	/// An error that carries its ISISWebErrorCode; its message is the description of the code.
	/// </summary>
	public class ISISWebException : Exception
	{
		public ISISWebException(ISISWebErrorCode errorCode)
			: base(GetErrorDescription(errorCode))
		{
			ErrorCode = errorCode;
		}

		public ISISWebErrorCode ErrorCode { get; private set; }

		/// <summary>
		/// The text of the code from the resources, keyed by the code's name or by its name with "Error" appended.
		/// </summary>
		public static string GetErrorDescription(ISISWebErrorCode errorCode)
		{
			string name = errorCode.ToString();
			return Resources.ResourceManager.GetString(name, Resources.Culture)
				?? Resources.ResourceManager.GetString(name + "Error", Resources.Culture);
		}
	}
}
