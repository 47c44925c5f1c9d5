/*
 * Hosts an MQTT broker as a background service on the eventing port from configuration.
 * PublishAsync injects events into that broker through a static server reference. Client connect
 * and disconnect notifications are relayed over the MvvmLight messenger. ExecuteAsync starts the
 * server and then idles until the stopping token is cancelled. If the server stops on its own, it
 * is disposed and started again, but StopAsync sets a flag first so that a deliberate shutdown is
 * not restarted.
 */
using Lorlara.PowerAssist.Configuration;
using Ups.MonitoringClient.Eventing.Events.Client;
using Ups.MonitoringClient.Eventing.Events.Events;
using System;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Server;
using Lorlara.PowerAssist.MonitoringService.MessageHub;

namespace Lorlara.PowerAssist.MonitoringService.EventServer;

public class EventServerBackgroundTask : BackgroundService
{
	private readonly ConfigurationClient _configurationClient;
	/// <summary>
	/// Static so that PublishAsync can reach the server without an instance; it stays null until
	/// the first start and is replaced on each restart.
	/// </summary>
	private static MqttServer _mqttServer;
	private readonly EventServiceFileLogger _logger;
	private bool _mqttShutdownInProgress;

	protected CancellationToken StoppingToken { get; set; }
	
	public EventServerBackgroundTask(ConfigurationClient configurationClient)
	{
		_configurationClient = configurationClient;
		_logger = new EventServiceFileLogger(true);
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{

			StoppingToken = stoppingToken;
			await StartMqttServer().WaitAsync(stoppingToken);

			while (!stoppingToken.IsCancellationRequested)
			{
				// Task.Delay with the token throws TaskCanceledException on shutdown, which the
				// first catch logs as information rather than as an error.
				await Task.Delay(1000, stoppingToken);
			}
		}
		catch (TaskCanceledException e)
		{
			Serilog.Log.Information(e, "Event Server cancelled");
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex,"Event Server encountered an error");
		}
	}

	public static async Task PublishAsync<T>(T message) where T : PowerAssistBaseEvent
	{
		// Messages sent before the server exists are dropped with a warning, not queued.
		if (_mqttServer == null)
		{
			Serilog.Log.Logger.Warning("Attempting to send {0} message - but the MQTT Event Server has not been started yet", typeof(T).Name);
			return;
		}
			
		var msg = PowerAssistEventClient.BuildApplicationMessage(message, nameof(EventServerBackgroundTask));
		await _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg));
	}

	private async Task StartMqttServer()
	{
		var mqttFactory = new MqttServerFactory(_logger);

		var mqttServerOptions = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(_configurationClient.Configuration.ServerConnection.MonitoringServiceEventingEpaPort).Build();

		_mqttServer = mqttFactory.CreateMqttServer(mqttServerOptions);
		_mqttServer.StoppedAsync += MqttServer_StoppedAsync;
		_mqttServer.ClientConnectedAsync += MqttServerClientConnectedAsync;
		_mqttServer.ClientDisconnectedAsync += MqttServerClientDisconnectedAsync;
			
			
		await _mqttServer.StartAsync();

		Serilog.Log.Logger.Information("MQTT Server Started");
	}

	private static Task MqttServerClientDisconnectedAsync(ClientDisconnectedEventArgs arg)
	{
		Messenger.Default.Send(new PowerAssistEventClientConnectionMessage(arg.ClientId, PowerAssistEventClientConnectionMessage.ConnectionTypes.Disconnected));
		return Task.CompletedTask;
	}

	private Task MqttServerClientConnectedAsync(ClientConnectedEventArgs arg)
	{
		Messenger.Default.Send(new PowerAssistEventClientConnectionMessage(arg.ClientId, PowerAssistEventClientConnectionMessage.ConnectionTypes.Connected));
		return Task.CompletedTask;
	}

	/// <summary>
	/// A restart goes through StartMqttServer, which builds a new server and attaches these
	/// handlers to it again.
	/// </summary>
	private async Task MqttServer_StoppedAsync(EventArgs arg)
	{
		if (!_mqttShutdownInProgress)
		{
			Serilog.Log.Warning("Mqtt server was stopped.  Attempting to restart. Subscriptions will need to be re-established");
			_mqttServer.Dispose();
			await StartMqttServer();
		}
	}

	public override async Task StopAsync(CancellationToken cancellationToken)
	{
		ServiceSpecificShutdownAction();
		await base.StopAsync(cancellationToken);
	}

	private void ServiceSpecificShutdownAction()
	{
		// The flag must be set before stopping so that the Stopped handler does not restart the
		// server.
		_mqttShutdownInProgress = true;	
		_mqttServer.StopAsync().Wait(StoppingToken);
	}
}
