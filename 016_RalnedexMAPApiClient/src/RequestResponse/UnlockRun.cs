using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to unlock a Run
    /// </summary>
    internal class UnlockRun
    {
        /// <summary>
        /// The unique identifier of the Run
        /// </summary>
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <summary>
        /// Unique token that was used to lock the run
        /// </summary>
        /// <example>UKoY9t2mn8Edez3+3sIA==</example>
        [DataMember]
        public string LockRunToken { get; set; }
    }
}
