/*
 * Starts and cancels an OS shutdown, either through a timed user script or through the platform's
 * shutdown command. A flag turns a repeated Shutdown call into a no-op until the shutdown is
 * cancelled or the scripted shutdown has run. The one-shot timer holds the script path and runs
 * the script through bash or cmd.exe when it fires. Shutdown can be ignored entirely when
 * FlagManager says so.
 */
using Lorlara.PowerAssist.MonitoringService.Flags;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog;

namespace Lorlara.PowerAssist.MonitoringService.SystemUtilities
{
    public class SystemShutdownHelper
    {
        private bool ShutdownInProgress { get; set; }

        private ScriptedSystemShutdownTimer ScriptedShutdownTimer { get; }
        public SystemShutdownHelper()
        {
            ScriptedShutdownTimer = new ScriptedSystemShutdownTimer();
            // The timer is one-shot, so the script runs once for each Shutdown call.
            ScriptedShutdownTimer.AutoReset = false;
            ScriptedShutdownTimer.Elapsed += ScriptedShutdownTimer_Elapsed;
        }

        /// <summary>
        /// Only the sender is used, which is why Shutdown can call this directly with null event
        /// args. Clearing the flag afterwards lets a later Shutdown call run again.
        /// </summary>
        private void ScriptedShutdownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var scriptedShutdownTimer = (ScriptedSystemShutdownTimer)sender;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                SystemShellExecuteHelper.BashShellExecScript(scriptedShutdownTimer.ScriptToExecutePathName);
            }
            else
            {
                SystemShellExecuteHelper.WindowsShellExecScript(scriptedShutdownTimer.ScriptToExecutePathName);
            }
            ShutdownInProgress = false;
        }

        public void Shutdown(int timeoutInSeconds, bool enableScriptedShutdown, string scriptedShutdownFilePath)
        {
            if (FlagManager.IgnorePowerAssistShutdown)
            {
                Log.Information("Shutdown message has been received. Flag to ignore shutdown exists. Shutdown will be ignored!");
                return;
            }
            if (ShutdownInProgress)
            {
                return;
            }

            ShutdownInProgress = true;
            if (enableScriptedShutdown)
            {
                ScriptedShutdownTimer.ScriptToExecutePathName = scriptedShutdownFilePath;
                // A timeout of zero runs the script immediately, without starting the timer.
                if (timeoutInSeconds == 0)
                {
                    ScriptedShutdownTimer_Elapsed(ScriptedShutdownTimer, null);
                    return;
                }
                // Seconds are converted to timer milliseconds. For example, 30 gives 30000.
                ScriptedShutdownTimer.Interval = timeoutInSeconds * 1000;
                ScriptedShutdownTimer.Start();
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start("shutdown", $"/s /t {timeoutInSeconds}");
            }
            else
            {
                // ReSharper disable once StringLiteralTypo
                SystemShellExecuteHelper.MacOrLinuxShellExec(timeoutInSeconds == 0 ? "sudo shutdown -h now" : $"sudo shutdown -h +{(timeoutInSeconds + 59) / 60}");
            }
        }

        /// <summary>
        /// Does nothing unless a shutdown was started by this instance. The cancel path depends on
        /// the platform.
        /// </summary>
        public void CancelShutdown()
        {
            if (!ShutdownInProgress)
            {
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A running timer means the scripted path is still waiting, so stopping it is
                // enough. Otherwise the pending Windows shutdown is aborted with /a.
                if (ScriptedShutdownTimer.Enabled)
                {
                    ScriptedShutdownTimer.Stop();
                }
                else
                {
                    Process.Start("shutdown", "/a");
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                ScriptedShutdownTimer.Stop();
                // ReSharper disable once StringLiteralTypo
                SystemShellExecuteHelper.MacOrLinuxShellExec("sudo killall shutdown");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                ScriptedShutdownTimer.Stop();
                // ReSharper disable once StringLiteralTypo
                SystemShellExecuteHelper.MacOrLinuxShellExec("sudo shutdown -c");
            }
            ShutdownInProgress = false;
        }

    }

    /// <summary>
    /// A timer that carries the path of the script to run when it fires.
    /// </summary>
    public class ScriptedSystemShutdownTimer : System.Timers.Timer
    {
        public string ScriptToExecutePathName = string.Empty;
    }
}
