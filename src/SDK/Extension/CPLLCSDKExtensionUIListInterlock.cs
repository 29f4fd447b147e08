using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list where one button at a time is selected.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, SOLNOTECCoverCat type, int code, string item, int number) : base(owner, item, number)
        {
            coverType = type;
            this.code = code;
        }

        public SOLNOTECCoverCat coverType { get; }
        public int code { get; }

        int selected = -1;

        /// <summary>
        /// The selected button's name, string.Empty while none is.
        /// </summary>
        public string Current => selected < 0 ? string.Empty : buttons[selected];

        /// <summary>
        /// Selects the button named mode; another name leaves the selection as it is.
        /// </summary>
        public void setMode(string mode)
        {
            var index = buttons.IndexOf(mode);
            if (index >= 0) selected = index;
        }
    }
}
