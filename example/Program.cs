// The start: plays the host's part (what Unity and Zenject do in the game) for the in-app module, on the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prime31;
using UnityEngine;
using UnityEngine.Purchasing;
using zaltanix.corebase;
using zaltanix.inapp;
using zaltanix.injection;
using zaltanix.input;
using zaltanix.kernel;
using Zaltanix.Core.Analytics;
using Zaltanix.Frameworks.Assertion.Systems;
using Zenject;

INativeInAppSystem system = args.Length < 2 ? null : args[0] switch
{
    "GooglePlay" => new NativeInAppSystemGooglePlay(),
    "AppStore" => new NativeInAppSystemAppStore(),
    "Unity" => new NativeInAppSystemUnity(),
    "Other" => new NativeInAppSystemOther(),
    _ => null
};
List<(string sku, float price)> prices = new List<(string sku, float price)>();
foreach(string arg in args.Skip(1))
{
    string[] pair = arg.Split('=');
    if(pair.Length != 2 || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float price))
        system = null;
    else
        prices.Add((pair[0], price));
}

if(system == null)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <GooglePlay|AppStore|Unity|Other> <sku>=<price> [<sku>=<price> ...]");
    return 2;
}

// The store's products, in the chosen store's stand-in
string[] skus = prices.Select(product => product.sku).ToArray();
IAP.products = prices.Select(product => new IAPProduct
{
    productId = product.sku, title = product.sku, description = product.sku, currencySymbol = "$", currencyCode = "USD",
    price = "$" + product.price.ToString(CultureInfo.InvariantCulture), priceValue = product.price
}).ToList();
ProductCatalog.defaultCatalog.allProducts = prices.Select(product => new ProductCatalogItem {id = product.sku, price = (decimal) product.price}).ToList();

DiContainer container = ProjectContext.Instance.Container;
void Bind<T>(T instance)
{
    container.Bind<T>().FromInstance(instance);
    container.Inject(instance);
}

Bind(new InAppSettings());
Bind<IAnalyticsProvider>(new LogAnalyticsProvider());
Bind<IGameStaticModel>(new GameStaticModel(skus, skus.Select(sku => new InAppStaticModel {sku = sku})));
Bind(new RestartManager());
Bind<IAssertionSystem>(new AssertionSystem());
Bind<IInAppSystem>(new InAppSystem());
Bind<ISalesSystem>(new SalesSystem());
Bind<IInGameSystem>(new InGameSystem());
Bind(system);

SceneContext scene = new SceneContext();
new TaskSetSceneContext {sceneContext = scene}.Run();
DIEventSystemInstaller installer = new DIEventSystemInstaller {inputModule = new FilteredInputModule()};
scene.Container.Inject(installer);
installer.InstallBindings();
TaskInitNativeInApps boot = new TaskInitNativeInApps();
container.Inject(boot);
boot.Run();

for(int frame = 0; frame < 100 && !system.areNativeInAppsLoaded; frame++)
    Engine.Frame(0.5f);

Console.WriteLine(system.areNativeInAppsLoaded ? "Loaded in-apps:" : "No in-apps loaded");
foreach(NativeInApp inApp in system.nativeInApps.Values)
    Console.WriteLine($"  {inApp.sku}: {inApp.price} {inApp.currencyCode}");

PURCHASE_RESULT? result = null;
system.Purchase(skus[0], purchaseResult => result = purchaseResult);
for(int frame = 0; frame < 100 && result == null; frame++)
    Engine.Frame(0.5f);

Console.WriteLine($"Purchase of {skus[0]}: {result}, receipt: '{system.receipt}', test account: {system.isTestAccount}");
return 0;
