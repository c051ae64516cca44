/*
 * Reports a buffer pool's total and free sizes in bytes, both as doubles, without validation.
 */
namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [System.Runtime.Serialization.DataContractAttribute]
    public class BufferPoolStats
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public double TotalBytes { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double FreeBytes { get; set; }
    }
}
