/*
 * Holds one recalibration resource as three values set only by the constructor: an info string, a
 * file name and an indel flag.
 */
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    public class VariantRecalibrationResource
    {
        public string FileName;
        public bool Indel;
        public string ResourceInfo;


        // Constructor
        public VariantRecalibrationResource(string info, string filename, bool isIndel)
        {
            ResourceInfo = info;
            FileName = filename;
            Indel = isIndel;
        }

    }
}
