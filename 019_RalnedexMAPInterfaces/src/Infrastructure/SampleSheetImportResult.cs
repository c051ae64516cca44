/*
 * Reports the outcome of a sample sheet import: the run id, an error flag with its messages, and
 * JSON strings for run and file data. It has no DataContract and is passed as a
 * MarshalByRefObject.
 */
namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System;

    public class SampleSheetImportResult : MarshalByRefObject
    {
        public long RunId { get; set; }

        public bool HasError { get; set; }

        public string[] ListOfErrors { get; set; }

        public string RunDataJson { get; set; }

        public string FilesDataJson { get; set; }

        public SampleSheetImportResult()
        {
        }

        public SampleSheetImportResult(bool isSuccessful, long runid, string[] errorList)
        {
            RunId = runid;
            HasError = isSuccessful;
            ListOfErrors = errorList;
        }

        // continue building this object
        public SampleSheetImportResult(SampleSheetImportResult previousResult)
        {
            // Each member is copied in turn, and ListOfErrors copies the array reference, so both
            // objects share one array. A null previousResult throws NullReferenceException on this
            // first read.
            RunId = previousResult.RunId;
            HasError = previousResult.HasError;
            ListOfErrors = previousResult.ListOfErrors;
            RunDataJson = previousResult.RunDataJson;
            FilesDataJson = previousResult.FilesDataJson;
        }
    }
}
