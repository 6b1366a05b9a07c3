/*
 * Checks LicenseHelper against the real machine: how the machine is identified, machine codes that
 * must decode back through their own product's method, and rejection by another product's method.
 * It also checks that issuing license codes is refused, and how invalid license codes are handled
 * on save and load. Tests that need a storage handler add it to the static event and remove it in
 * finally, so no test leaves a handler behind for the others.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace SELDEREL.License.Tests
{
    /// <summary>
    /// LicenseHelper 是静态类，所有测试放在同一个类中，避免并行运行
    /// </summary>
    public class LicenseHelperTests
    {
        /// <summary>
        /// This string is not a valid license code. It serves both as input to save and as the
        /// value the load handler returns.
        /// </summary>
        private const string NoLicenseCode = "no-licence-code";

        [Fact]
        public void MachineIsIdentifiedAndMachineCodeCarriesItsSid()
        {
            Assert.False(string.IsNullOrEmpty(LicenseHelper.GetCurrentDomainInfo()));
            string computerSid = LicenseHelper.GetCurrentComputerGuid();
            // The pattern allows exactly three numbers after S-1-5-21, so a value with a trailing
            // relative ID, such as S-1-5-21-1-2-3-500, fails.
            Assert.Matches(new Regex(@"^S-1-5-21-\d+-\d+-\d+$"), computerSid);
            Assert.Equal(computerSid, LicenseHelper.GenerateMailAppMachineCode().ComputerSid);
        }

        /// <summary>
        /// Each row holds a product and that product's own generate and decrypt methods. xUnit
        /// passes the three values, in order, to the theory's parameters.
        /// </summary>
        public static IEnumerable<object[]> MachineCodeMethods()
        {
            yield return Row(ProductInfoList.ExDrivePlus, LicenseHelper.GenerateExdrivePlusMachineCode, LicenseHelper.DecryptExDrivePlusMachineCode);
            yield return Row(ProductInfoList.LyncMP, LicenseHelper.GenerateLyncMPMachineCode, LicenseHelper.DecryptLyncMPMachineCode);
            yield return Row(ProductInfoList.MeetingPlus, LicenseHelper.GenerateMeetingPlusMachineCode, LicenseHelper.DecryptMeetingPlusMachineCode);
            yield return Row(ProductInfoList.OfflineMessage, LicenseHelper.GenerateOfflineMessageMachineCode, LicenseHelper.DecryptOfflineMessageMachineCode);
            yield return Row(ProductInfoList.MailApp, LicenseHelper.GenerateMailAppMachineCode, LicenseHelper.DecryptMailAppMachineCode);
            yield return Row(ProductInfoList.ExRecall, LicenseHelper.GenerateExRecallMachineCode, LicenseHelper.DecryptExRecallMachineCode);
            yield return Row(ProductInfoList.ExRecallManager, LicenseHelper.GenerateExRecallManagerMachineCode, LicenseHelper.DecryptExRecallManagerMachineCode);
            yield return Row(ProductInfoList.SelfManagment, LicenseHelper.GenerateSelfManagementMachineCode, LicenseHelper.DecryptSelfManagmentMachineCode);
            yield return Row(ProductInfoList.Tool, LicenseHelper.GenerateToolMachineCode, LicenseHelper.DecryptToolMachineCode);
        }

        /// <summary>
        /// The typed parameters convert the method groups to Func delegates, which cannot be placed
        /// in an object array directly.
        /// </summary>
        private static object[] Row(ProductInfoList product, Func<MachineCode> generate, Func<string, MachineCode> decrypt)
        {
            return new object[] { product, generate, decrypt };
        }

        [Theory]
        [MemberData(nameof(MachineCodeMethods))]
        public void MachineCodeReadsBackThroughItsOwnProduct(ProductInfoList product, Func<MachineCode> generate, Func<string, MachineCode> decrypt)
        {
            // The code from generate must decode through the paired decrypt into this machine's
            // domain, its SID and the product's name.
            MachineCode machineCode = decrypt(generate().MachineSignatureCode);
            Assert.Equal(LicenseHelper.GetCurrentDomainInfo(), machineCode.MachineDomain);
            Assert.Equal(LicenseHelper.GetCurrentComputerGuid(), machineCode.ComputerSid);
            // ToString on the enum gives the member name, for example "MailApp".
            Assert.Equal(product.ToString(), machineCode.ProductCode);
        }

        [Fact]
        public void MachineCodeDoesNotReadBackThroughAnotherProductsKey()
        {
            string machineCode = LicenseHelper.GenerateMailAppMachineCode().MachineSignatureCode;
            // ThrowsAny passes for any exception type, so the test checks only that the mismatched
            // key fails.
            Assert.ThrowsAny<Exception>(() => LicenseHelper.DecryptExRecallMachineCode(machineCode));
        }

        [Fact]
        public void LicenseCodeIsRefusedToOtherAccountsThanTheIssuer()
        {
            // The exact message text is compared, so changing that text in LicenseHelper breaks
            // this test.
            Exception ex = Assert.ThrowsAny<Exception>(() => LicenseHelper.GenerateMailAppLicenseCode("*", "*", "10", "*"));
            Assert.Equal("没有权限调用生成授权码的API接口", ex.Message);
        }

        [Fact]
        public void SavingInvalidLicenseCodeThrowsAndStoresNothing()
        {
            bool saved = false;
            // The delegate is held in a variable so the same instance can be removed in finally. A
            // second lambda with the same body would be a different delegate, and -= would not
            // remove the first one.
            LicenseHelper.SaveLicenseCodeInDBHandler save = licenseCodeString => saved = true;
            LicenseHelper.SaveLicenseCodeInDBEvent += save;
            try
            {
                Exception ex = Assert.ThrowsAny<Exception>(() => LicenseHelper.SaveCurrentMachineLicenseCode(NoLicenseCode));
                Assert.Equal("授权码无效", ex.Message);
                // The flag staying false shows the code is checked before the save event is
                // raised.
                Assert.False(saved);
            }
            finally
            {
                LicenseHelper.SaveLicenseCodeInDBEvent -= save;
            }
        }

        [Fact]
        public void CurrentMachineLicenseCodeIsInvalidWhenNoneOrNoLicenseCodeIsStored()
        {
            // With no load handler subscribed, the result is expected to be invalid.
            Assert.Equal("授权码无效", LicenseHelper.GetCurrentMachineLicenseCode().ErrorMessage);

            LicenseHelper.GetLicenseCodeFromDBHandler load = () => NoLicenseCode;
            LicenseHelper.GetLicenseCodeFromDBEvent += load;
            try
            {
                LicenseCode licenseCode = LicenseHelper.GetCurrentMachineLicenseCode();
                Assert.Equal("授权码无效", licenseCode.ErrorMessage);
                // The returned object still carries the loaded string even though it was rejected.
                Assert.Equal(NoLicenseCode, licenseCode.LicenseCodeString);
            }
            finally
            {
                LicenseHelper.GetLicenseCodeFromDBEvent -= load;
            }
        }
    }
}
