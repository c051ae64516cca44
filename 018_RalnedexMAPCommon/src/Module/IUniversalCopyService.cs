namespace Ralnedex.MAP.Common.Module
{
    /// <summary>
    /// Service that provides an UCS connection and other services to MAP.
    /// </summary>
    public interface IUniversalCopyService : Ralnedex.MAP.Interfaces.Interfaces.IModuleUniversalCopyService
    {
        /// <summary>
        /// Starts the connection to the UCS.
        /// </summary>
        /// <param name="ucsApiUrl">the URI Path to the UCS-side APIs.</param>
        /// <param name="ucsServiceName">the Name of the UserMode UCS service.</param>
        void Connect(string ucsApiUrl, string ucsServiceName);

        /// <summary>
        /// Ends the allow flag of the communication with the UCS.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Returns a flag indicating whether the connection has started.
        /// </summary>
        bool IsConnected
        {
            // The contract gives no setter, so through this interface the state changes only by
            // way of Connect and Disconnect.
            get;
        }

        /// <summary>
        /// Gets or sets the currUcsRunId which contains the runId for the current scan.
        /// </summary>
        string CurrentUcsRunId
        {
            get;
            // The setter is part of the public contract, so any holder of the service can replace
            // the run id while a scan is in progress.
            set;
        }

        /// <summary>
        /// Gets or sets the currentCompleteSignals which contains the complete signal designated
        /// for the current scan.
        /// </summary>
        string[] CurrentCompleteSignals
        {
            get;
            // Every holder of the service can also replace the whole array through this setter.
            set;
        }

        /// <summary>
        /// Gets or sets the ChannelErrors from the check volumn listing to be popped up
        /// to user.  Once user acknowledged the message, user can choose to continue/abort
        /// the data transfer.
        /// </summary>
        string ChannelErrors
        {
            get;
            set;
        }
    }
}
