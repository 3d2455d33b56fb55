/*
 * Provides SHA-1 hex hashing and stores named string or boolean settings in a small XML file.
 * WriteUserSetting reads the current file if it parses, replaces the named element under the root,
 * writes the whole document to a temporary file and then moves it over the original; the boolean
 * variant only maps true and false to "1" and "0" before delegating.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using DentalConfig;

namespace Welnodor.WebPortalClient.Internal
{
    /// <summary>
    /// A collection of utility and extension methods to work with many different .NET types in a fluent way
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Computes the SHA-1 hash for the given string
        /// </summary>
        /// <param name="content">Content to hash</param>
        /// <returns>SHA-1 content hash in hex string format</returns>
        public static string SHA1Hex(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return "";
            }

            var hashHex = "";
            using (var sha1 = SHA1.Create())
            {
                // The UTF-8 bytes hash to 20 bytes, which gives a 40-character lowercase hex
                // string.
                hashHex = ByteArrayToHexString(sha1.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }

            return hashHex;
        }

        /// <summary>
        /// Converts the informed byte array to a human-readable hexadecimal string
        /// </summary>
        /// <param name="array">Byte array</param>
        /// <returns>Byte array represented as a hex string</returns>
        public static string ByteArrayToHexString(byte[] array)
        {
            if (array == null || array.Length == 0)
            {
                return "";
            }

            // Each byte takes exactly two characters, so capacity is twice the length; for
            // example, bytes 0x0A and 0xFF produce "0aff" because x2 pads with a zero and uses
            // lowercase.
            var sb = new StringBuilder(array.Length * 2);
            for (var i = 0; i < array.Length; ++i)
            {
                sb.AppendFormat("{0:x2}", array[i]);
            }

            return sb.ToString();
        }

        public static void WriteUserSettingAsBoolean(string settingsProviderName, string settingsFilePath, string settingsDirectory, string settingName, bool value)
        {
            if (value)
            {
                WriteUserSetting(settingsProviderName, settingsFilePath, settingsDirectory, settingName, "1");
            }
            else
            {
                WriteUserSetting(settingsProviderName, settingsFilePath, settingsDirectory, settingName, "0");
            }
        }

        public static void WriteUserSetting(string settingsProviderName, string settingsFilePath, string settingsDirectory, string settingName, string value)
        {
            if (string.IsNullOrEmpty(settingName))
            {
                throw new ArgumentNullException("settingName");
            }

            if (string.IsNullOrEmpty(settingsProviderName))
            {
                throw new ArgumentNullException("settingsProviderName");
            }

            if (string.IsNullOrEmpty(settingsFilePath))
            {
                throw new ArgumentNullException("settingsFilePath");
            }

            if (string.IsNullOrEmpty(settingsDirectory))
            {
                throw new ArgumentNullException("settingsDirectory");
            }

            // Null, empty and whitespace-only values are all stored as an empty element.
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "";
            }

            var m_settingsDocument = new XmlDocument();
            XmlElement root = null;

            if (File.Exists(settingsFilePath))
            {
                using (var fs = File.OpenRead(settingsFilePath))
                {
                    // A file that fails to parse leaves root null, so a fresh document replaces
                    // its content entirely and any other settings in it are lost on write.
                    try
                    {
                        m_settingsDocument.Load(fs);
                        root = m_settingsDocument.DocumentElement;
                    }
                    catch (Exception)
                    {
                        // Default values will be written
                    }
                }
            }

            // The root of a new document takes the provider name; an existing root is kept
            // whatever its name.
            if (root == null)
            {
                m_settingsDocument = new XmlDocument();
                var declarationNode = m_settingsDocument.CreateXmlDeclaration("1.0", null, null);
                m_settingsDocument.AppendChild(declarationNode);
                root = m_settingsDocument.CreateElement(settingsProviderName);
                m_settingsDocument.AppendChild(root);
            }

            // GetElementsByTagName matches at any depth, but RemoveChild on root throws for nodes
            // that are not its direct children, and the catch lets those stay.
            var settingElements = root.GetElementsByTagName(settingName);
            for (var i = 0; i < settingElements.Count; ++i)
            {
                try
                {
                    root.RemoveChild(settingElements[i]);
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            // The new element is appended last, so the changed setting moves to the end of the
            // root.
            var settingElement = m_settingsDocument.CreateElement(settingName);
            settingElement.InnerText = value;

            root.AppendChild(settingElement);

            var tmpPath = settingsFilePath + ".new.xml";
            try
            {
                if (!Directory.Exists(settingsDirectory))
                {
                    Directory.CreateDirectory(settingsDirectory);
                }

                // A leftover temporary file is deleted first because File.OpenWrite does not
                // truncate, and older, longer content would otherwise remain after the new XML.
                try
                {
                    if (File.Exists(tmpPath))
                    {
                        File.Delete(tmpPath);
                    }
                }
                catch (Exception)
                {
                }

                using (var fs = File.OpenWrite(tmpPath))
                {
                    var xmlWriterSettings = new XmlWriterSettings();
                    xmlWriterSettings.Indent = true;

                    using (var writer = XmlWriter.Create(fs, xmlWriterSettings))
                    {
                        m_settingsDocument.WriteTo(writer);
                    }
                }

                // File.Move fails if the target exists, so the original is deleted just before the
                // move; between these two steps no settings file exists on disk.
                if (File.Exists(settingsFilePath))
                {
                    File.Delete(settingsFilePath);
                }

                File.Move(tmpPath, settingsFilePath);
            }
            catch (Exception e)
            {
                // Write failures go to ErrorReporting and are not thrown, so the caller cannot
                // tell whether the setting was saved.
                ErrorReporting.HandleException(e);
            }
            finally
            {
                // Removes the temporary file if the move did not happen.
                try
                {
                    if (File.Exists(tmpPath))
                    {
                        File.Delete(tmpPath);
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }
    }
}
