/*
 * Holds one section's validation result: the section, an error flag and the messages. The list
 * starts empty, and AddError sets the flag whenever it appends.
 */
using System.Collections.Generic;

namespace ModuleCommon.SampleSheetHelper
{
    public class SampleSheetHelperResponse
    {
        public SampleSheetHelperResponse()
        {
            this.ErrorList = new List<string>();
        }
        public Sections Section { get; set; }
        public bool HasError { get; set; }
        public List<string> ErrorList { get; set; }
        public void AddError(string message)
        {
            this.HasError = true;
            this.ErrorList.Add(message);
        }
    }
}
