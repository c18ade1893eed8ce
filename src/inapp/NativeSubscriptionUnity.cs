/*
 * Exposes Unity IAP subscription details through INativeSubscription by wrapping a
 * SubscriptionInfo. Every getter first checks for a null info and returns a fixed default in that
 * case. Dates default to DateTime.MinValue, spans to TimeSpan.MinValue, the introductory price to
 * null, the cycle count to 0 and every flag to false.
 */
using System;
using UnityEngine.Purchasing;

namespace zaltanix.inapp
{
    public class NativeSubscriptionUnity : INativeSubscription
    {
        /// <summary>
        /// May be null; the checks in every getter cover that case.
        /// </summary>
        private SubscriptionInfo _subscriptionInfo;

        public NativeSubscriptionUnity(SubscriptionInfo subscriptionInfo)
        {
            this._subscriptionInfo = subscriptionInfo;
        }

        public DateTime GetExpireDate()
        {
            if(_subscriptionInfo == null)
            {
                // DateTime.MinValue here means no data, so it must not be read as a real purchase
                // date.
                return DateTime.MinValue;
            }
            
            return _subscriptionInfo.getExpireDate();
        }

        public string GetIntroductoryPrice()
        {
            if(_subscriptionInfo == null)
            {
                return null;
            }
            
            return _subscriptionInfo.getIntroductoryPrice();
        }

        public TimeSpan GetIntroductoryPricePeriod()
        {
            if(_subscriptionInfo == null)
            {
                // TimeSpan.MinValue is negative, unlike any real period.
                return TimeSpan.MinValue;
            }
            
            return _subscriptionInfo.getIntroductoryPricePeriod();
        }

        public long GetIntroductoryPricePeriodCycles()
        {
            if(_subscriptionInfo == null)
            {
                return 0;
            }
            
            return _subscriptionInfo.getIntroductoryPricePeriodCycles();
        }

        public DateTime GetPurchaseDate()
        {
            if(_subscriptionInfo == null)
            {
                return DateTime.MinValue;
            }
            
            return _subscriptionInfo.getPurchaseDate();
        }

        public TimeSpan GetRemainingTime()
        {
            if(_subscriptionInfo == null)
            {
                return TimeSpan.MinValue;
            }
            
            return _subscriptionInfo.getRemainingTime();
        }

        public bool IsAutoRenewing()
        {
            if(_subscriptionInfo == null)
            {
                return false;
            }
            
            // Only Result.True gives true. False and Unsupported both give false, so an
            // unsupported check cannot be told apart from a negative answer.
            return _subscriptionInfo.isAutoRenewing() == Result.True;
        }

        public bool IsCancelled()
        {
            if(_subscriptionInfo == null)
            {
                return false;
            }
            
            return _subscriptionInfo.isCancelled() == Result.True;
        }

        public bool IsExpired()
        {
            if(_subscriptionInfo == null)
            {
                return false;
            }
            
            // With no info, IsExpired returns false just as IsSubscribed does, so both can be
            // false at once.
            return _subscriptionInfo.isExpired() == Result.True;
        }

        public bool IsFreeTrial()
        {
            if(_subscriptionInfo == null)
            {
                return false;
            }
            
            return _subscriptionInfo.isFreeTrial() == Result.True;
        }

        public bool IsIntroductoryPricePeriod()
        {
            if(_subscriptionInfo == null)
            {
                return false;
            }
            
            return _subscriptionInfo.isIntroductoryPricePeriod() == Result.True;
        }

        public bool IsSubscribed()
        {
            if(_subscriptionInfo == null)
            {
                return false;
            }
            
            return _subscriptionInfo.isSubscribed() == Result.True;
        }
    }
}
