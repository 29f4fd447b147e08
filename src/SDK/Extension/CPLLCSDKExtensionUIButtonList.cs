using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of number buttons named "item 1" ... "item number".
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly List<string> buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            this.owner = owner;
            for (var i = 1; i <= number; i++)
            {
                buttons.Add($"{item} {i}");
            }
        }
    }
}
