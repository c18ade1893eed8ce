/*
 * Boots the in-app module through the shared harness and checks four things: the boot task, the
 * task that hands a scene's container to InjectionSystem, the event-system installer and a
 * purchase on NativeInAppSystemOther.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using zaltanix.inapp;
using zaltanix.injection;
using zaltanix.input;
using Zenject;

namespace zaltanix.tests
{
    public class BootTests : Harness
    {
        [Fact]
        public void BootTaskInitializesTheSystemsInOrderAndMayRunAgain()
        {
            NativeInAppSystemOther system = Boot<NativeInAppSystemOther>();

            string text = log.ToString();
            // The first line must be found and the indices must already be ascending. A missing
            // later line gives -1, which sorting would move to the front, so any missing line
            // fails the check too.
            int[] order = new[] {"#InApp# Initialize", "InAppSystem Initialize", "SalesSystem Initialize", "InGameSystem Initialize"}
                .Select(line => text.IndexOf(line)).ToArray();
            Assert.True(order[0] >= 0);
            Assert.Equal(order.OrderBy(index => index), order);
            Assert.Equal(PURCHASE_RESULT.ERROR, system.lastPurchaseResult);
            Assert.True(bootTask.isCompleted);

            // Running the completed task again starts the systems again, so InGameSystem logs its
            // Initialize a second time.
            bootTask.Run();
            Assert.Equal(2, Regex.Matches(log.ToString(), "InGameSystem Initialize").Count);
        }

        [Fact]
        public void SceneContextTaskHandsOnItsContainerOnceAndNullClearsIt()
        {
            SceneContext scene = new SceneContext();
            TaskSetSceneContext task = new TaskSetSceneContext {sceneContext = scene};
            task.Run();
            Assert.Same(scene.Container, InjectionSystem.Zenject);
            Assert.True(task.isCompleted);

            // Run again with a null scene, the same task leaves the container it handed on in
            // place; only a fresh task with no scene clears it.
            task.sceneContext = null;
            task.Run();
            Assert.Same(scene.Container, InjectionSystem.Zenject);

            new TaskSetSceneContext().Run();
            Assert.Null(InjectionSystem.Zenject);
        }

        private class InputUser
        {
            [Inject] public FilteredInputModule inputModule;
        }

        [Fact]
        public void InstallerBindsItsInputModuleIntoItsContainer()
        {
            SceneContext scene = new SceneContext();
            DIEventSystemInstaller installer = new DIEventSystemInstaller {inputModule = new FilteredInputModule()};
            // The installer gets its Container through the inherited [Inject] property, so it must
            // be injected before InstallBindings.
            scene.Container.Inject(installer);
            installer.InstallBindings();

            InputUser user = new InputUser();
            scene.Container.Inject(user);
            Assert.Same(installer.inputModule, user.inputModule);
        }

        [Fact]
        public void OtherSucceedsAtOnceAsATestAccount()
        {
            NativeInAppSystemOther system = Boot<NativeInAppSystemOther>();
            // No frames are run: this system answers inside Purchase itself, with an empty
            // receipt.
            Buy(system);

            Assert.Equal(PURCHASE_RESULT.SUCCESS, result);
            Assert.Equal(string.Empty, system.receipt);
            Assert.True(system.isTestAccount);
            Assert.Equal(1, Sent("InApps/Client/Start", "gems"));
            Assert.Equal("1", analytics.designEvents.Single(sent => sent.categories[2] == "Try").parameters["tries"]);
            Assert.Equal(1, Sent("InApps/Client/Success", "gems"));
        }
    }
}
