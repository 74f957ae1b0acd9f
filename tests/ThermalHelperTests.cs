using System;
using System.IO;
using Xunit;

namespace ThermalHelper.Tests
{
    // Each test runs in a fresh scratch directory that stands for the Windows drive:
    // under Mono the C:\ paths that ThermalHelper names are file names in it.
    // All tests are in this one class, so they never change the working directory in parallel.
    public class ThermalHelperTests : IDisposable
    {
        const string SERVICE_PATH = @"C:\Program Files (x86)\Intel\Intel(R) Extreme Tuning Utility\Drivers\XtuService.exe";
        const string SERVICE_PATH2 = @"C:\Program Files (x86)\Intel\Intel(R) Extreme Tuning Utility\XtuService.exe";

        private readonly string m_OldDir = Directory.GetCurrentDirectory();
        private readonly string m_ScratchDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ThermalHelperTests()
        {
            Directory.CreateDirectory(m_ScratchDir);
            Directory.SetCurrentDirectory(m_ScratchDir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_OldDir);
            Directory.Delete(m_ScratchDir, true);
        }

        [Fact]
        public void CheckIsSuppurtFindsXtuServiceAtEitherInstallPath()
        {
            IThermalHelper helper = new ThermalHelper();
            Assert.False(helper.CheckIsSuppurt());

            File.WriteAllText(SERVICE_PATH2, "");
            Assert.True(helper.CheckIsSuppurt());

            File.Delete(SERVICE_PATH2);
            File.WriteAllText(SERVICE_PATH, "");
            Assert.True(helper.CheckIsSuppurt());
        }

        [Fact]
        public void GetTemperatureDataIsZeroWhileXtuIsMissing()
        {
            IThermalHelper helper = new ThermalHelper();
            Assert.False(helper.CheckIsSuppurt());
            Assert.True(helper.DoInit());
            Assert.True(helper.IsInit());
            Assert.Equal(0, helper.GetTemperatureData());
        }
    }
}
