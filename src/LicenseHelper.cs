/*
 * Issues and checks product licenses bound to a machine. A machine code is built from the domain
 * name (or, off-domain, the computer's account-domain SID), the SID and a product name, and a
 * license code adds a client limit and an expiry to those fields. Each code is the `|`-joined
 * text, RSA-encrypted, Base64-encoded, then Rijndael-encrypted under a key taken from the
 * product's ProductSeed attribute and Base64-encoded again. Decoding reverses those steps. The
 * host application supplies the stored code, the save target and an optional feature string
 * through the static events, and sets CurrentProductInfo, which every check compares against.
 */
using System;
using System.Collections.Generic;

namespace SELDEREL.License
{
    /// <summary>
    /// Static entry point holding all shared state: the two key strings, the current product, three
    /// host events and the last machine-code plaintext.
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// RSA key in XML form, used by FromXmlString for every encryption step when a machine or
        /// license code is produced.
        /// </summary>
        private const string RSAPublicKey = "<RSAKeyValue><Modulus>hzP4VZIfgmDgoslVj+TaCtz2KDpDGza5lpr1NV85nQJOcKrb67khC7JoThpGjfxuKZ7QlYBcCNgIT3OQFKGojq5selFDFlDWnOUMCRmbtXL5rpZALcR1tpAlMA6GBxGTtTKtkGsPXgGm8yvNrN7IeNNxhOM4Z89uZNY6lLOh5Vs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Full RSA key in XML form, used only by the decrypt paths, which reverse the public-key
        /// encryption done by the generators.
        /// </summary>
        private const string RSAPrivateKey = "<RSAKeyValue><Modulus>hzP4VZIfgmDgoslVj+TaCtz2KDpDGza5lpr1NV85nQJOcKrb67khC7JoThpGjfxuKZ7QlYBcCNgIT3OQFKGojq5selFDFlDWnOUMCRmbtXL5rpZALcR1tpAlMA6GBxGTtTKtkGsPXgGm8yvNrN7IeNNxhOM4Z89uZNY6lLOh5Vs=</Modulus><Exponent>AQAB</Exponent><P>72MJGoH/mK0XEq0Ri29vyIKYgjwcThuEc6xICu62e8Yn+VZnEzOK7njTRyPaq19XlQxednelYkI6zGOAVfCzBQ==</P><Q>kJX/INgmd0nXy4MS9I6jBF75NH8Gi4ruyJAUAKLMjrhgY2+apIdVnZLfLDkMh/AMP44f79cw79yj1pPsa2hk3w==</Q><DP>rl9bcD2laxcaKXZ7wy+nI01Nvf//Nj4BGykxSRVdQ4ex8oOnjWsMFm1YqQdK724BpAZggLbid1J69gq8nt036Q==</DP><DQ>FfVBvto01U74n+azHUMATOyjii50bwLVis4ey43t5QrpUJClerE29mxUymGLnqV9JrXN8d3Lh9IJa9AhSpqbHw==</DQ><InverseQ>kf/zu0oju06N8ge1GrfgdF6X4J/2H+crZrGmNuJjLcuG7kCmq2uYW74Yr7fMZAiWRJ1q0tD9htSh3lI6SwmFdA==</InverseQ><D>Dk8ZwTSt0Qafv5q/S3NVAEFSa/9+iqrICYBs4zEoz80msBXlIJV/QdWn5Fwzi2Nj5VPBj5D+LJFwj7gTT5usUwTPgwt+k67J/YkMTK1VWZlqg+PEGNuxA9cllQqbBj4Zp50b3KZuErkXrUnX5ZO4RNiTuUQPFC7G89UJDnk960E=</D></RSAKeyValue>";
        /// <summary>
        /// Read by GetCurrentMachineLicenseCode and SaveCurrentMachineLicenseCode, which compare
        /// its ToString() with the product name inside a decoded code. Because the type is an enum,
        /// reading it before it is set yields the first declared member, not null.
        /// </summary>
        public static ProductInfoList CurrentProductInfo { get; set; }

        /// <summary>
        /// Optional host hook. When it has a subscriber, GetCurrentMachineLicenseCode skips the
        /// local domain check and instead compares the code's lowercased domain field with the
        /// string this handler returns.
        /// </summary>
        public delegate string LoadExternalLicenseFeatureHandler();
        public static event LoadExternalLicenseFeatureHandler LoadExternalLicenseFeatureEvent;
        
        /// <summary>
        /// Sole source of the stored license text for GetCurrentMachineLicenseCode. With no
        /// subscriber, or an empty result, the current license is reported as invalid.
        /// </summary>
        public delegate string GetLicenseCodeFromDBHandler();
        public static event GetLicenseCodeFromDBHandler GetLicenseCodeFromDBEvent;

