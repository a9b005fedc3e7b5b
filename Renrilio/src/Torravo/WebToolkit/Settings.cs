/*
 * Stores string settings per application and per user in one XML file. The license key,
 * application name and user SID appear there only as Common.GetSHA256Hash values, and keys and
 * values appear as Base64 of their UTF-8 bytes. Both public methods read and schema-validate the
 * file, upgrade older layouts by moving application data under a user element, and then find the
 * application_setting/user node by its hashed attributes. TryGetApplicationSetting only reads and
 * turns every failure into null. SetApplicationSetting creates missing nodes and writes the whole
 * document back under a static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// Helper class for application settings.
    /// </summary>
    public class Settings
    {
        #region Public functions

        /// <summary>
        /// Get a setting from a given application.
        /// </summary>
        /// <param name="licenseKey">License key for the application.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="userSid">Sid of the current user.</param>
        /// <param name="key">Key to look for.</param>
        /// <returns>The value of the setting.</returns>
        public static string TryGetApplicationSetting(string licenseKey, string applicationName, string userSid, string key)
        {
            // Null is returned for null input, a missing node or key, or any exception; exceptions
            // are traced, not rethrown.
            string result = null;
            try
            {
                if (licenseKey == null || applicationName == null || userSid == null || key == null)
                {
                    return null;
                }

                XmlDocument settingsDoc = ReadSettingsFile();
                // The upgrade changes only the in-memory copy, because nothing is saved on this
                // read path.
                ConvertIfNeeded(settingsDoc, userSid);
                XmlNode appNode = GetApplicationSettingsNode(settingsDoc, licenseKey, applicationName, userSid);
                if (appNode != null)
                {
                    // Base64 contains no quote characters, so any key fits the single-quoted XPath
                    // literal. For example, key "a" (byte 0x61) becomes data[@key='YQ=='].
                    XmlNode dataNode = appNode.SelectSingleNode(string.Format("data[@key='{0}']", Convert.ToBase64String(Encoding.UTF8.GetBytes(key))));
                    if (dataNode != null)
                    {
                        result = Encoding.UTF8.GetString(Convert.FromBase64String(dataNode.Attributes["value"].Value));
                    }
                }
            }
            catch (Exception ex)
            {
                WebToolkit.WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Set a setting for a given application. Existing setting will be replaced.
        /// </summary>
        /// <param name="licenseKey">License key for the application.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="userSid">Sid of the current user.</param>
        /// <param name="key">Key to set.</param>
        /// <param name="value">Value to set.</param>
        public static void SetApplicationSetting(string licenseKey, string applicationName, string userSid, string key, string value)
        {
            if (licenseKey == null || applicationName == null || userSid == null || key == null || value == null)
            {
                return;
            }

            XmlNode node = null;
            XmlDocument settingsDoc = null;
            // The file is read, changed in memory and saved under one lock, so concurrent setters
            // cannot overwrite each other.
            lock (fileLock)
            {
                // A thread may re-enter a lock it already holds, so the nested locks in
                // ReadSettingsFile and SaveSettingsFile do not block while this lock is held.
                settingsDoc = ReadSettingsFile();
                ConvertIfNeeded(settingsDoc, userSid);
                node = GetApplicationSettingsNode(settingsDoc, licenseKey, applicationName, userSid);
                // Missing levels are built top-down: first the application element if it is
                // absent, then a user element under it. After each step the node is looked up
                // again with the same hashed XPath, so the next step works on the element that is
                // actually in the document.
                if (node == null)
                {
                    // user setting was null so create a new one
                    node = GetApplicationSettingsNode(settingsDoc, licenseKey, applicationName);
                    if (node == null)
                    {
                        // application setting was null so create a new one
                        XmlElement appElement = settingsDoc.CreateElement("application_setting");
                        appElement.SetAttribute("license", Common.GetSHA256Hash(Encoding.UTF8.GetBytes(licenseKey)));
                        appElement.SetAttribute("name", Common.GetSHA256Hash(Encoding.UTF8.GetBytes(applicationName)));
                        settingsDoc.DocumentElement.AppendChild(appElement);
                        node = GetApplicationSettingsNode(settingsDoc, licenseKey, applicationName);
                    }

                    XmlElement userElement = settingsDoc.CreateElement("user");
                    userElement.SetAttribute("key", Common.GetSHA256Hash(Encoding.UTF8.GetBytes(userSid)));
                    node.AppendChild(userElement);
                    node = GetApplicationSettingsNode(settingsDoc, licenseKey, applicationName, userSid);
                }

                XmlNode dataNode = node.SelectSingleNode(string.Format("data[@key='{0}']", Convert.ToBase64String(Encoding.UTF8.GetBytes(key))));
                if (dataNode == null)
                {
                    dataNode = settingsDoc.CreateNode("element", "data", string.Empty);
                    node.AppendChild(dataNode);
                }

                // XmlAttributeCollection.Append replaces an attribute that has the same name. An
                // existing data node therefore has its key and value overwritten, while a new node
                // gets both for the first time.
                XmlAttribute attribute = settingsDoc.CreateAttribute("key");
                attribute.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
                dataNode.Attributes.Append(attribute);

                attribute = settingsDoc.CreateAttribute("value");
                attribute.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                dataNode.Attributes.Append(attribute);

                // The whole document is written back, so any conversion done by ConvertIfNeeded is
                // persisted here as well. Exceptions from reading or saving are not caught in this
                // method.
                SaveSettingsFile(settingsDoc);
            }
        }
        #endregion

        #region Read/write file functions


        /// <summary>
        /// Shared by every read and save within this process; a lock does not coordinate with other
        /// processes.
        /// </summary>
        private static object fileLock = new object();
        private static XmlDocument ReadSettingsFile()
        {
            XmlDocument xmlDocument = null;
            string xmlFileName = Common.GetSettingsFile();
            // A missing, schema-invalid or malformed file yields a fresh empty document instead of
            // an error. Other exceptions, such as access failures, propagate to the caller.
            if (File.Exists(xmlFileName))
            {
                // The schema comes from a resource embedded in this assembly. DTD processing is
                // prohibited and no XmlResolver is set, so the reader resolves no external
                // references while validating.
                using (Stream schemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Renrilio.Torravo.WebToolkit.Assets.setting.xsd"))
                {
                    XmlSchema schema = XmlSchema.Read(schemaStream, null);
                    XmlReaderSettings xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    xmlSettings.ValidationType = ValidationType.Schema;
                    xmlSettings.Schemas.Add(schema);
                    try
                    {
                        lock (fileLock)
                        {
                            using (XmlReader reader = XmlReader.Create(xmlFileName, xmlSettings))
                            {
                                xmlDocument = new XmlDocument();
                                xmlDocument.Load(reader);
                            }
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        xmlDocument = CreateEmptyXmlDocumentSettings();
                    }
                    catch (XmlSchemaValidationException)
                    {
                        xmlDocument = CreateEmptyXmlDocumentSettings();
                    }
                    catch (XmlException)
                    {
                        xmlDocument = CreateEmptyXmlDocumentSettings();
                    }
                }
            }
            else
            {
                xmlDocument = CreateEmptyXmlDocumentSettings();
            }
            return xmlDocument;
        }

        private static void ConvertIfNeeded(XmlDocument doc, string userSid)
        {

            XmlNode xmlConfigVersion = doc.SelectSingleNode("//toolkitversion");
            Version newVersion = new Version("16.6.0.0");
            Version fileVersion = new Version(xmlConfigVersion.InnerText);

            if (fileVersion < newVersion)
            {
                XmlNodeList nodeApplications = doc.SelectNodes("//web_toolkit_settings/application_setting");
                foreach (XmlNode nodeApp in nodeApplications)
                {
                    // The children are copied to a list first. AppendChild moves each node out of
                    // nodeApp, which would otherwise change the live ChildNodes collection while
                    // it is being iterated.
                    List<XmlNode> childNodes = nodeApp.ChildNodes.Cast<XmlNode>().ToList();
                    XmlElement nodeUser = doc.CreateElement("user");
                    nodeUser.SetAttribute("key", Common.GetSHA256Hash(Encoding.UTF8.GetBytes(userSid)));

                    foreach (XmlNode node in childNodes)
                    {
                        nodeUser.AppendChild(node);
                    }

                    nodeApp.AppendChild(nodeUser);
                }

                xmlConfigVersion.InnerText = newVersion.ToString();
            }
        }

        /// <summary>
        /// Builds the minimal document: a web_toolkit_settings root that holds only toolkitversion,
        /// taken from Common.ToolkitVersion.
        /// </summary>
        private static XmlDocument CreateEmptyXmlDocumentSettings()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement element;
            XmlElement webToolkitSettingsElement = doc.CreateElement("web_toolkit_settings");
            doc.AppendChild(webToolkitSettingsElement);
            element = doc.CreateElement("toolkitversion");
            element.InnerText = Common.ToolkitVersion.ToString();
            webToolkitSettingsElement.AppendChild(element);
            return doc;
        }

        private static void SaveSettingsFile(XmlDocument doc)
        {
            lock (fileLock)
            {
                doc.Save(Common.GetSettingsFile());
            }
        }

        #endregion

        #region private functions

        /// <summary>
        /// Hashes its inputs exactly as SetApplicationSetting does when it creates elements, so the
        /// XPath compares hash values. With no userSid, or an empty one, the application_setting
        /// element itself is returned; otherwise its matching user child is returned. Null means no
        /// match.
        /// </summary>
        private static XmlNode GetApplicationSettingsNode(XmlDocument doc, string licenseKey, string applicationName, string userSid = "")
        {
            string license = Common.GetSHA256Hash(Encoding.UTF8.GetBytes(licenseKey));
            string name = Common.GetSHA256Hash(Encoding.UTF8.GetBytes(applicationName));
            string xpathString = string.Format("//application_setting[@license='{0}' and @name='{1}']", license, name);
            if (!string.IsNullOrEmpty(userSid))
            {
                string sid = Common.GetSHA256Hash(Encoding.UTF8.GetBytes(userSid));
                xpathString = string.Format("//application_setting[@license='{0}' and @name='{1}']/user[@key='{2}']", license, name, sid);
            }

            return doc.SelectSingleNode(xpathString);
        }

        #endregion
    }
}
