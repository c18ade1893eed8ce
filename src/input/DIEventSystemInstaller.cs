/*
 * Binds the inspector-assigned FilteredInputModule instance, so injected FilteredInputModule
 * fields receive that object.
 */
using Zenject;

namespace zaltanix.input
{
    public class DIEventSystemInstaller : MonoInstaller
    {
        public FilteredInputModule inputModule;
        
        public override void InstallBindings()
        {
            Container.Bind<FilteredInputModule>().FromInstance(inputModule);
        }
    }
}