        /// <summary>
        /// Raised by SaveCurrentMachineLicenseCode only after the code has passed its checks. With
        /// no subscriber the save silently does nothing.
        /// </summary>
        public delegate void SaveLicenseCodeInDBHandler(string licnseCodeString);
        public static event SaveLicenseCodeInDBHandler SaveLicenseCodeInDBEvent;

        /// <summary>
        /// Holds the plaintext of the most recent GenerateMachineCode call. Each call overwrites it
        /// and then encrypts it, so every run replaces the initial value.
        /// </summary>
        private static string SignatureCode = "domain|computersid|productId";
        /// <summary>
        /// 获取当前域名和电脑sid的字符串
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentDomainInfo()
        {
            // DomainName comes back empty on a machine that is not domain-joined, which triggers
            // the SID fallback below.
            System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            string domainName = properties.DomainName;
            if (string.IsNullOrEmpty(domainName))
            {
                // Off a domain, the "domain" becomes the account-domain SID, so the generators
                // then pass the same SID string as both the domain and the SID fields.
                domainName = GetCurrentComputerGuid();
            }
            return domainName;
        }

        /// <summary>
        /// Opens the local computer through the WinNT directory provider and takes the SID of its
        /// first child object. It returns that SID's account-domain part, which all local accounts
        /// share, so the value identifies the machine rather than one account.
        /// </summary>
        public static string GetCurrentComputerGuid()
        {
            System.DirectoryServices.DirectoryEntries deChildren = new System.DirectoryServices.DirectoryEntry(string.Format("WinNT://{0},Computer", System.Environment.MachineName)).Children;

            // The loop returns on its first pass, so only the first child is read. With no
            // children the method falls through and returns an empty string.
            foreach (System.DirectoryServices.DirectoryEntry de in deChildren)
            {
                object sid = de.InvokeGet("objectSID");
                // The objectSID property is cast to a byte array and parsed from offset 0. A child
                // with a different property type makes the cast throw.
                System.Security.Principal.SecurityIdentifier sidIdentifier = new System.Security.Principal.SecurityIdentifier((byte[])sid, 0);
                // AccountDomainSid drops the final relative identifier. For example,
                // S-1-5-21-a-b-c-1001 becomes S-1-5-21-a-b-c.
                return sidIdentifier.AccountDomainSid.ToString();
            }
            return string.Empty;
        }

        #region 生成机器码
        /// <summary>
        /// 为exdriveplus客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateExdrivePlusMachineCode()
        {
            // Each machine-code generator differs only in the enum member it passes. All of them
            // gather the domain and SID from the current machine, so they must run on the machine
            // being licensed.
            return GenerateMachineCode(ProductInfoList.ExDrivePlus, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }

        /// <summary>
        /// 为LyncMPlus客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateLyncMPMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.LyncMP, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为MeetingPlus客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateMeetingPlusMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.MeetingPlus, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为OfflineMessage客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateOfflineMessageMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.OfflineMessage, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为MailApp客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateMailAppMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.MailApp, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为ExRecall客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateExRecallMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.ExRecall, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为ExRecallManager客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateExRecallManagerMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.ExRecallManager, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为SelfManagement客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateSelfManagementMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.SelfManagment, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }
        /// <summary>
        /// 为Tool客户生成带域名_计算机sid的加密字符串
        /// <summary>
        public static MachineCode GenerateToolMachineCode()
        {
            return GenerateMachineCode(ProductInfoList.Tool, GetCurrentDomainInfo(), GetCurrentComputerGuid());
        }

        #region 发行tool的时候为某个客户生成带域名，sid，和授权时间以及授权客户数的字符串
        /// <summary>
        /// 为ExdrivePlus客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateExdrivePlusLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            // Each license-code generator forwards caller-supplied machine fields, limit and
            // expiry. GenerateLicenseCode throws unless the current Windows account passes
            // CheckCurrentAccountPermission.
            return GenerateLicenseCode(ProductInfoList.ExDrivePlus, domainName, computerSid, limitCount, expireDateTime);
        }

