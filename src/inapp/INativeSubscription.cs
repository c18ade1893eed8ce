using System;

namespace zaltanix.inapp
{
    public interface INativeSubscription
    {
        DateTime GetExpireDate();
        string GetIntroductoryPrice();
        TimeSpan GetIntroductoryPricePeriod();
        long GetIntroductoryPricePeriodCycles();
        DateTime GetPurchaseDate();
        TimeSpan GetRemainingTime();
        bool IsAutoRenewing();
        bool IsCancelled();
        bool IsExpired();
        bool IsFreeTrial();
        bool IsIntroductoryPricePeriod();
        bool IsSubscribed();
    }
}
