// Stand-ins for the rest of the game's in-app, sales and in-game systems, which are not part of this module:
// each Initialize only logs that it ran.
using UnityEngine;

namespace zaltanix.inapp
{
    public class InAppSystem : IInAppSystem
    {
        public void Initialize()
        {
            Debug.Log("#InApp# InAppSystem Initialize");
        }
    }

    public class SalesSystem : ISalesSystem
    {
        public void Initialize()
        {
            Debug.Log("#InApp# SalesSystem Initialize");
        }
    }

    public class InGameSystem : IInGameSystem
    {
        public void Initialize()
        {
            Debug.Log("#InApp# InGameSystem Initialize");
        }
    }
}
