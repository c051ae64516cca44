/*
 * Models the outcome of an analysis step as a success flag, a retryable flag and a comment.
 * SuccessStatus always sets success true and retryable false, while ErrorStatus sets success false
 * and lets the caller choose whether a retry makes sense.
 */
using System;

namespace Ralnedex.MAP.Interfaces
{
    public abstract class ResultStatus : MarshalByRefObject
    {
        public bool Success { get; set; }
        public bool Retryable { get; set; }
        public string Comment { get; set; }

        protected ResultStatus(bool success, bool retryable, string comment)
        {
            Success = success;
            Retryable = retryable;
            Comment = comment;
        }

        //This will allow for the lease to never expire no matter how long the program is running
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class SuccessStatus : ResultStatus
    {
        public SuccessStatus(string comment)
            : base(true, false, comment)
        {
        }
    }

    public class ErrorStatus : ResultStatus
    {
        public ErrorStatus(bool retryable, string comment)
            : base(false, retryable, comment)
        {
        }
    }
}
