using UnityEngine;

namespace Zaltanix.Frameworks.Assertion.Systems
{
    public enum EErrorMode
    {
        OnFalse
    }

    public interface IAssertionSystem
    {
        void IsTrue(bool condition, string message, EErrorMode mode);
    }

    public class AssertionSystem : IAssertionSystem
    {
        public void IsTrue(bool condition, string message, EErrorMode mode)
        {
            if(!condition)
                Debug.LogError("#Assertion# " + message);
        }
    }
}
