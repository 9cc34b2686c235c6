// Stand-in for the product's library BelveNex.Utilities.v11, which is not in this repository:
// a small working replacement holding only the members that the communications layer calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using BelveNex.Constructs.v11;

namespace BelveNex.Utilities.v11
{
    public static class InfoManager
    {
        /// <summary>
        ///		False: this is the Desktop edition, not BPA
        /// </summary>
        public static bool IsBPA
        {
            get { return false; }
        }

        /// <summary>
        ///		The folder of the running program
        /// </summary>
        public static string GetExePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        ///		The inner text of the first element of that name, or null when there is none
        /// </summary>
        public static string GetXmlElementValue(string xml, string elementName)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            XmlNodeList elements = document.GetElementsByTagName(elementName);
            return elements.Count > 0 ? elements[0].InnerText : null;
        }

        public static string GetUsersTempPath()
        {
            return Path.GetTempPath();
        }
    }

    public static class FileUtilities
    {
        public static string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }
    }

    public class StringManager
    {
        #region Constants

        private const string DEFAULT_PASSPHRASE = "Belvenex 2022 communications layer";
        private const int IV_LENGTH = 16;

        #endregion

        #region Public Methods

        /// <summary>
        ///		Encrypts with AES-256 under the default key; the result is base64 text
        /// </summary>
        public static string EncryptWithMostAdvanced(string text)
        {
            if (text == null)
                return null;

            using (Aes aes = CreateAes(null))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] message = new byte[IV_LENGTH + cipher.Length];
                aes.IV.CopyTo(message, 0);
                cipher.CopyTo(message, IV_LENGTH);
                return Convert.ToBase64String(message);
            }
        }

        /// <summary>
        ///		Decrypts what EncryptWithMostAdvanced made; any other text is given back as it is
        /// </summary>
        public static string DecryptWithMostAdvanced(string text)
        {
            try
            {
                return Decrypt(text, null);
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        ///		Decrypts AES-256 text under the key (null: the default key); throws on any other text
        /// </summary>
        public void DecryptBelveNexString(string text, string key, bool flag, ref string result)
        {
            result = Decrypt(text, key);
        }

        /// <summary>
        ///		Writes to the system event log and to standard error; never throws
        /// </summary>
        public static void GuardedWriteToEventLog(string source, string message, EventLogEntryType entryType)
        {
            try
            {
                EventLog.WriteEntry(source, message, entryType);
            }
            catch (Exception)
            {
            }

            try
            {
                Console.Error.WriteLine("{0} {1}: {2}", source, entryType, message);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private Methods

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? DEFAULT_PASSPHRASE));
            return aes;
        }

        private static string Decrypt(string text, string key)
        {
            byte[] message = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                byte[] iv = new byte[IV_LENGTH];
                Array.Copy(message, iv, IV_LENGTH);
                aes.IV = iv;
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(message, IV_LENGTH, message.Length - IV_LENGTH);
                return Encoding.UTF8.GetString(plain);
            }
        }

        #endregion
    }

    public static class ExceptionManager
    {
        /// <summary>
        ///		Logs the exception as an error
        /// </summary>
        public static void HandleException(string source, Exception exception)
        {
            StringManager.GuardedWriteToEventLog(source, exception.ToString(), EventLogEntryType.Error);
        }
    }

    public static class TransportHelper
    {
        /// <summary>
        ///		Encrypts (true) or decrypts (false) the secret of the task service preferences
        /// </summary>
        public static void SecureAgentPropertiesContruct(AgentPropertiesConstruct properties, bool encrypt)
        {
            if (properties == null)
                return;

            if (encrypt)
                properties.DefaultUserPassword = StringManager.EncryptWithMostAdvanced(properties.DefaultUserPassword);
            else
                properties.DefaultUserPassword = StringManager.DecryptWithMostAdvanced(properties.DefaultUserPassword);
        }
    }
}
