/*
 * Finds and removes certificates in the local machine's Root and personal (My) stores: a root
 * certificate named by RootSubjectName, the end-entity certificates it issued, and certificates
 * from the older CCTService issuer. It also reports the host name and a local IPv4 address. Every
 * store method opens its own X509Store and closes it in a finally block, so no handle is shared
 * and no call order is needed. Most matching is by exact string equality with the "CN=" constants;
 * the Find calls instead use the platform's name search with validOnly set to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom.Compiler;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.NetworkInformation;

namespace Renrilio.Torravo.WebCaptureInterfaces
{
    public static class SSLSupportBase
    {
        /// <summary>
        /// The CN-prefixed forms are what the load and remove methods compare against Issuer
        /// strings with exact equality, so an issuer carrying any extra name fields does not match.
        /// </summary>
        public const string EESubjectName = "127.0.0.1";
        public const string CanonicalEESubjectName = "CN=" + EESubjectName;
        public const string RootSubjectName = "AlraVia CCTService";
        public const string CanonicalRootSubjectName = "CN=" + RootSubjectName;

        public const string OldIssuerName = "CCTService";
        public const string OldCNIssuerName = "CN=" + OldIssuerName;

        public static X509Certificate2 LoadRootCertificate()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadOnly);
                // Matches on the issuer, not the subject. It returns the first certificate in
                // store order whose issuer name is exactly the canonical root name, or null when
                // none matches.
                return store.Certificates.Cast<X509Certificate2>().Where(cert => cert.IssuerName.Name == CanonicalRootSubjectName).FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        public static X509Certificate2 LoadEndEntityCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadOnly);
                var enumerator = store.Certificates.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    var certificate = enumerator.Current;
                    // A certificate issued by the root but imported without its private key is
                    // skipped. The first match in enumeration order wins, and null is returned
                    // when nothing matches.
                    if (certificate.HasPrivateKey && certificate.Issuer == CanonicalRootSubjectName)
                    {
                        return certificate;
                    }
                }
            }
            finally
            {
                store.Close();
            }

            return null;
        }

        public static bool RemoveRootCertificate()
        {
            bool ret = false;

            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadWrite);
                // With validOnly true, Find returns only certificates that pass validation, so an
                // expired or otherwise invalid root with this subject stays in the store.
                var enumerator = store.Certificates.Find(X509FindType.FindBySubjectName, RootSubjectName, true).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var certificate = enumerator.Current;
                    store.Remove(certificate);
                    // ret becomes true once any certificate is removed; false means nothing
                    // matched.
                    ret = true;
                }
            }
            finally
            {
                store.Close();
            }

            return ret;
        }

        public static bool RemoveEndEntityCertificate()
        {
            bool ret = false;

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                var enumerator = store.Certificates.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    var certificate = enumerator.Current;
                    // Unlike LoadEndEntityCertificate, there is no private-key check here, so
                    // every certificate in My with this exact issuer is removed.
                    if (certificate.Issuer == CanonicalRootSubjectName)
                    {
                        store.Remove(certificate);
                        ret = true;
                    }
                }
            }
            finally
            {
                store.Close();
            }

            return ret;
        }


        /// <summary>
        /// storeName is cast directly to StoreName, so callers pass a value of that enum, for
        /// example (int)StoreName.Root.
        /// </summary>
        public static bool RemoveCertificateByIssuerName(int storeName, string name)
        {
            bool ret = true;

            var store = new X509Store((StoreName)storeName, StoreLocation.LocalMachine);
            
            try
            {
                store.Open(OpenFlags.ReadWrite);

                var enumerator = store.Certificates.Find(X509FindType.FindByIssuerName, name, true).GetEnumerator();

                while (enumerator.MoveNext())
                {
                    var certificate = enumerator.Current;
                    // The loop removes only certificates whose Issuer equals OldCNIssuerName
                    // exactly, whatever name was used in Find, so other certificates found by that
                    // name stay.
                    if (certificate.Issuer == OldCNIssuerName)
                    {
                        store.Remove(certificate);
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                // Only a SecurityException makes the result false. The method returns true
                // whenever the store opened, even if nothing was removed, and any other exception
                // propagates after the store is closed.
                ret = false;
            }
            finally
            {
                store.Close();
            }

            return ret;
        }

        public static bool RemoveRootCertificatePrivateKey()
        {
            var ret = false;
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadWrite);
                var enumerator = store.Certificates.Find(X509FindType.FindBySubjectName, RootSubjectName, true).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var certificate = enumerator.Current;

                    if (certificate.HasPrivateKey)
                    {
                        store.Remove(certificate);
                        // Export with X509ContentType.Cert writes only the public certificate, so
                        // the re-added copy keeps the same certificate without its private key.
                        store.Add(new X509Certificate2(certificate.Export(X509ContentType.Cert)));
                        ret = true;
                    }
                }
            }
            finally
            {
                store.Close();
            }

            return ret;
        }
        
        public static X509Certificate2 LoadOldRootCertificate()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().Where(cert => cert.IssuerName.Name == OldCNIssuerName).FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        public static string GetHostName()
        {
            return Environment.MachineName;
        }

        public static String GetIPAddress()
        {
            var ipForCertificate = new List<String>();

            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces of Ethernet type that are up count, so wireless and loopback
                // interfaces are skipped.
                if (item.NetworkInterfaceType == NetworkInterfaceType.Ethernet && item.OperationalStatus == OperationalStatus.Up)
                {
                    // Descriptions are lowered before matching, so "VMware" or "Bluetooth" in any
                    // letter case excludes the adapter.
                    if (!item.Description.ToLower().Contains("vmware") &&
                        !item.Description.ToLower().Contains("vmnet") &&
                        !item.Description.ToLower().Contains("bluetooth"))
                    {
                        foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                        {
                            // Only IPv4 (InterNetwork) addresses are collected; IPv6 addresses on
                            // the same adapter are ignored.
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                ipForCertificate.Add(ip.Address.ToString());
                            }
                        }
                    }
                }
            }
            // The first address in interface enumeration order is returned; with no qualifying
            // adapter, the result is String.Empty rather than null.
            if (ipForCertificate.Count > 0)
            {
                return ipForCertificate.FirstOrDefault();
            }

            return String.Empty;
        }

    }
}
