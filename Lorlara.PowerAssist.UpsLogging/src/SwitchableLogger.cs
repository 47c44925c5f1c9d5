using Serilog;
using Serilog.Events;

namespace Lorlara.PowerAssist.UpsLogging
{
   /// <summary>
   /// The logger that Log.Logger is set to: every event goes to the logger last passed to Set, so the
   /// pipeline can be rebuilt without reassigning Log.Logger.
   /// </summary>
   public sealed class SwitchableLogger : ILogger
   {
      public static SwitchableLogger Instance { get; } = new SwitchableLogger();

      private ILogger _logger = Serilog.Core.Logger.None;

      public void Set(ILogger logger, bool disposeExisting)
      {
         var existing = Interlocked.Exchange(ref _logger, logger);
         if (disposeExisting)
            (existing as IDisposable)?.Dispose();
      }

      public void Write(LogEvent logEvent)
      {
         _logger.Write(logEvent);
      }
   }
}
