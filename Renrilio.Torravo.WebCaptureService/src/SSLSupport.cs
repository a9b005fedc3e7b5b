/*
 * Prepares, through native calls, the certificates this service needs for SSL and binds a
 * certificate to a port. GetServiceCertificates loads a root and an end-entity certificate from
 * the store and creates whichever is missing, reloading each one after creation. RegisterSSLPort
 * then binds a certificate hash to a port under the assembly's GUID, and UnRegisterSSLPort removes
 * that binding. Each native function is imported from two libraries, and every caller picks the
 * library by Environment.Is64BitProcess. Store access goes through SSLSupportBase, and each result
 * is written to Program.WebScanServiceTracer.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebCaptureInterfaces.Event;

namespace Renrilio.Torravo.WebCaptureService
{
	internal static class SSLSupport
	{
 		#region Imported dll functions 
		/// <summary>
		/// Every import returns an int, and the callers treat only zero as success.
		/// </summary>
		[DllImport("SSLSupport.dll", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int CreateRootCertificate([In, MarshalAs(UnmanagedType.LPWStr)] string subjectName);

		[DllImport("SSLSupport.dll", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int CreateEndEntityCertificate([In, MarshalAs(UnmanagedType.LPWStr)] string subjectName,
													[In, MarshalAs(UnmanagedType.LPWStr)] string issuerName,
													[In, MarshalAs(UnmanagedType.LPWStr)]string hostName,
													[In, MarshalAs(UnmanagedType.LPWStr)]string ipAddress);

		[DllImport("SSLSupport.dll", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
	    static extern int RegisterPort(UInt16 port,
									   Guid appGuid,
									   [In,MarshalAs(UnmanagedType.LPArray)] byte[] sslHash,
									   Int32 sslHashLength);

		[DllImport("SSLSupport.dll", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int UnRegisterPort(UInt16 port);

		/// <summary>
		/// These entries bind the same exported functions by EntryPoint from SSLSupportz.dll, so
		/// the 64-bit callers can use distinct managed names.
		/// </summary>
		[DllImport("SSLSupportz.dll", EntryPoint = "CreateRootCertificate", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int CreateRootCertificate64([In, MarshalAs(UnmanagedType.LPWStr)] string subjectName);

		[DllImport("SSLSupportz.dll", EntryPoint = "CreateEndEntityCertificate", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int CreateEndEntityCertificate64([In, MarshalAs(UnmanagedType.LPWStr)] string subjectName,
													[In, MarshalAs(UnmanagedType.LPWStr)] string issuerName,
													[In, MarshalAs(UnmanagedType.LPWStr)]string hostName,
													[In, MarshalAs(UnmanagedType.LPWStr)]string ipAddress);

		[DllImport("SSLSupportz.dll", EntryPoint = "RegisterPort", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int RegisterPort64(UInt16 port,
									   Guid appGuid,
									   [In,MarshalAs(UnmanagedType.LPArray)] byte[] sslHash,
									   Int32 sslHashLength);

		[DllImport("SSLSupportz.dll", EntryPoint = "UnRegisterPort", CallingConvention = CallingConvention.StdCall)]
		[return:MarshalAs(UnmanagedType.I4)]
		static extern int UnRegisterPort64(UInt16 port);
		#endregion

		/// <summary>
		/// Returns true only when both certificates are loaded at the end. Each out value is
		/// whatever was loaded or created before any failure. Only CryptographicException is caught
		/// here, so other exceptions reach the caller.
		/// </summary>
		internal static bool GetServiceCertificates(out X509Certificate2 rootCert, out X509Certificate2 endEntityCert)
		{
			rootCert = null;
			endEntityCert = null;
			try
			{
				// A null result means the certificate is absent. The steps below test for null to
				// decide what to create.
				rootCert = SSLSupportBase.LoadRootCertificate();
				Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, string.Format("Root certificate was {0}found in the store.", rootCert == null ? "not " : string.Empty));

				endEntityCert = SSLSupportBase.LoadEndEntityCertificate();
				Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, string.Format("EE certificate was {0}found in the store.", endEntityCert == null ? "not " : string.Empty));

				/* Bug 1264256 Getting OpenSSLError code 20 "Unable to verify first certificate" if Remote Capture Service and Server are installed on the same machine.
				 * RootCA certificate takes priority, but it cannot be used to check EE certificates, and the EE certificate alone cannot check the server's self-signed one.
				 * Hence each timechange of a host name EE certificate has to be removed from the store.
				 */
				if (rootCert == null && endEntityCert != null)
				{
					// endEntityCert is cleared only if the removal succeeds. Otherwise the stale
					// certificate is still treated as present, and the step at 106 does not
					// replace it.
					if (SSLSupportBase.RemoveEndEntityCertificate())
					{
						Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, string.Format("Removed EE certificate from the store."));
						endEntityCert = null;
					}
				}

				// Example: on a first run neither certificate is found, so the root is created
				// here, the end-entity certificate at 106, and the root's private key is stripped
				// at 127. On a later run, a keyless root with an existing end-entity certificate
				// skips both creation steps.
				if (rootCert == null || (!rootCert.HasPrivateKey && endEntityCert == null)) // rootCert exists, but has no privete key can be OK only if EE certificate exists.
				{
					// Any old root is removed before a new one is created, so the store does not
					// keep two roots with the same subject.
					SSLSupportBase.RemoveRootCertificate();
					int iRes = 0;
					if (Environment.Is64BitProcess)
					{
						iRes = CreateRootCertificate64("CN=AlraVia CCTService");
					}
					else
					{
						iRes = CreateRootCertificate("CN=AlraVia CCTService");
					}

					Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, string.Format("CreateRootCertificate returns {0}", iRes));
					// A fresh root is loaded only on success. After a failure rootCert stays null,
					// which also skips the end-entity step.
					if (iRes == 0) // success
					{
						rootCert = SSLSupportBase.LoadRootCertificate();
					}
				}

				if (rootCert != null && endEntityCert == null)
				{
					int iRes = 0;
					if (Environment.Is64BitProcess)
					{
						// The issuer name passed here matches the root's subject name, and the
						// host name and IP address are taken from the local machine.
						iRes = CreateEndEntityCertificate64("CN=127.0.0.1", "CN=AlraVia CCTService",
							SSLSupportBase.GetHostName(), SSLSupportBase.GetIPAddress());
					}
					else
					{
						iRes = CreateEndEntityCertificate("CN=127.0.0.1", "CN=AlraVia CCTService",
							SSLSupportBase.GetHostName(), SSLSupportBase.GetIPAddress());
					}

					Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, $"CreateEndEntityCertificate returns {iRes}");
					if (iRes == 0) // success
					{
						endEntityCert = SSLSupportBase.LoadEndEntityCertificate();
					}
				}

				// The private-key removal is attempted on every run where both certificates are
				// present, including runs where it was already removed.
				if (rootCert != null && endEntityCert != null)
				{
					bool bPvtKeyRemoved = SSLSupportBase.RemoveRootCertificatePrivateKey();
					Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, "Private key for the root certificate {0} removed", bPvtKeyRemoved ? "was" : "was not");
				}
			}
			catch (CryptographicException ce)
			{
				Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ce.Message);
			}

			return rootCert != null && endEntityCert != null;
		}

		/// <summary>
		/// Native registration is never called when the certificate has no hash, and false is
		/// returned instead.
		/// </summary>
		internal static bool RegisterSSLPort(ushort port, X509Certificate certificate)
		{
			 byte[] certHash = certificate.GetCertHash();
             Guid appGuid = GetAssemblyGuid();

			if (certHash == null || certHash.Length == 0)
				 return false;

			int iRes = 0;
			if (Environment.Is64BitProcess)
			{
				iRes = RegisterPort64(port, appGuid, certHash, certHash.Length);
			}
			else
			{
				iRes = RegisterPort(port, appGuid, certHash, certHash.Length);
			}


			Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, string.Format("RegisterPort returns {0}", iRes));
			// True only when the native call returns zero. The code does not interpret any other
			// value.
			return iRes == 0;
		}

		/// <summary>
		/// Uses the same zero-means-success convention as RegisterSSLPort.
		/// </summary>
		internal static bool UnRegisterSSLPort(ushort port)
		{
			int iRes = 0;
			if (Environment.Is64BitProcess)
			{
				iRes = UnRegisterPort64(port);
			}
			else
			{
				iRes = UnRegisterPort(port);
			}


			Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, $"UnRegisterPort returns {iRes}");

			return iRes == 0;
		}

		/// <summary>
		/// Expects the executing assembly to carry a GuidAttribute and uses the first one found.
		/// The returned GUID is passed with every port registration.
		/// </summary>
		private static Guid GetAssemblyGuid()
		{
			GuidAttribute guidAttribute =
				(GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0];

			return new Guid(guidAttribute.Value);
		}

		/// <summary>
		/// Removes certificates whose issuer name matches the given text, first from the Personal
		/// store and then from the Root store.
		/// </summary>
		internal static bool RemoveOldServiceCertificates()
		{
			bool bRet = false;
			try
			{
				bRet = SSLSupportBase.RemoveCertificateByIssuerName((int)StoreName.My, "CCTService");
				Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, $"Remove old Personal certificate returns {bRet}");
				// The Root store is cleaned only if the Personal removal reported success, so the
				// result is true only when both removals succeed.
				if (bRet)
				{
					bRet = SSLSupportBase.RemoveCertificateByIssuerName((int)StoreName.Root, "CCTService");
					Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, $"Remove old Root CA certificate returns {bRet}");
				}
			}
			catch (CryptographicException ce)
			{
				Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ce.Message);
			}

			// Also false when a CryptographicException interrupts either removal.
			return bRet;
		}
	}
}
