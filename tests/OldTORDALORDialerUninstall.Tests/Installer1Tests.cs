using System;
using System.Collections;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using OldTORDALORDialerUninstall;
using Xunit;

namespace OldTORDALORDialerUninstall.Tests
{
    public class Installer1Tests
    {
        // Windows' installutil calls OnBeforeInstall from Installer.Install; Mono's Install is empty.
        class BeforeInstall : Installer1
        {
            public void Run() { OnBeforeInstall(new Hashtable()); }
        }

        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{14AA7F3C-A7B5-4B92-9829-947DE85CCAC8}_is1";

        static readonly string Dir = Path.Combine(Path.GetTempPath(), "old-dialer-" + Guid.NewGuid().ToString("N"));

        static Installer1Tests()
        {
            Directory.CreateDirectory(Dir);
            // Mono keeps its registry in files; this process gets its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
        }

        [Fact]
        public void StartsTheOldUninstallerSilentlyOnlyWhenItsKeyExists()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            new BeforeInstall().Run();
            Assert.Contains("Null Masterkey!", output.ToString());

            string marker = Path.Combine(Dir, "args.txt");
            string script = Path.Combine(Dir, "unins000.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + marker + "'\n");
            File.SetAttributes(script, FileAttributes.Normal);
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("UninstallString", script);
            }

            new BeforeInstall().Run();
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.Equal("/SILENT", File.ReadAllText(marker).Trim());
        }
    }
}
