/*
 * Test classes derive from this base. Its constructor resets the static engine, store and
 * catalogue state and rebinds every service, so each test starts from the same bindings. Boot
 * builds a native system and runs the boot task over it. Buy keeps the callback's result, Frames
 * moves simulated time and Sent counts the design events sent.
 */
using System;
using System.IO;
using System.Linq;
using Prime31;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;
using zaltanix.corebase;
using zaltanix.inapp;
using zaltanix.kernel;
using Zaltanix.Core.Analytics;
using Zaltanix.Frameworks.Assertion.Systems;
using Zenject;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zaltanix.tests
{
    // Binds the module as the program does, on an empty engine and unpaid stores; the log goes to `log`.
    public abstract class Harness
    {
        /// <summary>
        /// This container is static and shared by every test, so each binding below replaces the
        /// one the previous test made; the assembly setting that turns off parallel runs keeps two
        /// tests from rebinding it at once.
        /// </summary>
        protected readonly DiContainer container = ProjectContext.Instance.Container;
        protected readonly InAppSettings settings = new InAppSettings();
        protected readonly LogAnalyticsProvider analytics = new LogAnalyticsProvider();
        protected readonly RestartManager restartManager = new RestartManager();
        protected readonly StringWriter log = new StringWriter();
        protected TaskInitNativeInApps bootTask;
        protected PURCHASE_RESULT? result;

        protected Harness()
        {
            // Console output and errors are captured so tests can search the log for lines such as
            // the assertion error text.
            Console.SetOut(log);
            Console.SetError(log);
            Engine.Reset();
            IAP.Reset();
            UnityPurchasing.SetPaid(false);
            ProductCatalog.defaultCatalog = new ProductCatalog();
            container.Bind<InAppSettings>().FromInstance(settings);
            container.Bind<IAnalyticsProvider>().FromInstance(analytics);
            // Two SKUs, gems and coins, each with a matching in-app model; tests that need another
            // list rebind this type.
            container.Bind<IGameStaticModel>().FromInstance(new GameStaticModel(new[] {"gems", "coins"},
                new[] {new InAppStaticModel {sku = "gems"}, new InAppStaticModel {sku = "coins"}}));
            container.Bind<RestartManager>().FromInstance(restartManager);
            container.Bind<IAssertionSystem>().FromInstance(new AssertionSystem());
            container.Bind<IInAppSystem>().FromInstance(new InAppSystem());
            container.Bind<ISalesSystem>().FromInstance(new SalesSystem());
            container.Bind<IInGameSystem>().FromInstance(new InGameSystem());
        }

        protected static void StoreSells(params string[] skus)
        {
            IAP.products = skus.Select(sku => new IAPProduct
            {
                productId = sku, title = sku, price = "$0.99", currencySymbol = "$", currencyCode = "USD", priceValue = 0.99f
            }).ToList();
        }

        protected T Boot<T>() where T : NativeInAppSystem, new()
        {
            T system = new T();
            // The system is bound before the boot task is injected, so an INativeInAppSystem
            // member of the task receives this instance.
            container.Bind<INativeInAppSystem>().FromInstance(system);
            container.Inject(system);
            bootTask = new TaskInitNativeInApps();
            container.Inject(bootTask);
            bootTask.Run();
            return system;
        }

        protected void Buy(INativeInAppSystem system, string sku = "gems")
        {
            // result is nullable, so it stays null until the system calls back.
            system.Purchase(sku, purchaseResult => result = purchaseResult);
        }

        protected static void Frames(int count, float seconds = 0.5f)
        {
            // Each frame advances the engine by the given seconds, so Frames(2) at the default 0.5
            // moves time by 1 s.
            for(int frame = 0; frame < count; frame++)
                Engine.Frame(seconds);
        }

        // How many design events with these categories (and id) were sent
        protected int Sent(string categories, string id = null)
        {
            // Categories are joined with slashes, so {InApps, Client, Start} matches
            // "InApps/Client/Start"; a null id counts events of any id.
            return analytics.designEvents.Count(sent => string.Join("/", sent.categories) == categories && (id == null || sent.id == id));
        }
    }
}