        /// <summary>
        /// 为LyncMP客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateLyncMPLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.LyncMP, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为MeetingPlus客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateMeetingPlusLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.MeetingPlus, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为OfflineMessage客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateOfflineMessageLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.OfflineMessage, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为MailApp客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateMailAppLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.MailApp, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为ExRecall客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateExRecallLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.ExRecall, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为ExRecallManager客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateExRecallManagerLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.ExRecallManager, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为SelfManagment客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateSelfManagmentLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.SelfManagment, domainName, computerSid, limitCount, expireDateTime);
        }
        /// <summary>
        /// 为Tool客户生成带域名_计算机sid的授权码，授权客户数和授权时间段
        /// <summary>
        public static string GenerateToolLicenseCode(string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            return GenerateLicenseCode(ProductInfoList.Tool, domainName, computerSid, limitCount, expireDateTime);
        }
        #endregion

        #region 解密码前必须设置本身应用的产品ID
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptExDrivePlusMachineCode(string machineCode)
        {
            // Each machine-code decoder differs only in the product whose attribute key is used. A
            // code made for another product gives wrong Rijndael output, which usually fails in
            // Base64 or RSA decoding and throws.
            return DecryptMachineCode(machineCode, ProductInfoList.ExDrivePlus);
        }

        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptLyncMPMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.LyncMP);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptMeetingPlusMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.MeetingPlus);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptOfflineMessageMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.OfflineMessage);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptMailAppMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.MailApp);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptExRecallMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.ExRecall);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptExRecallManagerMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.ExRecallManager);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptSelfManagmentMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.SelfManagment);
        }
        /// <summary>
        /// 解析[域名_计算机SID]密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static MachineCode DecryptToolMachineCode(string machineCode)
        {
            return DecryptMachineCode(machineCode, ProductInfoList.Tool);
        }
        #endregion
        #endregion

        #region 解析授权码
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptExDrivePlusLicenseCode(string licenseCode)
        {
            // Each license decoder picks the product key the same way. An exception here is the
            // normal sign that the code belongs to another product, which is why the callers below
            // wrap each call in its own try.
            return DecryptLicenseCode(licenseCode, ProductInfoList.ExDrivePlus);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptLyncMPLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.LyncMP);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptMeetingPlusLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.MeetingPlus);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptOfflineMessageLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.OfflineMessage);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptMailAppLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.MailApp);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptExRecallLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.ExRecall);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptExRecallManagerLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.ExRecallManager);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptSelfManagmentLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.SelfManagment);
        }
        /// <summary>
        /// 解析授权的密文
        /// 解密码前必须设置本身应用的产品ID
        /// </summary>
        public static LicenseCode DecryptToolLicenseCode(string licenseCode)
        {
            return DecryptLicenseCode(licenseCode, ProductInfoList.Tool);
        }
        #endregion
        #region 授权码相关处理
        /// <summary>
        /// 将授权码保存到DB
        /// <summary>
        public static void SaveCurrentMachineLicenseCode(string licenseCode)
        {
            // Decodes the input against every product in turn, using the same domain rule as a
            // stored code but without the external feature hook.
            LicenseCode licenseCodeEntity = GetLicenseCodeByInput(licenseCode);
            // Any decode or domain failure found by GetLicenseCodeByInput is raised as an
            // exception, not returned.
            if (!string.IsNullOrEmpty(licenseCodeEntity.ErrorMessage))
            {
                throw new System.Exception(licenseCodeEntity.ErrorMessage);
            }
            // The product name embedded in the code must equal the enum name of
            // CurrentProductInfo. A valid code for another product is rejected here.
            if (licenseCodeEntity.MachineCode.ProductCode != CurrentProductInfo.ToString())
            {
                throw new System.Exception("授权码无效(产品ID不符)");
            }
            // An expiry of "*" means no end date, and the date check is skipped.
            if (licenseCodeEntity.ExpireDateTime != "*")
            {
                //去掉时分秒的时间比较
                DateTime currentTimeTemp = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                // Only the calendar day counts. With expiry day D, saving on day D passes and
                // saving from day D+1 throws. DateTime.Parse uses the current culture, so the
                // stored date text must match it.
                DateTime expireDateTimeTemp = new DateTime(DateTime.Parse(licenseCodeEntity.ExpireDateTime).Year, DateTime.Parse(licenseCodeEntity.ExpireDateTime).Month, DateTime.Parse(licenseCodeEntity.ExpireDateTime).Day);
                if (currentTimeTemp > expireDateTimeTemp)
                {
                    throw new System.Exception("无法设置过去时间的授权码");
                }
            }

            try
            {
                // The code is only handed to the host after all checks pass. Without a subscriber,
                // nothing is persisted and no error is raised.
                if (SaveLicenseCodeInDBEvent != null)
                {
                    SaveLicenseCodeInDBEvent(licenseCode);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the host save handler reach the caller through this rethrow.
                throw ex;
            }
        }

        

        /// <summary>
        /// 获取当前机器登录的授权码
        /// <summary>
        public static LicenseCode GetCurrentMachineLicenseCode()
        {
            // Placeholder result with no machine code, a limit of "0" and the present time. It is
            // returned with an error when no stored code is found.
            LicenseCode currentCode = new LicenseCode(null, "0", DateTime.Now.ToString());
            try
            {
                //data from DB
                string licenseCodeItem = string.Empty;
                // Stored text comes only from the host event. An unset event leaves the string
                // empty.
                if (GetLicenseCodeFromDBEvent != null)
                {
                    licenseCodeItem = GetLicenseCodeFromDBEvent();
                }
                // An empty stored value ends the method early with the generic invalid message and
                // no LicenseCodeString.
                if(string.IsNullOrEmpty(licenseCodeItem))
                {
                    currentCode.ErrorMessage = "授权码无效";
                    return currentCode;
                }

                #region decode license code by product
                // Tries every product decoder in declaration order, and each success overwrites
                // currentCode. A decoder that throws leaves the previous value, so the last
                // decoder that returns wins. If none succeeds, currentCode is still the
                // placeholder with a null MachineCode.
                try
                {
                    currentCode = DecryptExDrivePlusLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {                    
                    currentCode = DecryptLyncMPLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {
                    currentCode = DecryptMeetingPlusLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {
                    currentCode = DecryptOfflineMessageLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {
                    currentCode = DecryptMailAppLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {
                    currentCode = DecryptExRecallLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }

                try
                {
                    currentCode = DecryptExRecallManagerLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {
                    currentCode = DecryptSelfManagmentLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                try
                {
                    currentCode = DecryptToolLicenseCode(licenseCodeItem);
                }
                catch
                {
                    
                }
                #endregion

                // The placeholder reaches this branch when every decoder threw, because its
                // MachineCode is null.
                if (currentCode == null || currentCode.MachineCode==null)
                {
                    currentCode.ErrorMessage = "授权码无效";
                }
                else
                {
                    //校验域名是否匹配
                    if (currentCode.MachineCode == null)
                    {
                        currentCode.ErrorMessage = "授权码无效";
                    }
                    else
                    {
                        // A domain field of "*" matches any machine. Otherwise the lowercased
                        // domain must equal the lowercased current domain or SID fallback, but
                        // this check only runs when no external feature handler is subscribed.
                        if (currentCode.MachineCode.MachineDomain != "*" && currentCode.MachineCode.MachineDomain.ToLower() != GetCurrentDomainInfo().ToLower() && LoadExternalLicenseFeatureEvent == null)
                        {
                            currentCode.ErrorMessage = "授权码无效(域名不匹配)";
                        }
                        // With a feature handler, the lowercased domain field is compared with the
                        // handler's string as returned. That string is not lowercased, so it must
                        // already be lowercase to match.
                        if (LoadExternalLicenseFeatureEvent != null)
                        {
                            string appLicenseFeature = LoadExternalLicenseFeatureEvent();
                            if (currentCode.MachineCode.MachineDomain.ToLower() != appLicenseFeature)
                            {
                                currentCode.ErrorMessage = "授权码无效(授权特征不匹配)";
                            }

                        }
                    }
                }

                // Runs after the domain checks and overwrites their message on a mismatch, so when
                // several checks fail the last one's message is reported.
                if (currentCode.MachineCode != null && currentCode.MachineCode.ProductCode != CurrentProductInfo.ToString())
                {
                    currentCode.ErrorMessage = "授权码无效(产品ID不符)";
                }
                // Same day-granular comparison as SaveCurrentMachineLicenseCode: expiry day D
                // passes on day D and fails from D+1. Here the failure is recorded in ErrorMessage
                // rather than thrown.
                if (currentCode.ExpireDateTime != "*")
                {
                    //去掉时分秒的时间比较
                    DateTime currentTimeTemp = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                    DateTime expireDateTimeTemp = new DateTime(DateTime.Parse(currentCode.ExpireDateTime).Year, DateTime.Parse(currentCode.ExpireDateTime).Month, DateTime.Parse(currentCode.ExpireDateTime).Day);
                    if (currentTimeTemp > expireDateTimeTemp)
                    {
                        currentCode.ErrorMessage = "授权码无效(时间过期)";
                    }
                }

                // The raw stored text is kept even when a check failed, so callers can show or
                // re-save it.
                currentCode.LicenseCodeString = licenseCodeItem;

                //如果授权码到期了，则只显示到期不显示具体时间
                if (currentCode.ExpireDateTime != "*")
                {
                    // Strips the time part and reformats the expiry with the current culture's
                    // short date pattern. A parse failure lands in the catch below.
                    currentCode.ExpireDateTime = new DateTime(DateTime.Parse(currentCode.ExpireDateTime).Year, DateTime.Parse(currentCode.ExpireDateTime).Month, DateTime.Parse(currentCode.ExpireDateTime).Day).ToShortDateString();
                }
            }
            catch (System.Exception ex)
            {
                // Any unexpected exception, such as an unparsable date or a throwing host handler,
                // becomes the error message, and the partly filled result is still returned.
                currentCode.ErrorMessage = ex.Message;
            }
            return currentCode;
        }

        private static LicenseCode GetLicenseCodeByInput(string licenseCode)
        {
            // Works like GetCurrentMachineLicenseCode for a caller-supplied string but runs only
            // the decode and domain checks. Product and expiry are checked by
            // SaveCurrentMachineLicenseCode.
            LicenseCode currentCode = new LicenseCode(null, "0", DateTime.Now.ToString());
            try
            {
                #region decode license code by product
                // The same last-success-wins chain over all product decoders as in
                // GetCurrentMachineLicenseCode.
                try
                {
                    currentCode = DecryptExDrivePlusLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptLyncMPLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptMeetingPlusLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptOfflineMessageLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptMailAppLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptExRecallLicenseCode(licenseCode);
                }
                catch
                {

                }

                try
                {
                    currentCode = DecryptExRecallManagerLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptSelfManagmentLicenseCode(licenseCode);
                }
                catch
                {

                }
                try
                {
                    currentCode = DecryptToolLicenseCode(licenseCode);
                }
                catch
                {

                }
                #endregion

                if (currentCode == null || currentCode.MachineCode == null)
                {
                    currentCode.ErrorMessage = "授权码无效";
                }
                else
                {
                    //校验域名是否匹配
                    if (currentCode.MachineCode == null)
                    {
                        currentCode.ErrorMessage = "授权码无效";
                    }
                    else
                    {
                        // Only the "*" wildcard or an exact case-insensitive domain match is
                        // accepted. The external feature handler is not consulted on this path.
                        if (currentCode.MachineCode.MachineDomain != "*" && currentCode.MachineCode.MachineDomain.ToLower() != GetCurrentDomainInfo().ToLower())
                        {
                            currentCode.ErrorMessage = "授权码无效(域名不匹配)";
                        }
                    }
                }

                // Records the input text on the result whether or not the checks passed.
                currentCode.LicenseCodeString = licenseCode;
            }
            catch (System.Exception ex)
            {
                currentCode.ErrorMessage = ex.Message;
            }

            return currentCode;
        }
        #endregion
        #region 私有方法

        /// <summary>
        /// Returns a MachineCode whose MachineSignatureCode is the encrypted "domain|sid|product"
        /// text. The signature stays empty when either input is empty or the product lacks exactly
        /// one ProductSeed attribute.
        /// </summary>
        private static MachineCode GenerateMachineCode(ProductInfoList productInfo, string domainName, string computerSid)
        {
            // Empty input yields an unsigned code with an empty product name. The decoders could
            // not rebuild such a code anyway, because Split drops empty fields.
            if (string.IsNullOrEmpty(domainName) || string.IsNullOrEmpty(computerSid))
            {
                return new MachineCode(domainName, computerSid, "");
            }

            MachineCode machineInfo = new MachineCode(domainName, computerSid, productInfo.ToString());

            // The plaintext uses the enum member's name as the product field, so renaming a member
            // changes every code produced for it.
            SignatureCode = domainName + "|" + computerSid + "|" + productInfo.ToString();
            //通过自定义特性获取产品一些特有的信息
            object[] arr;
            // The attribute is looked up by the member's name. Exactly one ProductSeed attribute
            // is required, and otherwise no encryption happens.
            arr = typeof(ProductInfoList).GetField(productInfo.ToString()).GetCustomAttributes(typeof(ProductSeedAttribute), false);
            if (arr != null && arr.Length == 1)
            {
                string productId = ((ProductSeedAttribute)arr[0]).ProductId;
                string productSeed = ((ProductSeedAttribute)arr[0]).Seed;
                // The key text is ProductId followed by Seed, which is the reverse of the
                // attribute constructor's argument order.
                string productKey = productId + productSeed;
                byte[] byteKey = System.Text.Encoding.UTF8.GetBytes(productKey);
                // Keeps at most the first 32 UTF-8 bytes. Rijndael accepts only 16, 24 or 32-byte
                // keys, so a shorter total of another size makes the Key assignment throw. For
                // example, 40 bytes are cut to 32, while 20 bytes fail.
                List<byte> listByte = new List<byte>(32);
                foreach (byte byteItem in byteKey)
                {
                    listByte.Add(byteItem);
                    if (listByte.Count == 32)
                    {
                        break;
                    }
                }

                #region 使用RSA加密
                using (System.Security.Cryptography.RSACryptoServiceProvider RSA = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    RSA.FromXmlString(RSAPublicKey);//加载公钥        
                    byte[] PlainText = System.Text.Encoding.UTF8.GetBytes(SignatureCode);//获取待加密的明文
                    // Uses PKCS#1 v1.5 padding (false), so the plaintext must be at least 11 bytes
                    // shorter than the key modulus or Encrypt throws. The result is randomized, so
                    // the same machine yields a different code on each call.
                    byte[] Cryptograph = RSA.Encrypt(PlainText, false);//使用RSA公钥进行加密
                    string RSACode = Convert.ToBase64String(Cryptograph);
                    // The Base64 RSA output is wrapped again with the product's symmetric key.
                    // Decoding must therefore use the same product, or it fails.
                    string rijndaelCode = RijndaelEncrypt(RSACode, listByte.ToArray());
                    machineInfo.GenerateMachineCode(rijndaelCode);
                }
                #endregion
            }
            // Also returned, unsigned, when the attribute lookup fails. Callers can recognize this
            // case by an empty MachineSignatureCode.
            return machineInfo;
        }


        /// <summary>
        /// Reverses GenerateMachineCode: Rijndael with the product key, Base64 decoding, RSA with
        /// the private key, then a split on "|". It returns null when the product lacks exactly one
        /// ProductSeed attribute.
        /// </summary>
        private static MachineCode DecryptMachineCode(string machineCode, ProductInfoList productInfo)
        {

            object[] arr;
            arr = typeof(ProductInfoList).GetField(productInfo.ToString()).GetCustomAttributes(typeof(ProductSeedAttribute), false);
            if (arr != null && arr.Length == 1)
            {
                string productId = ((ProductSeedAttribute)arr[0]).ProductId;
                string productSeed = ((ProductSeedAttribute)arr[0]).Seed;
                string productKey = productId + productSeed;
                byte[] byteKey = System.Text.Encoding.UTF8.GetBytes(productKey);
                List<byte> listByte = new List<byte>(32);
                foreach (byte byteItem in byteKey)
                {
                    listByte.Add(byteItem);
                    if (listByte.Count == 32)
                    {
                        break;
                    }
                }
                // Rijndael with zero padding rarely fails on a wrong key. The wrong key shows up
                // instead as bad Base64 or a failed RSA decrypt on the next line.
                string decrySignCode = RijndaelDecrypt(machineCode, listByte.ToArray());

                #region 使用RSA解密
                using (System.Security.Cryptography.RSACryptoServiceProvider RSA = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    RSA.FromXmlString(RSAPrivateKey);//加载私钥      
                    byte[] PlainText = RSA.Decrypt(Convert.FromBase64String(decrySignCode), false);
                    string plainString = System.Text.Encoding.UTF8.GetString(PlainText);
                    // RemoveEmptyEntries drops empty fields, so the three indexes below assume all
                    // three fields are present and non-empty. Fewer parts throw
                    // IndexOutOfRangeException.
                    string[] items = plainString.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    MachineCode machineInfo = new MachineCode(items[0], items[1], items[2]);
                    // The decoded object keeps the input ciphertext as its signature, so it
                    // matches the code the caller passed in.
                    machineInfo.GenerateMachineCode(machineCode);
                    return machineInfo;
                }
                #endregion
            }
            else return null;
        }

        /// <summary>
        /// Produces the license code for a machine: the same double encryption as a machine code,
        /// but over five fields. It returns an empty string when the product attribute lookup
        /// fails.
        /// </summary>
        private static string GenerateLicenseCode(ProductInfoList productInfo, string domainName, string computerSid, string limitCount, string expireDateTime)
        {
            // Only the one Windows account accepted by CheckCurrentAccountPermission may issue
            // codes, and any other account throws before any encryption.
            if (!CheckCurrentAccountPermission())
            {
                throw new System.Exception("没有权限调用生成授权码的API接口");
            }
            // Field order is domain, SID, product name, limit, expiry. DecryptLicenseCode reads
            // items 0 to 4 in that order, so "*" is a valid non-empty value for the domain or
            // expiry.
            string signatureCode = domainName + "|" + computerSid + "|" + productInfo.ToString() + "|" + limitCount.ToString() + "|" + expireDateTime.ToString();
            object[] arr;
            arr = typeof(ProductInfoList).GetField(productInfo.ToString()).GetCustomAttributes(typeof(ProductSeedAttribute), false);
            if (arr != null && arr.Length == 1)
            {
                string productId = ((ProductSeedAttribute)arr[0]).ProductId;
                string productSeed = ((ProductSeedAttribute)arr[0]).Seed;
                string productKey = productId + productSeed;
                byte[] byteKey = System.Text.Encoding.UTF8.GetBytes(productKey);
                List<byte> listByte = new List<byte>(32);
                foreach (byte byteItem in byteKey)
                {
                    listByte.Add(byteItem);
                    if (listByte.Count == 32)
                    {
                        break;
                    }
                }

                #region 使用RSA加密后的字符串
                using (System.Security.Cryptography.RSACryptoServiceProvider RSA = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    RSA.FromXmlString(RSAPublicKey);//加载公钥        
                    byte[] PlainText = System.Text.Encoding.UTF8.GetBytes(signatureCode);//获取待加密的明文
                    byte[] Cryptograph = RSA.Encrypt(PlainText, false);//使用RSA公钥进行加密
                    string RSACode = Convert.ToBase64String(Cryptograph);
                    // The result is what the decode paths later accept as a license string.
                    return RijndaelEncrypt(RSACode, listByte.ToArray());
                }
                #endregion
            }
            else return string.Empty;
        }

        /// <summary>
        /// Reverses GenerateLicenseCode and splits the plaintext into five fields. It returns null
        /// when the product attribute lookup fails.
        /// </summary>
        private static LicenseCode DecryptLicenseCode(string licenseCode, ProductInfoList productInfo)
        {
            object[] arr;
            arr = typeof(ProductInfoList).GetField(productInfo.ToString()).GetCustomAttributes(typeof(ProductSeedAttribute), false);
            if (arr != null && arr.Length == 1)
            {
                string productId = ((ProductSeedAttribute)arr[0]).ProductId;
                string productSeed = ((ProductSeedAttribute)arr[0]).Seed;
                string productKey = productId + productSeed;
                byte[] byteKey = System.Text.Encoding.UTF8.GetBytes(productKey);
                List<byte> listByte = new List<byte>(32);
                foreach (byte byteItem in byteKey)
                {
                    listByte.Add(byteItem);
                    if (listByte.Count == 32)
                    {
                        break;
                    }
                }
                string decrySignCode = RijndaelDecrypt(licenseCode, listByte.ToArray());

                #region 使用RSA解密
                using (System.Security.Cryptography.RSACryptoServiceProvider RSA = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    RSA.FromXmlString(RSAPrivateKey);//加载私钥      
                    byte[] PlainText = RSA.Decrypt(Convert.FromBase64String(decrySignCode), false);
                    string plainString = System.Text.Encoding.UTF8.GetString(PlainText);
                    // Empty fields are dropped by RemoveEmptyEntries, so a license issued with an
                    // empty limit or expiry shifts the later fields and then throws on items[4].
                    string[] items = plainString.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    MachineCode machineInfo = new MachineCode(items[0], items[1], items[2]);
                    // The decoded LicenseCode has no MachineSignatureCode; only the machine
                    // fields, limit and expiry are filled.
                    LicenseCode licenseInfo = new LicenseCode(machineInfo, items[3], items[4]);
                    return licenseInfo;
                }
                #endregion
            }
            else return null;
        }


        #region  Rijndael加密与解密
        /// <summary>
        /// Encodes the text as UTF-16 (two bytes per character), encrypts it with ECB and zero
        /// padding, and returns Base64.
        /// </summary>
        private static string RijndaelEncrypt(string strSource, byte[] key)
        {
            System.Security.Cryptography.SymmetricAlgorithm CryptoService = System.Security.Cryptography.Rijndael.Create();
            CryptoService.Key = key;
            // ECB with a fixed key and no IV means equal input blocks give equal output blocks. It
            // also means no IV has to be stored with the code.
            CryptoService.Mode = System.Security.Cryptography.CipherMode.ECB;
            // Zero padding fills the last 16-byte block. For example, a 10-character string
            // becomes 20 bytes and is padded to 32.
            CryptoService.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            System.Security.Cryptography.CryptoStream encStream = new System.Security.Cryptography.CryptoStream(ms, CryptoService.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            byte[] bytIn = System.Text.Encoding.Unicode.GetBytes(strSource);
            encStream.Write(bytIn, 0, bytIn.Length);
            // FlushFinalBlock writes the padded final block into the memory stream before it is
            // read.
            encStream.FlushFinalBlock();
            encStream.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Mirror of RijndaelEncrypt: the key, mode and padding must match exactly, or the output
        /// is garbage rather than an exception.
        /// </summary>
        private static string RijndaelDecrypt(string strSource, byte[] key)
        {
            System.Security.Cryptography.SymmetricAlgorithm CryptoService = System.Security.Cryptography.Rijndael.Create();
            CryptoService.Key = key;
            CryptoService.Mode = System.Security.Cryptography.CipherMode.ECB;
            CryptoService.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            System.Security.Cryptography.ICryptoTransform decryptor = CryptoService.CreateDecryptor();
            byte[] strTemp = Convert.FromBase64String(strSource);
            // Zero padding cannot be removed by length, so every NUL character is stripped. That
            // is lossless here because Base64 text contains no NUL.
            return System.Text.Encoding.Unicode.GetString(decryptor.TransformFinalBlock(strTemp, 0, strTemp.Length)).Replace("\0", "");
        }
        #endregion


        /// <summary>
        /// 判断当前登录的用户名是否有访问API接口的授权
        /// </summary>
        /// <returns></returns>
        private static bool CheckCurrentAccountPermission()
        {
            System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (windowsIdentity.Name.ToLower() == "exampledomain\\license_issuer".ToLower())
            {
                return true;
            }
            else return false;
        }
        #endregion

    }

    /// <summary>    
    /// 用于定义产品机器码的MachineCode类    
    /// </summary>    
    public class MachineCode
    {
        /// <summary> 构造函数 </summary>    
        /// <param name="_domainName">产品域名</param>    
        /// <param name="_computerSid">计算机SID</param> 
        /// <param name="_productCode">产品信息</param> 
        public MachineCode(string _domainName, string _computerSid, string _productCode)
        {
            // Signature text starts empty and is only set through GenerateMachineCode.
            domainName = _domainName;
            computerSid = _computerSid;
            productCode = _productCode;
        }
        /// <summary> 生成RSA机器码 </summary>    
        /// <param name="_machineCode">加密后的字符串</param>   
        public void GenerateMachineCode(string _machineCode)
        {
            // Stores the signature string. GenerateMachineCode passes the freshly encrypted text,
            // while DecryptMachineCode passes the original input.
            machineCode = _machineCode;
        }

        #region 私有变量
        private string domainName = "";
        private string computerSid = "";
        private string machineCode = "";
        private string productCode = "";
        #endregion

        #region 公共属性
        /// <summary>
        /// Domain field as stored. "*" acts as a wildcard in the license checks.
        /// </summary>
        public string MachineDomain { get { return domainName; } }
        public string ComputerSid { get { return computerSid; } }
        /// <summary>
        /// Holds a ProductInfoList member name. It is empty when GenerateMachineCode got empty
        /// input.
        /// </summary>
        public string ProductCode { get { return productCode; } }
        public string MachineSignatureCode { get { return machineCode; } }
        #endregion
    }

    /// <summary>
    /// 授权码实体
    /// </summary>
    public class LicenseCode
    {
        /// <summary>
        /// Public field backing the MachineCode property. It is null for the placeholder results
        /// built in LicenseHelper.
        /// </summary>
        public MachineCode machineCode;
        private string limitCount = "";
        private string expireDateTime = "";

        /// <summary>
        /// Limit and expiry are kept as text exactly as decoded. LicenseHelper only treats expiry
        /// specially, with "*" meaning no end date.
        /// </summary>
        public LicenseCode(MachineCode _mCode, string _limitCount, string _expireDateTime)
        {
            machineCode = _mCode;
            limitCount = _limitCount;
            expireDateTime = _expireDateTime;
        }
        public MachineCode MachineCode { get { return machineCode; } }
        public string LimitCount { get { return limitCount; } }
        /// <summary>
        /// Settable so GetCurrentMachineLicenseCode can replace a decoded date with its short-date
        /// form.
        /// </summary>
        public string ExpireDateTime { get { return expireDateTime; } set { expireDateTime = value; } }
        public string ComapnyName { get; set; }
        /// <summary>
        /// Null or empty means the checks passed. Later checks overwrite earlier messages, so only
        /// one message is kept.
        /// </summary>
        public string ErrorMessage { get; set; }
        public string LicenseCodeString { get; set; }
    }

    /// <summary>
    /// 为ProductInfoList中的产品添加特性类
    /// </summary>
    public class ProductSeedAttribute : Attribute
    {
        private string _seed = "";
        private string _productId = "";
        /// <summary>
        /// Argument order is seed first, then product id, while LicenseHelper joins them as
        /// ProductId plus Seed to build the key.
        /// </summary>
        public ProductSeedAttribute(string seed, string productId)
        {
            _seed = seed;
            _productId = productId;
        }
        public string Seed { get { return _seed; } }
        public string ProductId { get { return _productId; } }

    }

    /// <summary>
    /// 产品列表
    /// </summary>
    public enum ProductInfoList
    {
        /// <summary>
        /// Each member must carry exactly one ProductSeed attribute for codes to be produced or
        /// read. Member names go into the encrypted text and are compared with CurrentProductInfo,
        /// so renaming or removing a member invalidates codes already issued for it. Reordering
        /// changes which member an unset CurrentProductInfo reads as.
        /// </summary>
        [ProductSeed("<PRODUCT_SEED_LYNCMP>", "selderellyncmp")]
        LyncMP,
        [ProductSeed("<PRODUCT_SEED_EXDRIVEPLUS>", "selderelexdriveplus")]
        ExDrivePlus,
        [ProductSeed("<PRODUCT_SEED_MEETINGPLUS>", "selderelmeetingplus")]
        MeetingPlus,
        [ProductSeed("<PRODUCT_SEED_OFFLINEMESSAGE>", "selderelmeetingplus")]
        OfflineMessage,
        [ProductSeed("<PRODUCT_SEED_MAILAPP>", "selderelmailapp")]
        MailApp,
        [ProductSeed("<PRODUCT_SEED_EXRECALL>", "selderelexrecall")]
        ExRecall,
        [ProductSeed("<PRODUCT_SEED_EXRECALLMANAGER>", "selderelexrecallmanager")]
        ExRecallManager,
        [ProductSeed("<PRODUCT_SEED_SELFMANAGEMENT>", "selderelselfmanagement")]
        SelfManagment,
        [ProductSeed("MB0RMpiCOZs8quABsWpAkjbqoWRv", "tool")]
        Tool,
    }
}
