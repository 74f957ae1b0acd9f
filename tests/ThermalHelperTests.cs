/*
 * Tests ThermalHelper with xUnit facts that build a fake install on disk inside a per-test scratch
 * directory: empty or versioned service executables, versioned source and destination
 * ProfileHelperModel.dll files, a status ini and one registry value. The constructor makes the
 * scratch directory the working directory, and Dispose switches back and deletes it.
 * WriteVersionedFile makes the versioned files, and AssertSameFile tells copies apart byte for
 * byte. Every fact that calls DoInit calls CheckIsSuppurt on the same instance first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ThermalHelper.Tests
{
    // Each test runs in a fresh scratch directory that stands for the Windows drive:
    // under Mono the C:\ paths that ThermalHelper names are file names in it.
    // All tests are in this one class, so they never change the working directory in parallel.
    public class ThermalHelperTests : IDisposable
    {
        /// <summary>
        /// The two service install locations; the first fact expects either one to count as
        /// support.
        /// </summary>
        const string SERVICE_PATH = @"C:\Program Files (x86)\Intel\Intel(R) Extreme Tuning Utility\Drivers\XtuService.exe";
        const string SERVICE_PATH2 = @"C:\Program Files (x86)\Intel\Intel(R) Extreme Tuning Utility\XtuService.exe";
        /// <summary>
        /// Per-version sources of ProfileHelperModel.dll; DoInit is expected to pick between them
        /// by the service file's version and copy the chosen one to SDK_PH_DST.
        /// </summary>
        const string SDK_PH_SRC_65 = @"C:\Program Files\BRIVERIA\Aac_NBDT\6_5\ProfileHelperModel.dll";
        const string SDK_PH_SRC_64 = @"C:\Program Files\BRIVERIA\Aac_NBDT\6_4\ProfileHelperModel.dll";
        const string SDK_PH_DST = @"C:\Program Files (x86)\LightingService\ProfileHelperModel.dll";
        const string PLUGIN_STATUS = @"C:\ProgramData\BRIVERIA\RogAura30\Plugin_Status.ini";

        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the directory in
        /// use before the switch to the scratch directory.
        /// </summary>
        private readonly string m_OldDir = Directory.GetCurrentDirectory();
        private readonly string m_ScratchDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ThermalHelperTests()
        {
            Directory.CreateDirectory(m_ScratchDir);
            Directory.SetCurrentDirectory(m_ScratchDir);
        }

        public void Dispose()
        {
            // Restores the old directory first, so the scratch directory is no longer the working
            // directory when it is recursively deleted.
            Directory.SetCurrentDirectory(m_OldDir);
            Directory.Delete(m_ScratchDir, true);
        }

        // Writes a PE file whose file and product versions are the given version, as FileVersionInfo reads them.
        private static void WriteVersionedFile(string path, string version)
        {
            // A fresh GUID-based name keeps repeated calls in one AppDomain from defining the same
            // assembly or file name twice, and it makes each written file's bytes unique.
            string name = "Versioned" + Guid.NewGuid().ToString("N");
            // The version is given to both the assembly name and the version resource, and Save
            // writes into the current, scratch directory.
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName(name) { Version = new Version(version) }, AssemblyBuilderAccess.Save, Directory.GetCurrentDirectory());
            builder.DefineDynamicModule(name, name + ".dll");
            builder.DefineVersionInfoResource("ThermalHelper tests", version, "", "", "");
            builder.Save(name + ".dll");
            // Overwrite is allowed so that a fact can rewrite a path with another version, as
            // later facts do for SERVICE_PATH and SDK_PH_DST.
            File.Copy(name + ".dll", path, true);
            File.Delete(name + ".dll");
        }

        private static void AssertSameFile(string expected, string actual)
        {
            // A byte-for-byte match shows the file is a copy of that exact source, not just a file
            // with the same version.
            Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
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
            // With nothing installed, DoInit still reports success and IsInit turns true.
            Assert.True(helper.DoInit());
            Assert.True(helper.IsInit());
            Assert.Equal(0, helper.GetTemperatureData());
        }

        [Fact]
        public void GetTemperatureDataFollowsAnUnsetTemperatureModeAsOff()
        {
            WriteVersionedFile(SERVICE_PATH, "6.5.1.0");
            File.WriteAllText(PLUGIN_STATUS, "[ARMOURY CRATE STATUS]\nAuraPlugIn_Version=2.10.0.0\n");
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\ROGLiveServicePackage");
            // Passing false lets the delete pass quietly when the value is already absent.
            key.DeleteValue("TemperatureMode", false);
            ThermalHelper helper = new ThermalHelper();
            helper.CheckIsSuppurt();
            helper.DoInit();
            // Stands for the XTU3SERVICE start, which runs only on Windows; the monitor is never loaded,
            // so only the TemperatureMode switch of a plug-in of 2.4 or later keeps the call from failing.
            typeof(ThermalHelper).GetField("m_XtuServiceReady", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(helper, true);
            Assert.Equal(0, helper.GetTemperatureData());
            Assert.True(helper.IsInit());
        }

        [Fact]
        public void DoInitCopiesTheProfileHelperOfXtuServicesVersion()
        {
            WriteVersionedFile(SDK_PH_SRC_65, "6.5.0.0");
            WriteVersionedFile(SDK_PH_SRC_64, "6.4.0.0");

            WriteVersionedFile(SERVICE_PATH, "6.5.1.0");
            IThermalHelper helper = new ThermalHelper();
            Assert.True(helper.CheckIsSuppurt());
            Assert.True(helper.DoInit());
            Assert.True(helper.IsInit());
            AssertSameFile(SDK_PH_SRC_65, SDK_PH_DST);

            File.Delete(SDK_PH_DST);
            WriteVersionedFile(SERVICE_PATH, "6.4.1.0");
            helper = new ThermalHelper();
            helper.CheckIsSuppurt();
            helper.DoInit();
            AssertSameFile(SDK_PH_SRC_64, SDK_PH_DST);
        }

        [Fact]
        public void DoInitReplacesTheLightingServiceCopyOnlyWhenItsVersionDiffers()
        {
            WriteVersionedFile(SDK_PH_SRC_65, "6.5.0.0");
            WriteVersionedFile(SERVICE_PATH, "6.5.1.0");
            WriteVersionedFile(SDK_PH_DST, "6.5.9.0");
            byte[] sameVersionCopy = File.ReadAllBytes(SDK_PH_DST);
            IThermalHelper helper = new ThermalHelper();
            helper.CheckIsSuppurt();
            helper.DoInit();
            Assert.Equal(sameVersionCopy, File.ReadAllBytes(SDK_PH_DST));

            WriteVersionedFile(SDK_PH_DST, "6.4.0.0");
            helper = new ThermalHelper();
            helper.CheckIsSuppurt();
            helper.DoInit();
            AssertSameFile(SDK_PH_SRC_65, SDK_PH_DST);
        }

        [Fact]
        public void GetProfileReadsAValueOrGivesTheDefault()
        {
            File.WriteAllText("Plugin_Status.ini", "[Other]\nAuraPlugIn_Version=1.0.0.0\n[ARMOURY CRATE STATUS]\n  auraplugin_version =  2.4.0.0  \n");
            ThermalHelper helper = new ThermalHelper();
            StringBuilder value = new StringBuilder(255);
            helper.GetProfile("armoury crate status", "AuraPlugIn_Version", "0", value, 255, "Plugin_Status.ini");
            Assert.Equal("2.4.0.0", value.ToString());

            helper.GetProfile("ARMOURY CRATE STATUS", "Missing", "0", value, 255, "Plugin_Status.ini");
            Assert.Equal("0", value.ToString());
        }
    }
}
