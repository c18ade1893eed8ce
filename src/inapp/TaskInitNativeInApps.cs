/*
 * Initializes the native store system first, then the in-app, sales and in-game systems, and
 * completes in the same call. It does not wait for store data, which the native system delivers
 * later through its callbacks.
 */
using zaltanix.taskmanager;
using Zenject;

namespace zaltanix.inapp
{
    public class TaskInitNativeInApps : Task
    {
        [Inject] private INativeInAppSystem _nativeInAppSystem;
        [Inject] private IInAppSystem _inAppSystem;
        [Inject] private ISalesSystem _salesSystem;
        [Inject] private IInGameSystem _inGameSystem;

        protected override void DoStart()
        {
            dontRunAgain = false;
            
            _nativeInAppSystem.Initialize();
            _inAppSystem.Initialize();
            _salesSystem.Initialize();
            _inGameSystem.Initialize();
            
            Complete();
        }
    }
}
