/*
 * Before installation proceeds, this installer reads the uninstall command that a fixed product
 * registered under the local machine's Uninstall key, runs it with "/SILENT" and waits for it to
 * exit. The RunInstaller attribute lets the install framework find the class and call
 * OnBeforeInstall, and failures there are only printed.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace OldTORDALORDialerUninstall
{
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public Installer1()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            string subkeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{14AA7F3C-A7B5-4B92-9829-947DE85CCAC8}_is1";
            string valueName = "UninstallString";

            //Opening the registry key 

            RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkeyName, true);

            //Make sure the Key is not null
            if (myKey == null)
            {
                // A missing key means no old version is registered, so nothing is run.
                System.Console.WriteLine("Null Masterkey!");
                return;
            }
            try
            {
                // A missing value gives null, and a non-string value makes the cast throw into the
                // catch below.
                string myValue = (string)myKey.GetValue(valueName);
                // Wait for the old uninstaller to finish before installation continues.
                using (Process uninstaller = System.Diagnostics.Process.Start(myValue, "/SILENT"))
                {
                    // Process.Start may return null when no new process is started, so the wait is
                    // guarded.
                    if (uninstaller != null)
                    {
                        uninstaller.WaitForExit();
                    }
                }


                System.Console.WriteLine(myValue);
            }
            catch (Exception e)
            {
                // Errors are only printed, so installation continues even if the old version
                // remains.
                System.Console.WriteLine(e.Message);
            }
            finally
            {
                // Closing in finally releases the registry handle whether or not the uninstaller
                // ran.
                myKey.Close();
            }
           
        }

    }
}
