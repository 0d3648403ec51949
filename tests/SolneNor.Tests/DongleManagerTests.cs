using System;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace SolneNor.Tests
{
    public class DongleManagerTests
    {
        // The WMI watcher does not run here, so the manager is made without its constructor and the
        // change is signalled as the watcher's handler does.
        [Fact]
        public void GetDongleReadsTheKeyAgainAfterAChange()
        {
            var manager = (DongleManager)FormatterServices.GetUninitializedObject(typeof(DongleManager));
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(DongleManager).GetField("dongleLocker", flags).SetValue(manager, new object());
            var kept = new Dongle { Id = 7 };
            typeof(DongleManager).GetField("dongle", flags).SetValue(manager, kept);
            Assert.Same(kept, manager.GetDongle());

            Dongle seenByHandler = kept;
            manager.DongleMayHaveChanged += () => seenByHandler = (Dongle)typeof(DongleManager).GetField("dongle", flags).GetValue(manager);
            typeof(DongleManager).GetMethod("MayHaveChanged", flags).Invoke(manager, null);

            Assert.Null(seenByHandler);
            // The next call goes to the key again; DongleGuard stops on this source's hidden values.
            var error = Assert.Throws<TypeInitializationException>(() => manager.GetDongle());
            Assert.IsType<NotSupportedException>(error.InnerException);
        }
    }
}
