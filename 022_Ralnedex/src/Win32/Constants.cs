/*
 * Collects Win32 constant values: the maximum path length, common-control window class names,
 * file-pointer move methods and snapshot flags.
 */
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;


namespace Ralnedex.Win32
{
    public class Constants
    {
        public const int MaxPath = 260;
        public const string Toolbarclassname = "ToolbarWindow32";
        public const string Rebarclassname = "ReBarWindow32";
        public const string Progressbarclassname = "msctls_progress32";
        public const uint InvalidSetFilePointer = 0xFFFFFFFF;
        public const uint FileBegin = 0;
        public const uint FileCurrent = 1;
        public const uint FileEnd = 2;
        public const uint Th32CsSnapheaplist = 0x00000001;
        public const uint Th32CsSnapprocess = 0x00000002;
        public const uint Th32CsSnapthread = 0x00000004;
        public const uint Th32CsSnapmodule = 0x00000008;
        public const uint Th32CsSnapmodule32 = 0x00000010;
        /// <summary>
        /// Combines the heap list, process, thread and module flags into 0x0000000F; the 32-bit
        /// module and inherit flags are not included.
        /// </summary>
        public const uint Th32CsSnapall = (
			Th32CsSnapheaplist | Th32CsSnapprocess | Th32CsSnapthread |
			Th32CsSnapmodule);

        public const uint Th32CsInherit = 0x80000000;


    }

}
