using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;

using NLog;
using System.Security.Cryptography;
using System.Threading;

namespace TordalorHttpCfg
{
    class RunFile
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        const Int32 _maxRunningProcesses = 10;

        const String _fileDirerctory = "admin-scripts";

        StringBuilder _stdoutSb = new StringBuilder(256, 4096);
        StringBuilder _stderrSb = new StringBuilder(256, 1024);
        String _key; // key of the async process, kept for use after it has exited

        static Int32 _runningProcesses = 0; // keep count of running processes
        static object _syncRoot = new Object(); // used to keep _asyncDict consistent
        static Dictionary<Int32, RunFile> _asyncDict = new Dictionary<Int32, RunFile>(); // id => instance

        static readonly byte[] _keySecret = CreateKeySecret();

        static byte[] CreateKeySecret()
        {
            byte[] secret = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(secret);
            }
            return secret;
        }

        /// <summary>
        /// Create a keyed hash of the process based on this:
        /// "*processId*" + "*startTime*" + 'tordalor'
        /// </summary>
        /// <param name="process">live process you want to key</param>
        /// <returns>hex key string</returns>
        static string GetProcessKey(Process process)
        {
            string processData = process.Id + process.StartTime.Ticks.ToString() + "tordalor";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(processData);
            using (var hmac = new HMACSHA256(_keySecret))
            {
                bytes = hmac.ComputeHash(bytes);
            }

            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2").ToLower());
            }

            return sb.ToString();
        }

        public RunResult Start(String fileName, String argsStr, int maxWaitSecs)
        {
            if (_runningProcesses >= _maxRunningProcesses)
            {
                throw new InvalidOperationException(String.Format("Maximum number of processes ({0}) already running", _maxRunningProcesses));
            }

            String fileNameToUse;
            String execDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _fileDirerctory);

            if (!String.IsNullOrEmpty(Path.GetDirectoryName(fileName)))
            {
                // has directory. Must be a full name, and its name with '.allowed' appended must exist in the admin directory
                // and hold this full name on a line of its own
                if (Path.IsPathRooted(fileName))
                {
                    var onlyFileName = Path.GetFileName(fileName);
                    var allowedFile = Path.Combine(execDir, onlyFileName + ".allowed");
                    if (File.Exists(allowedFile) && File.ReadAllLines(allowedFile).Select(line => line.Trim()).Contains(fileName))
                    {
                        fileNameToUse = fileName;
                    }
                    else
                    {
                        throw new SecurityException("not allowed to run this file");
                    }
                }
                else
                {
                    throw new ArgumentException("relative file name not allowed");
                }
            }
            else
            {
                fileNameToUse = Path.Combine(execDir, fileName);
            }

            String execWorkDir = Path.Combine(execDir, "admin-work-dir");
            if (!Directory.Exists(execWorkDir))
            {
                Directory.CreateDirectory(execWorkDir);
            }

            log.Info("Try to create process '{0}' with args '{1}' and maxWaitSecs {2}", fileNameToUse, argsStr, maxWaitSecs);

            // Decide process startup parameters

            ProcessStartInfo psi = new ProcessStartInfo(fileNameToUse);
            if (!String.IsNullOrEmpty(argsStr))
            {
                psi.Arguments = argsStr;
            }
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false; // needed for the redirect capabilities
            psi.WorkingDirectory = execWorkDir;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            Process process = new Process();
            process.StartInfo = psi;
            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);

            // start the process!
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Interlocked.Increment(ref _runningProcesses);
            Int32 pid = process.Id;
            log.Info("Process ID {0} started. Total processes: {1}", pid, _runningProcesses);
            if (maxWaitSecs == 0)
            {
                _key = GetProcessKey(process);
                // Hooked once the readers run and the count is raised: a process that has already
                // ended raises Exited at once, and its handler may close process from here on.
                process.Exited += new EventHandler(process_Exited);
                process.EnableRaisingEvents = true; // enable process Exited event only for async execution
            }

            var runResult = new RunResult();

            // if maxWaitSecs > 0 wait for process to finish withing maxWaitSecs seconds.
            // 'maxWaitSecs == 0' will return with process info to be used for later polling
            if (maxWaitSecs > 0)
            {
                if (!process.WaitForExit(maxWaitSecs * 1000))
                {
                    log.Warn("Process '{0}' has not terminated after {1} seconds. Killing it", fileNameToUse, maxWaitSecs);
                    process.Kill();
                    process.Close();
                    process.Dispose();
                    if (Interlocked.Decrement(ref _runningProcesses) < 0)
                    {
                        _runningProcesses = 0;
                    }

                    throw new TimeoutException(String.Format("Process '{0}' has not terminated after {1} seconds.", fileNameToUse, maxWaitSecs));
                }

                process.WaitForExit(); // the timed wait doesn't wait for the stdout/stderr readers
                runResult.ExitCode = process.ExitCode;
                if (Interlocked.Decrement(ref _runningProcesses) < 0)
                {
                    _runningProcesses = 0;
                }

                log.Info("Process {0} as exited. Total running processes: {1}", process.Id, _runningProcesses);
                process.Close(); // each call to start() must have a matching call to close()
                process.Dispose();

                runResult.Id = 0;
                runResult.Stdout = _stdoutSb.ToString();
                runResult.Stderr = _stderrSb.ToString();
            }
            else
            {
                lock (_syncRoot)
                {
                    _asyncDict[pid] = this;
                }
                runResult.Id = pid;
                runResult.Key = _key;
            }

            return runResult;
        }

        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                // !!! Be carefull with logging not to deadlock Process ?
                try
                {
                    _stderrSb.Append(e.Data);
                    _stderrSb.Append(Environment.NewLine);
                }
                catch (Exception)
                {
                    // do not logg error
                }
            }
        }
        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                // !!! Be carefull with logging not to deadlock Process ?
                try
                {
                    _stdoutSb.Append(e.Data);
                    _stdoutSb.Append(Environment.NewLine);
                }
                catch (Exception)
                {
                    // do not logg error
                }
            }
        }

        static void process_Exited(object sender, EventArgs e)
        {
            using (Process process = sender as Process)
            {
                process.WaitForExit(); // let the output readers finish before the close below
                if (Interlocked.Decrement(ref _runningProcesses) < 0)
                {
                    _runningProcesses = 0;
                }
                log.Info("Process {0} as exited. Total running processes: {1}", process.Id, _runningProcesses);
                process.Close(); // each call to start must have a matching call to close
            }
        }

        public static RunResult Stop(Int32 pid, string key)
        {
            using (Process process = FindProcess(pid))
            {
                bool isLive = process != null && GetProcessKey(process) == key;
                if (!isLive && !IsTrackedKey(pid, key))
                {
                    if (process != null)
                    {
                        process.Close(); // each call to start must have a matching call to close
                    }
                    throw new InvalidOperationException("Invalid key for process");
                }
                log.Info("Trying to stop process {0}", pid);
                if (!isLive || process.HasExited)
                {
                    log.Warn("Process {0} has already exited", pid);
                }
                else
                {
                    process.Kill();
                    log.Info("Killed process {0}", pid);
                }

                // the running count is updated by the Exited handler of the started process

                if (process != null)
                {
                    process.Close(); // each call to start must have a matching call to close
                }

                RunFile runFile;
                lock (_syncRoot)
                {
                    if (_asyncDict.TryGetValue(pid, out runFile))
                    {
                        _asyncDict.Remove(pid);
                    }
                    else
                    {
                        throw new ArgumentException(String.Format("Cannot find information for process {0}", pid));
                    }
                }//lock

                return new RunResult()
                {
                    Stdout = runFile._stdoutSb.ToString(),
                    Stderr = runFile._stderrSb.ToString()
                };
            }
        }

        private static Process FindProcess(Int32 pid)
        {
            try
            {
                return Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return null; // process is no longer running
            }
        }

        private static bool IsTrackedKey(Int32 pid, string key)
        {
            lock (_syncRoot)
            {
                RunFile runFile;
                return _asyncDict.TryGetValue(pid, out runFile) && runFile._key == key;
            }
        }


    }
}
