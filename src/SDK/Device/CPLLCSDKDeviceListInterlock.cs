/*
 * Wraps a button-list device in an interlock list: newList builds that list, while Current and
 * setMode pass through to it, giving an empty string or doing nothing when the list is not an
 * interlock list.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{Name}/{item}/{number}");
            return new CPLLCSDKExtensionUIListInterlock(owner, device.coverType, 100, item, number);
        }
        /// <summary>
        /// Current routed list item.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Set the mode of the list.
        /// </summary>
        public void setMode(string mode)
        {
            // The mode is logged even when the list is not an interlock list and the call is then
            // ignored.
            onConsole?.Invoke($"{Name}/{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
