/*
 * Indexes manifest probes by the first 17 bases of their read 1 tag (in Probes) and of their read
 * 2 tag (in ProbesB). Every key is stored exactly and also with each single-base substitution, so
 * a read prefix with up to one mismatch is found by a single dictionary lookup. The constructor
 * fills both dictionaries, and GetProbes then reads from one of them.
 */
using System;
using System.Collections.Generic;
using Ralnedex.Common;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Data object to perform fast look ups into probes within the provided manifest(s).
    /// </summary>
    public class FastProbeLookup
    {
        /// <summary>
        /// Keys are built with this length. Changing it after construction makes GetProbes cut
        /// tokens of a different length from the stored keys.
        /// </summary>
        public int LookupLength = 17;
        public Dictionary<string,List<ProbeSet>> Probes = new Dictionary<string,List<ProbeSet>>();
        public Dictionary<string, List<ProbeSet>> ProbesB = new Dictionary<string, List<ProbeSet>>();

        public FastProbeLookup(AmpliconManifest[] manifests)
        {
            LookupLength = 17;
            
            foreach (AmpliconManifest manifest in manifests)
            {
                foreach (ProbeSet probeSet in manifest.Probes)
                {
                    // A tag shorter than 17 bases is padded with N. For example, a 15-base tag
                    // gets "NN" appended.
                    string key = probeSet.Read1Tag.Substring(0, Math.Min(LookupLength, probeSet.Read1Tag.Length));
                    while (key.Length < LookupLength)
                        key += "N";
                    AddProbeWithMismatches(key, probeSet, true);

                    key = probeSet.Read2Tag.Substring(0, Math.Min(LookupLength, probeSet.Read2Tag.Length));
                    while (key.Length < LookupLength)
                        key += "N";
                    AddProbeWithMismatches(key, probeSet, false);                    
                }
            }
        }

        public List<ProbeSet> GetProbes(string sequence, bool forwardFlag)
        {
            // At least LookupLength + 1 (18) characters are required, so a sequence of exactly 17
            // returns null, just as a null sequence or an unknown token does.
            if (sequence == null || sequence.Length < LookupLength+1)
                return null;

            string token = sequence.Substring(0, LookupLength);
            if (forwardFlag)
            {
                if (Probes.ContainsKey(token))
                    return Probes[token];
            }
            else if (ProbesB.ContainsKey(token))
                return ProbesB[token];
            return null;
        }

        private void AddProbe(string sequence, ProbeSet probe, Dictionary<string, List<ProbeSet>> probeDictionary)
        {
            if(!probeDictionary.ContainsKey(sequence))
                probeDictionary[sequence] = new List<ProbeSet>();
            probeDictionary[sequence].Add(probe);
        }

        /// <summary>
        /// For a 17-base key made only of A, C, G and T, this stores 1 + 17 × 3 = 52 keys. A
        /// position holding N gets all four bases substituted.
        /// </summary>
        private void AddProbeWithMismatches(string sequence, ProbeSet probe, bool read1Flag)
        {
            Dictionary<string, List<ProbeSet>> probeDictionary = read1Flag ? Probes : ProbesB;
            AddProbe(sequence, probe, probeDictionary);
            for (int index = 0; index < sequence.Length; index++)
            {
                foreach(char c in "ACGT")
                    if (c != sequence[index])
                    {
                        // Swaps the character at index while keeping the rest of the key.
                        string newSequence = sequence.Substring(0, index) + c + sequence.Substring(index + 1);
                        AddProbe(newSequence, probe, probeDictionary);
                    }
            }
        }

    }
}
