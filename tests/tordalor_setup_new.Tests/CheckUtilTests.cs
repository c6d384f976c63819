using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using tordalor_setup_new;
using Xunit;

namespace tordalor_setup_new.Tests
{
    // check_util holds no WPF type, so it runs under Mono although the wizard around it can't.
    public class CheckUtilTests
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

        static CheckUtilTests()
        {
            Directory.CreateDirectory(Dir);
            // Mono keeps its registry in files; this process gets its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
        }

        // A folder of bundled installers: any PE file carries a file version, as the installers do.
        static check_util InstallerFolder(params string[] names)
        {
            string folder = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in names)
                File.Copy(typeof(check_util).Assembly.Location, Path.Combine(folder, name));
            return new check_util { setupFolder = folder };
        }

        [Fact]
        public void FindsTheInstallerByFileNamePrefixIgnoringCase()
        {
            check_util util = InstallerFolder("tordalor_copy_schema.exe", "vcredist_x64.exe", "vcredist_x86.exe");
            string full = "";

            // The schema step of "Join an existing TORDALOR" starts 006's tordalor_copy_schema.exe.
            Assert.True(util.getFullPath("tordalor_copy_schema", ref full));
            Assert.Equal(Path.Combine(util.setupFolder, "tordalor_copy_schema.exe"), full);
            Assert.True(util.getFullPath("VCREDIST_X86", ref full));
            Assert.Equal("vcredist_x86.exe", Path.GetFileName(full));

            full = "unchanged";
            Assert.False(util.getFullPath("setup_TORDALOR_schema_", ref full));
            Assert.Equal("unchanged", full);
        }

        [Fact]
        public void BundledVersionIsTheInstallersFileVersionOrEmpty()
        {
            check_util util = InstallerFolder("TORDALOR-Switch-x64-2.0.exe");
            File.WriteAllText(Path.Combine(util.setupFolder, "msodbcsql.msi"), "no version resource");

            string expected = FileVersionInfo.GetVersionInfo(typeof(check_util).Assembly.Location).FileVersion;
            Assert.False(string.IsNullOrEmpty(expected));
            Assert.Equal(expected, util.GetFileVersion("TORDALOR-Switch-x64-"));
            Assert.Equal("", util.GetFileVersion("msodbcsql"));
            // No multi-admin installer: the wizard runs in single-server mode.
            Assert.Equal("", util.GetFileVersion("tordalor-multi-admin-"));
        }

        [Fact]
        public void FindsInstalledProgramsUnderBothUninstallKeysByDisplayName()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6B1E4A52-0001}"))
                key.SetValue("DisplayName", "TORDALOR Database Syncronize Ver 2.1");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\SolarWinds"))
                key.SetValue("DisplayName", "SolarWinds TFTP Server");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NoName").Close();

            var util = new check_util();
            Assert.True(util.check_if_app_install("TORDALOR Database Syncronize Ver"));
            Assert.True(util.check_if_app_install("SolarWinds TFTP Server"));
            Assert.False(util.check_if_app_install("XMPP Environment"));
        }

        [Fact]
        public void InstalledVersionComesFromTheComponentsKeyAndMustReachTheBundledOne()
        {
            const string core = @"SOFTWARE\Dorbevio\TORDALOR\TORDALOR Core";
            var util = new check_util();
            Assert.Equal("", util.getInstaledVersion(core));
            Assert.False(util.CheckVersion(core, "4.2.1.0"));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(core))
                key.SetValue("Version", "4.2.1.0");

            Assert.Equal("4.2.1.0", util.getInstaledVersion(core));
            Assert.True(util.CheckVersion(core, "4.2.1.0"));
            Assert.True(util.CheckVersion(core, "4.1.9.0"));
            Assert.False(util.CheckVersion(core, "4.3.0.0"));
        }

        [Fact]
        public void DatabaseIsReportedMissingWhenNoSqlServerAnswers()
        {
            var watch = Stopwatch.StartNew();
            Assert.False(new check_util().CheckDatabaseExists("tordalor_db"));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        }
    }
}
