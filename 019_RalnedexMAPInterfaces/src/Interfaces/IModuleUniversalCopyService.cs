using System.Threading;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;

namespace Ralnedex.MAP.Interfaces.Interfaces
{
    /// <summary>
    /// Universal Copy Service used by analysis modules.
    /// </summary>
    public interface IModuleUniversalCopyService
    {
        /// <summary>
        /// Creates a copy task that will in turn be retrieved by a higher level user to ensure all files were successfully copied before completing the workflow.
        /// </summary>
        /// <param name="uploadDescriptor">The UploadDescriptor contains all the information to start a copy of files.</param>
        /// <param name="cancellationToken">The CancellationToken used to cancel execution of the task if already started</param>
        /// <returns>A string containing the taskId used to determine the task and its status</returns>
        string QueueRunFilesForCopy(UploadContract uploadDescriptor, CancellationToken cancellationToken);

        /// <summary>
        /// Property that contains errors that can then be retrieved by AnalaysisModule workflow.
        /// </summary>
        string Error { get; set; }

        /// <summary>
        /// Over ride the boolean to check to see if UCS copying has error and if it does not the HasError
        /// if set to false so that the Error can be displayed to the user.
        /// </summary>
        bool HasError { get; set; }

    }
}
