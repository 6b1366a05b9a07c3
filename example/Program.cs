/*
 * Acts as the MailApp host and keeps its license code in license.txt through LicenseHelper's load
 * and save events. It prints this machine's code and decodes it back, then asks for a license code
 * for the decoded domain and SID. If an argument is given it saves that argument as the license
 * code, and finally it shows the stored license or why it was rejected.
 */
using System;
using System.IO;

namespace SELDEREL.License.Example
{
    /// <summary>
    /// 扮演宿主产品(MailApp)：授权码保存在工作目录下的 license.txt
    /// </summary>
    public static class Program
    {
        private const string LicenseFile = "license.txt";

        public static void Main(string[] args)
        {
            LicenseHelper.CurrentProductInfo = ProductInfoList.MailApp;
            // A missing file gives an empty string, so ReadAllText never throws on first run.
            LicenseHelper.GetLicenseCodeFromDBEvent += () => File.Exists(LicenseFile) ? File.ReadAllText(LicenseFile) : string.Empty;
            // WriteAllText replaces any earlier code in the file.
            LicenseHelper.SaveLicenseCodeInDBEvent += licenseCodeString => File.WriteAllText(LicenseFile, licenseCodeString);

            Console.WriteLine("Domain info: " + LicenseHelper.GetCurrentDomainInfo());
            MachineCode machineCode = LicenseHelper.GenerateMailAppMachineCode();
            Console.WriteLine("Machine code: " + machineCode.MachineSignatureCode);
            MachineCode decrypted = LicenseHelper.DecryptMailAppMachineCode(machineCode.MachineSignatureCode);
            Console.WriteLine("Read back: " + decrypted.MachineDomain + " | " + decrypted.ComputerSid + " | " + decrypted.ProductCode);

            try
            {
                // The tests show this call can throw for accounts other than the issuer, so the
                // refusal is caught and printed instead of ending the run.
                Console.WriteLine("License code: " + LicenseHelper.GenerateMailAppLicenseCode(decrypted.MachineDomain, decrypted.ComputerSid, "10", "*"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("License code refused: " + ex.Message);
            }

            if (args.Length > 0)
            {
                try
                {
                    // A rejected code throws before the save event runs, so license.txt keeps its
                    // earlier content.
                    LicenseHelper.SaveCurrentMachineLicenseCode(args[0]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Save refused: " + ex.Message);
                }
            }

            LicenseCode current = LicenseHelper.GetCurrentMachineLicenseCode();
            // A non-empty ErrorMessage means the loaded code was not accepted, so the limit and
            // expiry are shown only for an accepted code.
            if (!string.IsNullOrEmpty(current.ErrorMessage))
            {
                Console.WriteLine("Current license: " + current.ErrorMessage);
            }
            else
            {
                Console.WriteLine("Current license: limit " + current.LimitCount + ", expires " + current.ExpireDateTime);
            }
        }
    }
}
