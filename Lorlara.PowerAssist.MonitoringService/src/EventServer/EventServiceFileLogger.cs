/*
 * Adapts MQTTnet's logger interface to Serilog. Each entry gets a timestamp, padded source and
 * level columns and any exception text, and is then logged at a matching Serilog level.
 */
using MQTTnet.Diagnostics.Logger;
using Serilog;
using System;
using System.Text;

namespace Lorlara.PowerAssist.MonitoringService.EventServer;

public class EventServiceFileLogger : IMqttNetLogger
{
	public bool IsEnabled { get; private set; }
	private readonly object _lock = new object();

	public EventServiceFileLogger(bool isEnabled)
	{
		IsEnabled = isEnabled;
	}

	public void SetConfig(bool isEnabled)
	{
		IsEnabled = isEnabled;
	}

	public void Publish(MqttNetLogLevel logLevel, string source, string message, object[] parameters, Exception exception)
	{
		if (parameters?.Length > 0)
		{
			// The message is treated as a composite format string only when parameters are given;
			// for example, "Client {0}" with ["a"] becomes "Client a".
			message = string.Format(message, parameters);
		}

		lock (_lock)
		{
			var sb = new StringBuilder();
			var src = $"[{source}]";
			var lv = $"[{logLevel}]";
			sb.AppendLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss.fff}] - MQTT - {src,-30}\t{lv,-12}\t{message}");

			if (exception != null)
			{
				sb.AppendLine(exception.ToString());
			}

			switch (logLevel)
			{
				// Verbose is logged at Information, and any level not listed throws.
				case MqttNetLogLevel.Verbose:
				case MqttNetLogLevel.Info:
					Log.Logger.Information(sb.ToString());
					break;
				case MqttNetLogLevel.Warning:
					Log.Logger.Warning(sb.ToString());
					break;
				case MqttNetLogLevel.Error:
					Log.Logger.Error(sb.ToString());
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, null);
			}
		}
	}
}
