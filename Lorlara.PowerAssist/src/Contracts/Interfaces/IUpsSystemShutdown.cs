/*
 * Declares how to start a timed shutdown, optionally through a script file, and how to cancel it.
 */
namespace Lorlara.PowerAssist.Contracts.Interfaces
{
    public interface IUpsSystemShutdown
    {
        void Shutdown(int timeoutInSeconds, bool enableScriptedShutdown, string scriptedShutdownFilePath);
        void CancelShutdown();
    }
}
