/*
 * Drives the Google Play and App Store systems against the Prime31 store stubs. It covers loading
 * products, retrying empty answers and failed purchases, receipts and test accounts. Each test
 * sets the store's behaviour before Boot with StoreSells, SetPaid or SetFailed, then advances time
 * with Frames.
 */
using System;
using System.Linq;
using System.Text;
using Prime31;
using Xunit;
using zaltanix.corebase;
using zaltanix.inapp;

namespace zaltanix.tests
{
    public class Prime31Tests : Harness
    {
        [Fact]
        public void GooglePlayAsksForEachKnownSkuOnceAndLoadsTheAnswer()
        {
            // The model lists gems twice and an SKU with no in-app model; the asserts below show
            // that both the duplicate and the unknown SKU are dropped.
            container.Bind<IGameStaticModel>().FromInstance(new GameStaticModel(new[] {"gems", "unknown", "coins", "gems"},
                new[] {new InAppStaticModel {sku = "gems"}, new InAppStaticModel {sku = "coins"}}));
            StoreSells("gems", "coins", "other");
            NativeInAppSystemGooglePlay system = Boot<NativeInAppSystemGooglePlay>();
            // On Google Play nothing is requested during Boot; the request and its answer come
            // within the next frames.
            Assert.Equal(0, Sent("InApps/Data"));

            Frames(2);
            Assert.Equal(new[] {"gems", "coins"}, system.Skus);
            Assert.True(system.areNativeInAppsLoaded);
            Assert.Equal(new[] {"gems", "coins"}, system.nativeInApps.Keys);
            Assert.Equal("USD", analytics.currencyCode);
            // The request and OK-answer events come first, then one event per loaded SKU; "other",
            // which the store sells but the game does not list, is never loaded.
            Assert.Equal(new[] {"REQUESTED", "RECEIVED_OK", "gems", "coins"}, analytics.designEvents.Select(sent => sent.id));
            Assert.Empty(analytics.errorEvents);
            Assert.Equal(new[] {"gems", "coins"}, GoogleIAB.consumed);
        }

        [Fact]
        public void GooglePlayReportsBillingNotSupported()
        {
            GoogleIAB.billingSupported = false;
            Boot<NativeInAppSystemGooglePlay>();
            Frames(2);

            Assert.Contains("Error: #Assertion# InApp purchase not supported", log.ToString());
            Assert.Equal(0, Sent("InApps/Data"));
        }

        [Fact]
        public void AppStoreAsksAtInitializeAndReportsTheSkusTheStoreLacks()
        {
            StoreSells("gems");
            NativeInAppSystemAppStore system = Boot<NativeInAppSystemAppStore>();
            // Unlike Google Play, the App Store system sends its request during Boot, before any
            // frame.
            Assert.Equal(1, Sent("InApps/Data", "REQUESTED"));

            Frames(1);
            Assert.Equal(new[] {"gems"}, system.nativeInApps.Keys);
            // The store lacks coins, so the list is reported invalid and coins is named in a
            // missing-SKU error.
            Assert.Equal(new[] {"INAPP_LIST_INVALID", "SKU_MISSING_INAPP"}, analytics.errorEvents.Select(sent => sent.id));
            Assert.Contains("SKU coins", analytics.errorEvents[1].message);
        }

        [Fact]
        public void AnEmptyAnswerIsAskedAgainAfterAGrowingDelay()
        {
            settings.initialRetryDelay = 1;
            settings.delayPerAditionalRetry = 2;
            NativeInAppSystemAppStore system = Boot<NativeInAppSystemAppStore>();

            // Nothing is sold, so every answer is empty. With 0.5 s frames the second request
            // falls in (1.0, 1.5] s and the third in (4.5, 5.0] s. That fits a 1 s wait after the
            // first empty answer and 1 + 2 = 3 s after the second.
            Frames(2);
            Assert.False(system.areNativeInAppsLoaded);
            Assert.Equal(1, Sent("InApps/Data", "REQUESTED"));
            Frames(1);
            Assert.Equal(2, Sent("InApps/Data", "REQUESTED"));
            Frames(6);
            Assert.Equal(2, Sent("InApps/Data", "REQUESTED"));
            Frames(1);
            Assert.Equal(3, Sent("InApps/Data", "REQUESTED"));
            Assert.Equal(new[] {"1", "2"}, analytics.designEvents.Where(sent => sent.id == "RECEIVED_FAILED").Select(sent => sent.parameters["tries"]));
        }

