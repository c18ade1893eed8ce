/*
 * Runs NativeInAppSystemUnity over the stub UnityPurchasing and its product catalogue. It checks
 * loading, subscriptions, failed purchases and how ProcessPurchase reads receipts. Most tests boot
 * through BootOnCatalogue, which spends one frame so that the products are loaded.
 */
using System;
using UnityEngine.Purchasing;
using Xunit;
using zaltanix.inapp;

namespace zaltanix.tests
{
    public class UnityIapTests : Harness
    {
        private NativeInAppSystemUnity BootOnCatalogue()
        {
            // gems sets no type, while vip is a 30-day subscription whose 7-day introductory price
            // of 0 makes one free-trial cycle.
            ProductCatalog.defaultCatalog.allProducts.Add(new ProductCatalogItem {id = "gems", price = 0.99m});
            ProductCatalog.defaultCatalog.allProducts.Add(new ProductCatalogItem
            {
                id = "vip", type = ProductType.Subscription, price = 4.99m, subscriptionDays = 30,
                introductoryPrice = "0", introductoryDays = 7, introductoryCycles = 1
            });
            NativeInAppSystemUnity system = Boot<NativeInAppSystemUnity>();
            Frames(1);
            return system;
        }

        [Fact]
        public void InitializeLoadsTheCatalogue()
        {
            NativeInAppSystemUnity system = BootOnCatalogue();

            Assert.True(system.areNativeInAppsLoaded);
            Assert.Equal(new[] {"gems", "vip"}, system.nativeInApps.Keys);
            // The catalogue's decimal 4.99 comes back as the text $4.99.
            Assert.Equal("$4.99", system.nativeInApps["vip"].price);
            // Nothing has been bought in this test, so no subscription is owned.
            Assert.Empty(system.nativeSubcriptions);
        }

        [Fact]
        public void AnEmptyCatalogueFailsToInitializeWithAnErrorEvent()
        {
            NativeInAppSystemUnity system = Boot<NativeInAppSystemUnity>();
            Frames(1);

            Assert.False(system.areNativeInAppsLoaded);
            Assert.Equal("NoProductsAvailable", Assert.Single(analytics.errorEvents).id);
        }

        [Fact]
        public void ABoughtSubscriptionAnswersItsStateAndIsOwnedAtTheNextStart()
        {
            UnityPurchasing.SetPaid(true);
            NativeInAppSystemUnity system = BootOnCatalogue();
            Buy(system, "vip");
            Frames(1);

            Assert.Equal(PURCHASE_RESULT.SUCCESS, result);
            Assert.Contains("\"productId\":\"vip\"", system.receipt);
            Assert.NotEmpty(system.signature);
            INativeSubscription subscription = system.nativeSubcriptions["vip"];
            // Expiry is 30 days after purchase to three decimal places; almost no time has passed,
            // so just under 30 days remain.
            Assert.Equal(30, (subscription.GetExpireDate() - subscription.GetPurchaseDate()).TotalDays, 3);
            Assert.InRange(subscription.GetRemainingTime().TotalDays, 29.9, 30);
            Assert.Equal("0", subscription.GetIntroductoryPrice());
            Assert.Equal(TimeSpan.FromDays(7), subscription.GetIntroductoryPricePeriod());
            Assert.Equal(1, subscription.GetIntroductoryPricePeriodCycles());
            Assert.True(subscription.IsAutoRenewing());
            Assert.False(subscription.IsCancelled());
            Assert.False(subscription.IsExpired());
            // An introductory price of 0 over a 7-day period counts as a free trial as well as an
            // introductory period.
            Assert.True(subscription.IsFreeTrial());
            Assert.True(subscription.IsIntroductoryPricePeriod());
            Assert.True(subscription.IsSubscribed());

            // The store stubs keep their static state until the next Harness constructor, so a
            // fresh system booted in the same test finds vip already owned.
            NativeInAppSystemUnity next = Boot<NativeInAppSystemUnity>();
            Frames(1);
            Assert.True(next.nativeSubcriptions["vip"].IsFreeTrial());
        }

        [Fact]
        public void ASubscriptionWithoutInfoAnswersTheDefaults()
        {
            // Without info each getter falls back to a default instead of throwing.
            NativeSubscriptionUnity subscription = new NativeSubscriptionUnity(null);

            Assert.Equal(DateTime.MinValue, subscription.GetExpireDate());
            Assert.Equal(TimeSpan.MinValue, subscription.GetRemainingTime());
            Assert.Null(subscription.GetIntroductoryPrice());
            Assert.Equal(0, subscription.GetIntroductoryPricePeriodCycles());
            Assert.False(subscription.IsSubscribed());
        }

        [Fact]
        public void AnUnpaidPurchaseFailsWithAnErrorEvent()
        {
            // No retries are allowed, so the unpaid store's failure ends the purchase.
            settings.maxPurchaseTries = 0;
            NativeInAppSystemUnity system = BootOnCatalogue();
            Buy(system);
            Frames(1);

            Assert.Equal(PURCHASE_RESULT.ERROR, result);
            Assert.Equal("Purchase failed", Assert.Single(analytics.errorEvents).id);
            Assert.Equal(1, Sent("InApps/Client/Failed", "gems"));
        }

        /// <summary>
        /// A Payload that is not JSON is kept as the receipt text, with an empty signature; a
        /// receipt with no Payload is an error and leaves both null.
        /// </summary>
        [Theory]
        [InlineData("{\"Payload\":\"not json\"}", PURCHASE_RESULT.SUCCESS, "not json", "")]
        [InlineData("{\"Store\":\"StandIn\"}", PURCHASE_RESULT.ERROR, null, null)]
        public void ProcessPurchaseReadsTheReceiptPayload(string storeReceipt, PURCHASE_RESULT expected, string receipt, string signature)
        {
            NativeInAppSystemUnity system = BootOnCatalogue();
            // ProcessPurchase is called directly, not through Purchase, so no callback fires and
            // the outcome is read from lastPurchaseResult.
            system.ProcessPurchase(new PurchaseEventArgs(new Product(new ProductDefinition("gems", ProductType.Consumable), null, storeReceipt)));

            Assert.Equal(expected, system.lastPurchaseResult);
            Assert.Equal(receipt, system.receipt);
            Assert.Equal(signature, system.signature);
        }
    }
}
