using System.Collections.Generic;

namespace Zaltanix.Core.Analytics
{
    public interface IAnalyticsProvider
    {
        void SendEvent(DesignEvent designEvent);
        void SendEvent(ErrorEvent errorEvent);
        void SetCurrencyCode(string currencyCode);
    }

    public class DesignEvent
    {
        public string id { get; }
        public Dictionary<string, string> parameters { get; }
        public string[] categories { get; }

        public DesignEvent(string id, Dictionary<string, string> parameters, string[] categories)
        {
            this.id = id;
            this.parameters = parameters;
            this.categories = categories;
        }
    }

    public class ErrorEvent
    {
        public enum ESeverity
        {
            Debug,
            Info,
            Error
        }

        public string id { get; }
        public ESeverity severity { get; }
        public string message { get; }

        public ErrorEvent(string id, ESeverity severity, string message)
        {
            this.id = id;
            this.severity = severity;
            this.message = message;
        }
    }
}
