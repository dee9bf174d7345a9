// The logging service's client, in the form a WCF service reference takes, with only the
// operations Logger calls. The endpoint comes from the application's config file.
namespace LoggerLibrary.LoggerService
{
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "LoggerService.ILoggerService")]
    public interface ILoggerService
    {
        [System.ServiceModel.OperationContractAttribute()]
        void AddLogEntry(System.Guid accountID, System.Nullable<System.Guid> userID, System.DateTime time, string type, string applicationName, System.Collections.Generic.Dictionary<string, string> parameters);

        [System.ServiceModel.OperationContractAttribute()]
        System.DateTime GetServerTime();
    }

    public partial class LoggerServiceClient : System.ServiceModel.ClientBase<LoggerLibrary.LoggerService.ILoggerService>, LoggerLibrary.LoggerService.ILoggerService
    {
        public LoggerServiceClient()
        {
        }

        public void AddLogEntry(System.Guid accountID, System.Nullable<System.Guid> userID, System.DateTime time, string type, string applicationName, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            base.Channel.AddLogEntry(accountID, userID, time, type, applicationName, parameters);
        }

        public System.DateTime GetServerTime()
        {
            return base.Channel.GetServerTime();
        }
    }
}
