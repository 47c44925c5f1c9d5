using Lorlara.PowerAssist.Contracts.Data.Error;

namespace Ups.MonitoringClient.Monitoring
{
    /// <summary>
    /// The result of a call to another service: the data when it succeeded, else the error.
    /// </summary>
    public class MonitoringClientResponse<T>
    {
        public MonitoringClientResponse(T data)
        {
            Succeeded = true;
            Data = data;
        }

        public MonitoringClientResponse(PowerAssistError error)
        {
            Error = error;
        }

        public bool Succeeded { get; }
        public T Data { get; }
        public PowerAssistError Error { get; }
    }
}
