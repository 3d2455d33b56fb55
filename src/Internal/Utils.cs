using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using DentalConfig;

namespace Welnodor.WebPortalClient.Internal
{
    internal static class Utils
    {
        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise the result is 40 lowercase
        /// hex characters, hashed from the UTF-8 bytes.
        /// </summary>
        public static String SHA1Hex(this String content)
        {
            if (String.IsNullOrEmpty(content))
            {
                return "";
            }

            using (HashAlgorithm sha1 = SHA1.Create())
            {
                return ByteArrayToHexString(sha1.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, e.g. {0x0A, 0xFF} gives "0aff". Null or
        /// empty input gives "".
        /// </summary>
        public static String ByteArrayToHexString(Byte[] array)
        {
            if (array == null || array.Length == 0)
            {
                return "";
            }

            var sb = new StringBuilder(array.Length * 2);

            for (int iIndex = 0; iIndex < array.Length; iIndex++)
            {
                // x2 pads single-digit values with a leading zero, so the output length is always
                // twice the array length.
                sb.AppendFormat("{0:x2}", array[iIndex]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Save a boolean value as a setting in the user provided settings file. This behaviour is used in .NET version 4.5.1 and before for user settings
        /// and makes the settings file way more robust in case different users access the same workstation on the same time.
        /// This is a temp workaround and one way to solve the issue is to load always the actual properties from file for every single change and read,
        /// or better use one detected single persist target for the settings.
        /// </summary>
        /// <param name="settingsProviderName">Name of the settings provider (you may want to set the username)</param>
        /// <param name="settingsFilePath">Path and name of the settings file</param>
        /// <param name="settingsDirectory">Path of the settings directory</param>
        /// <param name="settingName">The setting name</param>
        /// <param name="value">The boolean value</param>
        public static void WriteUserSettingAsBoolean(String settingsProviderName, String settingsFilePath,
            String settingsDirectory, String settingName, Boolean value)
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

        /// <summary>
        /// Save a setting with the value as string in the user provided settings file. This behaviour is used in .NET version 4.5.1 and before for user settings
        /// and makes the settings file way more robust in case different users access the same workstation on the same time.
        /// This is a temp workaround and one way to solve the issue is to load always the actual properties from file for every single change and read,
        /// or better use one detected single persist target for the settings.
        /// </summary>
        /// <param name="settingsProviderName">Name of the settings provider (you may want to set the username)</param>
        /// <param name="settingsFilePath">Path and name of the settings file</param>
        /// <param name="settingsDirectory">Path of the settings directory</param>
        /// <param name="settingName">The setting name</param>
        /// <param name="value">The value (empty for no value)</param>
        public static void WriteUserSetting(String settingsProviderName, String settingsFilePath,
            String settingsDirectory, String settingName, String value)
        {
            // The names and paths are checked in this order, so the first empty argument decides
            // which parameter name is reported.
            if (String.IsNullOrEmpty(settingName))
            {
                throw new ArgumentNullException("settingName");
            }

            if (String.IsNullOrEmpty(settingsProviderName))
            {
                throw new ArgumentNullException("settingsProviderName");
            }

            if (String.IsNullOrEmpty(settingsFilePath))
            {
                throw new ArgumentNullException("settingsFilePath");
            }

            if (String.IsNullOrEmpty(settingsDirectory))
            {
                throw new ArgumentNullException("settingsDirectory");
            }

            // Whitespace-only values are stored as an empty element rather than kept as written.
            if (String.IsNullOrWhiteSpace(value))
            {
                value = "";
            }

            var newSettings = new XmlDocument();
            XmlElement root = null;

            // The read stream is disposed before the file is deleted and replaced below.
            if (File.Exists(settingsFilePath))
            {
                using (var fileStream = File.OpenRead(settingsFilePath))
                {
                    try
                    {
                        newSettings.Load(fileStream);
                        root = newSettings.DocumentElement;
                    }
                    catch (Exception)
                    {
                        // silently ignore non valid existing file and write a completely new one
                    }
                }
            }

            // Also reached when the file is missing or unreadable. The new root element is named
            // after settingsProviderName, so that value must be a valid XML name or CreateElement
            // throws.
            if (root == null)
            {
                // Add the xml version
                newSettings = new XmlDocument();
                var xmlDec = newSettings.CreateXmlDeclaration("1.0", null, null);
                newSettings.AppendChild(xmlDec);

                // Add the root element
                root = newSettings.CreateElement(settingsProviderName);
                newSettings.AppendChild(root);
            }

            // remove existing nodes
            var settings = root.GetElementsByTagName(settingName);
            for (var i = 0; i < settings.Count; ++i)
            {
                try
                {
                    root.RemoveChild(settings[i]);
                }
                catch (Exception)
                {
                    /* silently ignore errors here */
                }
            }

            // Add the node under the parent element
            XmlElement valueNode = newSettings.CreateElement(settingName);
            // Only the last written value survives. Earlier elements with this name are removed
            // before this one is appended.
            valueNode.InnerText = value;
            root.AppendChild(valueNode);

            // The full document is written to a side file first, so the real settings file is only
            // deleted after the new content is complete on disk.
            var newFile = settingsFilePath + ".new.xml";
            try
            {
                // save new settings file
                if (!Directory.Exists(settingsDirectory))
                {
                    Directory.CreateDirectory(settingsDirectory);
                }

                try
                {
                    // File.OpenWrite does not truncate. A leftover, longer side file would
                    // otherwise keep stale bytes after the new XML.
                    if (File.Exists(newFile))
                    {
                        File.Delete(newFile);
                    }
                }
                catch (Exception)
                {
                    // silently ignore, we just use using and throw away the file here anyway
                }

                using (var theFile = File.OpenWrite(newFile))
                {
                    var settingsWriterNew = new XmlWriterSettings();
                    settingsWriterNew.Indent = true;
                    using (var writerNew = XmlWriter.Create(theFile, settingsWriterNew))
                    {
                        newSettings.WriteTo(writerNew);
                    }
                }

                // delete old settings file if any
                if (File.Exists(settingsFilePath))
                {
                    // File.Move throws if the target exists, so the old file has to be removed
                    // first.
                    File.Delete(settingsFilePath);
                }

                // replace the new file
                File.Move(newFile, settingsFilePath);
            }
            catch (Exception ex)
            {
                // Write failures are reported here and never reach the caller. The old settings
                // file may already be gone at this point.
                ErrorReporting.HandleException(ex);
            }
            finally
            {
                // clean temp files if any
                try
                {
                    // Runs after both success and failure. After a successful move the side file
                    // no longer exists.
                    if (File.Exists(newFile))
                    {
                        File.Delete(newFile);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
