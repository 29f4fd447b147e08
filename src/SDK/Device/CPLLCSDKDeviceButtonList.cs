/*
 * Builds and keeps a button list for a list-buttons device from an item name and a count. The
 * constructor calls the virtual newList, so a subclass can supply a different list type. The
 * override then runs before the subclass constructor body, so it can rely only on its arguments
 * and the base fields already assigned.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A button list built for a list-buttons device.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            // owner is assigned first because newList passes it on.
            _list = newList(item, number);
        }

        public string Name => device.Name;

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner, item, number);
        }
    }
}
