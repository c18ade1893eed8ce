// Stand-in for the game's analytics service: logs each event and the currency code, and keeps them for the tests.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zaltanix.Core.Analytics
{
    public class LogAnalyticsProvider : IAnalyticsProvider
    {
        public readonly List<DesignEvent> designEvents = new List<DesignEvent>();
        public readonly List<ErrorEvent> errorEvents = new List<ErrorEvent>();

        public string currencyCode { get; private set; }

        public void SendEvent(DesignEvent designEvent)
        {
            designEvents.Add(designEvent);
            string parameters = designEvent.parameters == null ? string.Empty
                : string.Join(", ", designEvent.parameters.Select(parameter => parameter.Key + "=" + parameter.Value));
            Debug.Log($"#Analytics# design {string.Join("/", designEvent.categories)} {designEvent.id} {parameters}");
        }

        public void SendEvent(ErrorEvent errorEvent)
        {
            errorEvents.Add(errorEvent);
            Debug.Log($"#Analytics# error {errorEvent.id} {errorEvent.severity}: {errorEvent.message}");
        }

        public void SetCurrencyCode(string currencyCode)
        {
            this.currencyCode = currencyCode;
            Debug.Log("#Analytics# currency " + currencyCode);
        }
    }
}
