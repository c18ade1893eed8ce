using System.Collections.Generic;

namespace zaltanix.corebase
{
    public interface IGameStaticModel
    {
        IEnumerable<string> InApps { get; }

        InAppStaticModel GetInApp(string sku);
    }

    public class InAppStaticModel
    {
        public string sku;
    }

    public class GameStaticModel : IGameStaticModel
    {
        private readonly Dictionary<string, InAppStaticModel> _inApps = new Dictionary<string, InAppStaticModel>();

        // inApps: the in-app SKUs the static data lists; inAppModels: the in-apps it defines
        public GameStaticModel(IEnumerable<string> inApps, IEnumerable<InAppStaticModel> inAppModels)
        {
            InApps = inApps;
            foreach(InAppStaticModel inApp in inAppModels)
                _inApps[inApp.sku] = inApp;
        }

        public IEnumerable<string> InApps { get; }

        public InAppStaticModel GetInApp(string sku)
        {
            _inApps.TryGetValue(sku, out InAppStaticModel inApp);
            return inApp;
        }
    }
}
