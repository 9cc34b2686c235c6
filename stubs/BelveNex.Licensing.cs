// Stand-in for the product's licensing component (BelveNex.Licensing) and its licence server,
// which are not in this repository: no licence key is installed, and the licence server
// refuses every request.
using System;
using System.Security.Cryptography;
using System.Text;
using BelveNex.Constructs.v11.Licensing;

namespace BelveNex.Licensing
{
    public class LicensingManagerCOMWrapper
    {
        /// <summary>
        ///		Reports the installed licence key: none is valid
        /// </summary>
        public void GetLicenseKeyInfo(out LicenseKeyInfo keyInfo)
        {
            keyInfo = new LicenseKeyInfo
            {
                IsKeyValid = false,
                OEM = 0,
                ExpirationDate = DateTime.MinValue,
                HardwareID = GetHardwareID()
            };
        }

        /// <summary>
        ///		Asks the licence server for a trial key: it always refuses
        /// </summary>
        public string RequestTrialLicenseKey(string hardwareID)
        {
            throw new InvalidOperationException(string.Format("The licence server refused a trial licence key for hardware {0}.", hardwareID));
        }

        private static string GetHardwareID()
        {
            string machine = string.Format("{0}|{1}|{2}", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine)), 0, 8).Replace("-", string.Empty);
        }
    }
}