        [Fact]
        public void AppStorePurchaseIsCanceledByDefaultAndPaidWithTheStoresReceipt()
        {
            NativeInAppSystemAppStore system = Boot<NativeInAppSystemAppStore>();
            Buy(system);
            Frames(1);
            Assert.Equal(PURCHASE_RESULT.CANCEL, result);
            Assert.Equal(1, Sent("InApps/Native/Canceled", "gems"));

            // Until SetPaid the stub store cancels the purchase; after it the receipt is base64 of
            // a JSON text naming the product.
            StoreKitBinding.SetPaid();
            Buy(system);
            Frames(1);
            Assert.Equal(PURCHASE_RESULT.SUCCESS, result);
            Assert.Contains("\"productId\":\"gems\"", Encoding.UTF8.GetString(Convert.FromBase64String(system.receipt)));
            Assert.Equal(1, Sent("InApps/Native/Success", "gems"));
        }

        [Fact]
        public void AppStoreNetworkErrorIsRetriedUpToMaxTriesThenFails()
        {
            settings.maxPurchaseTries = 1;
            StoreKitBinding.SetFailed((int) NativeInAppSystemAppStore.EError.NotConnectedtoInternet);
            NativeInAppSystemAppStore system = Boot<NativeInAppSystemAppStore>();
            Buy(system);
            Frames(3);

            Assert.Equal(PURCHASE_RESULT.ERROR, result);
            // maxPurchaseTries counts retries after the first try. A value of 1 gives two native
            // failures, each with an error event ending in the error name, and one client failure.
            Assert.Equal(2, Sent("InApps/Native/Failed", "gems"));
            Assert.Equal(2, analytics.errorEvents.Count(sent => sent.id == "FAILED_INAPP_gems" && sent.message.EndsWith("NotConnectedtoInternet")));
            Assert.Equal(1, Sent("InApps/Client/Failed", "gems"));
        }

        [Fact]
        public void GooglePlayPaidPurchaseIsConsumedAndKeepsItsReceipt()
        {
            GoogleIAB.SetPaid("GPA.1234");
            NativeInAppSystemGooglePlay system = Boot<NativeInAppSystemGooglePlay>();
            Buy(system);
            // The minimized check is turned off as the purchase starts and stays off through the
            // frame that delivers SUCCESS; it is back on one frame later.
            Assert.True(restartManager.isMinimizedCheckDisabled);

            Frames(1);
            Assert.Equal(PURCHASE_RESULT.SUCCESS, result);
            Assert.True(restartManager.isMinimizedCheckDisabled);
            Frames(1);
            Assert.False(restartManager.isMinimizedCheckDisabled);
            Assert.Equal(new[] {"gems"}, GoogleIAB.consumed);
            Assert.Contains("GPA.1234", system.receipt);
            Assert.NotEmpty(system.signature);
            Assert.False(system.isTestAccount);
            Assert.Equal(1, Sent("InApps/Client/Success", "gems"));
        }

        [Fact]
        public void GooglePlayPurchaseWithoutOrderIdIsATestAccount()
        {
            // A paid purchase with a null order id marks the buyer as a test account.
            GoogleIAB.SetPaid(null);
            NativeInAppSystemGooglePlay system = Boot<NativeInAppSystemGooglePlay>();
            Buy(system);
            Frames(1);

            Assert.Equal(PURCHASE_RESULT.SUCCESS, result);
            Assert.True(system.isTestAccount);
        }

        [Fact]
        public void GooglePlayUnpaidPurchaseIsCanceledWithoutRetry()
        {
            NativeInAppSystemGooglePlay system = Boot<NativeInAppSystemGooglePlay>();
            Buy(system);
            Frames(1);

            // A cancel is final: one Try, with no retry.
            Assert.Equal(PURCHASE_RESULT.CANCEL, result);
            Assert.Equal(1, Sent("InApps/Client/Try"));
            Assert.Equal(1, Sent("InApps/Client/Canceled"));
        }

        [Fact]
        public void GooglePlayBadResponseIsRetriedUpToMaxTriesAndASecondPurchaseIsIgnored()
        {
            settings.maxPurchaseTries = 2;
            GoogleIAB.SetFailed("Unable to buy item (response: -1002:Bad response received)", -1002);
            NativeInAppSystemGooglePlay system = Boot<NativeInAppSystemGooglePlay>();
            Buy(system);
            // This second Buy comes while gems is still in flight and is ignored, so only one
            // Start event is sent.
            Buy(system, "coins");
            Frames(5);

            Assert.Equal(PURCHASE_RESULT.ERROR, result);
            Assert.Equal(1, Sent("InApps/Client/Start"));
            // maxPurchaseTries 2 gives three tries, the first plus two retries, before the single
            // client failure.
            Assert.Equal(3, Sent("InApps/Client/Try", "gems"));
            Assert.Equal(1, Sent("InApps/Client/Failed"));
        }
    }
}
