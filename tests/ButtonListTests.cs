/*
 * Checks that an interlocked list of three Scene buttons starts with nothing selected, and that
 * each setMode replaces the previous selection rather than adding to it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ButtonListTests
    {
        /// <summary>
        /// The owner needs no members here, so an empty class stands in for the host.
        /// </summary>
        class HostOwner : ICPLLCOwner { }

        [Fact]
        public void SetModeSelectsOneButtonAtATime()
        {
            var device = new SOLNOTECListButtonsDevice { Name = "Gate", coverType = SOLNOTECCoverCat.gate };
            var list = new CPLLCSDKDeviceListInterlock(new HostOwner(), device, "Scene", 3);
            Assert.Equal(string.Empty, list.Current);

            list.setMode("Scene 2");
            Assert.Equal("Scene 2", list.Current);
            list.setMode("Scene 3");
            Assert.Equal("Scene 3", list.Current);
        }
    }
}
