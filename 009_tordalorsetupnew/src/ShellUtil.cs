/*
 * Wraps Windows administration tasks for a setup program: running PowerShell scripts, setting DNS,
 * checking domain credentials, joining a domain, renaming the computer, reading the active DNS
 * server, and starting or reconfiguring services. Every member is static, and no state is shared
 * between calls; each method builds its own PowerShell, WMI, network or registry object. Failures
 * are reported in mixed ways: some methods return an empty string or false, some show a
 * MessageBox, and some let exceptions reach the caller. The cmdlet and ready-state strings are
 * plain constants, and RunScript imports the Lync module before running any script text.
 */
using System;
using System.Collections.ObjectModel;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Windows;
using System.DirectoryServices.AccountManagement;
using System.ServiceProcess;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace tordalor_setup_new
{
    /** ***<summary>
	    *    1、通用的方法
	    *    2、Lync 工程自己的方法
	    * </summary>
		*/
    class ShellUtil
    {

        /**************************
         * 
         * Cmd key words
         * 
         * ***********************/

        public const string AD_SCHEMA_STATUS_CMD = "Get-CsAdServerSchema";
        public const string AD_DOMAIN_STATUS_CMD = "Get-CsAdDomain";
        public const string AD_FOREST_STATUS_CMD = "Get-CsAdForest";
        /*****************************
         * AD Scheme status messages
         * 
         * 
         * ***************************/
        public const string AD_SCHEMA_READY = "SCHEMA_VERSION_STATE_CURRENT";
        /// <summary>
        /// Ready-state text for the schema, domain and forest checks, listed in the same order as
        /// the three command names above.
        /// </summary>
        public const string AD_DOMAIN_READY = "LC_DOMAINSETTINGS_STATE_READY";
        public const string AD_FOREST_READY = "LC_FORESTSETTINGS_STATE_READY";

        /**  被调用函数
         *  在powershell 中执行脚本的方法
         */
        public static string RunPsScript(string script)
     {
          // Any exception, including one from creating the pool, becomes its message text and is
          // returned, so callers cannot tell an error message from script output by type.
          try
          {
            StringBuilder stringBuilder = new StringBuilder();
            PowerShell powerShellInstance = PowerShell.Create();
            // A pool sized 1..1 gives the script exactly one runspace; it is opened before
            // AddScript and Invoke run against it.
            powerShellInstance.RunspacePool = RunspaceFactory.CreateRunspacePool(1, 1);
            powerShellInstance.RunspacePool.Open();
            powerShellInstance.AddScript(script);
            Collection<PSObject> psOutput = powerShellInstance.Invoke();
            PSDataCollection<ErrorRecord> m_error = powerShellInstance.Streams.Error;
            // If the script wrote even one error record, all of its output is dropped and the
            // result is an empty string; the first error's exception is read but not returned.
            if (m_error.Count > 0)
            {
                Exception ex = m_error[0].Exception;
                powerShellInstance.Streams.ClearStreams();
                return "";
            }
            // Null items are skipped and each other item becomes one line, e.g. outputs "a" and
            // "b" give "a", a newline, then "b" after TrimEnd removes the final newline; no output
            // gives an empty string.
            foreach (PSObject outputItem in psOutput)
            {
                if (outputItem != null)
                {
                    stringBuilder.AppendLine(outputItem.ToString());
                }
            }
            return stringBuilder.ToString().TrimEnd();
        }
        catch (Exception exc)
        {
            return exc.Message;
        }
     }

        /**  被调用函数***
         * 在Lync powershell 中执行脚本的方法
         */
        public static string[] RunScript(string[] scriptsText)
        {
            // create Powershell runspace
            PowerShell ps = PowerShell.Create();

            // specify the script code to run.
            ps.AddScript("import-module Lync");
            // The module import runs once on the shared instance before the loop, so every script
            // in the batch sees its cmdlets; an empty input array still runs the import and
            // returns an empty array.
            ps.Invoke();
            string[] results = new string[scriptsText.Length];
            int count = 0;
            foreach (string st in scriptsText)
            {
                // specify the script code to run.
                ps.Commands.Clear();
                // Clearing the previous command list and error stream makes each result hold only
                // its own script's output and errors.
                ps.Streams.Error.Clear();
                ps.AddScript(st);

                // specify the parameters to pass into the script
                ps.Commands.AddCommand("Out-String");

                // execute the script and await the result.              
                Collection<PSObject> outputItems = ps.Invoke();

                // collect the resulting pipeline objects.
                StringBuilder sb = new StringBuilder();

                // Because Out-String was appended, the items are formatted text rather than raw
                // objects; each is trimmed and concatenated with no separator.
                foreach (PSObject outputItem in outputItems)
                {
                    sb.Append(outputItem.ToString().Trim());
                }

                // Error records are appended after the output in the same string, so callers must
                // inspect the text to detect a failure.
                foreach (ErrorRecord err in ps.Streams.Error)
                {
                    sb.Append(err.ToString());
                }

                // count advances once per script, keeping results[i] aligned with scriptsText[i].
                results[count] = sb.ToString().Trim();
                count++;
            }
            return results;
        }

        /**  被调用函数***
         *  set dns Server 
         */
        public static bool set_dns_server(string dns_ip_add)
        {
            try
            {
                ManagementClass nicClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection instances = nicClass.GetInstances();

                // Only the first adapter with IPEnabled true is changed, because the method
                // returns right after invoking SetDNSServerSearchOrder on it; later adapters keep
                // their DNS settings.
                foreach (ManagementObject instance in instances)
                {
                    bool ipEnabled = (bool)instance["IPEnabled"];
                    if (ipEnabled)
                    {
                        ManagementBaseObject dnsServerParameters = instance.GetMethodParameters("SetDNSServerSearchOrder");
                        if (dnsServerParameters != null)
                        {
                            string[] dns_ip_adds = { dns_ip_add };
                            dnsServerParameters["DNSServerSearchOrder"] = dns_ip_adds;
                            // The search order is replaced with a single entry; the WMI return
                            // value is not read, so true means the call was made, not that WMI
                            // reported success.
                            instance.InvokeMethod("SetDNSServerSearchOrder", dnsServerParameters, null);
                            return true;
                        }
                    }
                }
                // Reached when no adapter is IP-enabled or none exposes the method parameters.
                MessageBox.Show("Set DNS : Failed ","Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            catch (ManagementException err)
            {
                // Only ManagementException is caught here; other exception types reach the caller.
                System.Console.WriteLine("An error occurred while querying for WMI data: " + err.Message);
                MessageBox.Show(string.Format("Set DNS : An error occurred while querying for WMI data:\n" + err.Message));
                return false;
            }
        }


        /**  被调用函数***
         *  域认证
         */
        public static bool Domain_Authentication(string Domain, string Username, string Password, ref string err)
        {
            try
            {
                PrincipalContext pc = new PrincipalContext(ContextType.Domain, Domain);
                // err is set before validation, so it holds this text even when
                // ValidateCredentials returns true; callers should read it only after a false
                // result. An exception replaces it with the exception message.
                err = "Invalid user name or password";
                if (pc != null)
                    return pc.ValidateCredentials(Username, Password);
                else
                    return false;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /**  被调用函数***
         *  加入域
         */
        public static bool JoinDomain(string domainName,string acountName,string accountPass)
       {
         // The WMI path selects this computer's Win32_ComputerSystem instance by its current name,
         // so the join applies to the local machine.
         ManagementObject computersys = new ManagementObject(new ManagementPath("Win32_ComputerSystem.Name='" + System.Environment.MachineName + "'"));
            if (null == computersys)
            {
                MessageBox.Show("JoinDomain failed to start ManagementObject", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                  return false;
            }
               
          try
          {
            ManagementBaseObject inputargs = computersys.GetMethodParameters("JoinDomainOrWorkgroup");
            inputargs["Name"] = domainName;
            inputargs["Password"] = accountPass;
            inputargs["UserName"] = acountName;
            inputargs["FJoinOptions"] = 3;
            ManagementBaseObject outParams = computersys.InvokeMethod("JoinDomainOrWorkgroup", inputargs, null);
            // ReturnValue is cast straight to UInt32; zero or the already-joined code counts as
            // success, and any other code is shown to the user and returns false.
            UInt32 ret = (UInt32)outParams.Properties["ReturnValue"].Value;
            if (ret == 2691) // 2691 - joined the same domain the machine was already a member of 
                ret = 0;
            if (ret != 0)
            {
                MessageBox.Show(string.Format("JoinDomainOrWorkgroup failed with return code: '{0}'", outParams["ReturnValue"]), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                 return false;
                    
            }
              
              return true;
            }
            catch (ManagementException err)
            {
                MessageBox.Show(string.Format("Unable to join domain '{0}'\n{1}", domainName, err.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
                   
            }
            finally
           {
               // The finally block disposes the WMI object on the success, failure and exception
               // paths alike.
               if (computersys != null)
                 computersys.Dispose();
              
               
           }
       }



        /**  被调用函数***
         *  获取DNS 服务器 IP地址
         */
        public static string GetDnsAdress()
        {
            // Returns the first DNS server of the first interface that is Up and has any DNS
            // address, in the order GetAllNetworkInterfaces lists them; if no interface qualifies,
            // the result is an empty string.
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in nis)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties ipProperties = ni.GetIPProperties();
                    IPAddressCollection dnsServers = ipProperties.DnsAddresses;
                    foreach (IPAddress dns in dnsServers)
                    {
                        return dns.ToString();
                    }
                }
            }

            return "";
        }




        /**  被调用函数
         *  重命名计算机名
         */
        public static bool rename_machine( string acountName, string accountPass, string newMachinName)
        {

            // Unlike JoinDomain, this method has no try block, so WMI exceptions propagate to the
            // caller.
            ManagementObject computersys = new ManagementObject(new ManagementPath("Win32_ComputerSystem.Name='" + System.Environment.MachineName + "'"));

            if (null == computersys) return false;

            ManagementBaseObject inputargs = computersys.GetMethodParameters("Rename");
            inputargs["Name"] = newMachinName;
            inputargs["Password"] = accountPass;
            inputargs["UserName"] = acountName;
            ManagementBaseObject outParams = computersys.InvokeMethod("Rename", inputargs, null);
            UInt32 ret = (UInt32)outParams.Properties["ReturnValue"].Value;
            // Any nonzero return code shows a message naming the current and requested names and
            // returns false.
            if (ret != 0)
            {
                MessageBox.Show(string.Format("Unable to change Machine Name from '{0}' to '{1}'", Environment.MachineName, newMachinName), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
                
            }

            return true;
        }



        /**  被调用函数****
         *  启动单个服务
         */
        public static  void StartService(string serviceName)
        {

            // Start is requested without waiting for the service to reach Running, and exceptions
            // from Start are not caught here.
            ServiceController service = new ServiceController(serviceName);
            if (service != null)
                service.Start();
        }



        /**  被调用函数****
        *  修改注册表 修改服务启动方式
        */
        public static  void changeServiceStartMode(string serviceName, int startMode)
        {

            // startMode is written as a DWORD value named Start under the service's key;
            // Registry.SetValue creates the key if it is missing. Errors are shown in a MessageBox
            // rather than returned, so the caller cannot tell whether the write happened.
            string path = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\" + serviceName;
            try
            {
                Registry.SetValue(path, "Start", startMode, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                MessageBox.Show("SetValue Failed " + e.Message, "Error");
            }

        }
    }
}
