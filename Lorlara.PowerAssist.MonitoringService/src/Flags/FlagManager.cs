using System;
using System.IO;
using System.Net.NetworkInformation;
using Lorlara.PowerAssist.Configuration;
using Serilog;

namespace Lorlara.PowerAssist.MonitoringService.Flags;

public static class FlagManager
{
	private const string IgnorePowerAssistShutdownFlagName = "IgnorePowerAssistShutdown.flag";

	/// <summary>
	/// This flag is utilized to give the user an option to elect to not let PowerAssist take any kind of shutdown action on a lost of
	/// power status. Essentially you manually disable shutdown xcapability. This could be used, for example during a UPS battery replacement.
	/// </summary>
	public static bool IgnorePowerAssistShutdown
	{
		// Read from disk on every access, so creating or deleting the file takes effect without a
		// restart.
		get
		{
			try
			{
				return File.Exists(Path.Combine(ConfigurationClient.GetConfigFolder().FullName, IgnorePowerAssistShutdownFlagName));
			}
			catch (Exception e)
			{
				// Any failure counts as the flag being absent, so an error can never block a
				// shutdown.
				Log.Error(e, "Error checking for existence of Ignore Power Assist Shutdown Flag. Error ignored and shutdown allowed to proceed.");
				return false;
			}
		}
	}
}
