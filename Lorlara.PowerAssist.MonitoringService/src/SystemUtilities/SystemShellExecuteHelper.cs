/*
 * Runs shell commands and executables on a worker task and sends their error output to the Serilog
 * logger. The two script helpers run a command through bash or cmd.exe and return right away,
 * without waiting for the process. WindowsShellExec runs a named executable and blocks until it
 * exits. MacOrLinuxShellExec runs bash on the calling thread and waits. Every helper except
 * MacOrLinuxShellExec sends its output lines to one shared handler, which a lock serializes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Lorlara.PowerAssist.MonitoringService.SystemUtilities
{
    public static class SystemShellExecuteHelper
    {

        /// <summary>
        /// Output and error callbacks from different processes can fire on different threads. This
        /// lock keeps their log writes from overlapping.
        /// </summary>
        private static readonly object ShellOutputLock = new();

        public static void BashShellExecScript(string cmd)
        {
            // Nothing keeps or awaits this task, so the caller returns before the script finishes,
            // and any exception stays on the task.
            Task.Run(() =>
            {
                // Double quotes in the command are backslash-escaped so the whole command fits
                // inside the quoted argument to bash -c.
                var escapedArgs = cmd.Replace("\"", "\\\"");
                var info = new ProcessStartInfo
                {
                    FileName = "bash",
                    Arguments = $"-c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var process = new Process();
                process.StartInfo = info;
                // This arguments line is sent as non-error output, and the handler ignores
                // non-error output.
                ProcessOnOutputDataReceived(false, $"arguments={process.StartInfo.Arguments}");
                process.OutputDataReceived += (sender, args) => ProcessOnOutputDataReceived(false, args.Data);
                process.ErrorDataReceived += (sender, args) => ProcessOnOutputDataReceived(true, args.Data);
                process.Start();
                // The asynchronous reads must start after Start. Reading both streams keeps the
                // child from blocking on a full pipe while WaitForExit waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
            });
        }

        public static void WindowsShellExecScript(string cmd)
        {
            Task.Run(() =>
            {
                var escapedArgs = cmd.Replace("\"", "\\\"");
                var info = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{escapedArgs}\"",
                    Verb = "runas"
                };
                using var process = new Process();
                process.StartInfo = info;
                ProcessOnOutputDataReceived(false, $"arguments={process.StartInfo.Arguments}");
                process.OutputDataReceived += (sender, args) => ProcessOnOutputDataReceived(false, args.Data);
                process.ErrorDataReceived += (sender, args) => ProcessOnOutputDataReceived(true, args.Data);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
            });
        }

        /// <summary>
        /// Throws ArgumentException when the executable is missing. Because the work runs in a task
        /// and is waited on, the caller gets it wrapped in an AggregateException.
        /// </summary>
        public static void WindowsShellExec(string exeName, string executableFolder, string args)
        {
            var resultTask = Task.Run(() =>
             {
                 // The executable's folder is also used as the process's working directory.
                 string fullPathToEpaExe = Path.Combine(executableFolder, exeName);
                 if (!File.Exists(fullPathToEpaExe))
                 {
                     throw new ArgumentException($"Unable to launch \"{fullPathToEpaExe}\", file not found");
                 }
                var info = new ProcessStartInfo
                 {
                     RedirectStandardOutput = true,
                     RedirectStandardError = true,
                     UseShellExecute = false,
                     WorkingDirectory = executableFolder,
                     CreateNoWindow = true,
                     WindowStyle = ProcessWindowStyle.Hidden,
                     FileName = fullPathToEpaExe,
                     Arguments = string.IsNullOrEmpty(args)? string.Empty : args,
                     Verb = "runas"
                 };
                 using var process = new Process();
                 process.StartInfo = info;
                 ProcessOnOutputDataReceived(false, $"arguments={process.StartInfo.Arguments}");
                 process.OutputDataReceived += (sender, eventArgs) => ProcessOnOutputDataReceived(false, eventArgs.Data);
                 process.ErrorDataReceived += (sender, eventArgs) => ProcessOnOutputDataReceived(true, eventArgs.Data);
                 process.Start();
                 process.BeginOutputReadLine();
                 process.BeginErrorReadLine();
                 process.WaitForExit();
             });
            // Blocks the caller until the process exits, unlike the script helpers.
            resultTask.Wait();
        }

        /// <summary>
        /// Only error-stream lines are logged, at Error level. Standard output lines are ignored.
        /// </summary>
        private static void ProcessOnOutputDataReceived(bool isError, string data)
        {
            lock (ShellOutputLock)
            {
                if (isError)
                {
                    Serilog.Log.Logger.Error($"{data}");
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the calling thread and waits for bash to exit. Nothing reads the
        /// output.
        /// </summary>
        public static void MacOrLinuxShellExec(string cmd)
        {
            var escapedArgs = cmd.Replace("\"", "\\\"");

            using var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\""
                }
            };
            process.Start();
            process.WaitForExit();
        }

    }
}
