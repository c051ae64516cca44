using System;
using System.Collections.Generic;

namespace SequencingFiles
{
    /// <summary>
    /// How the clusters of one lane are told apart: where the index reads start (flowcell cycle
    /// numbers) and how many of their cycles are read, and the index sequence of each sample
    /// (index and index2 joined) with, at the same position, its sample number.
    /// </summary>
    public class IndexingScheme
    {
        public int IndexReadNumber;
        public int IndexReadCycle;
        public int IndexCycleCount;
        public int IndexRead2Cycle;
        public int Index2CycleCount;
        public List<string> AllIndexSequences = new List<string>();
        public List<ushort> SampleMapping = new List<ushort>();

        /// <summary>
        /// 1 when every two index sequences differ in at least 3 positions, so one mismatch still
        /// names a single sample; else 0.
        /// </summary>
        public int GetAllowedMismatchCount()
        {
            for (int i = 0; i < AllIndexSequences.Count; i++)
            {
                for (int j = i + 1; j < AllIndexSequences.Count; j++)
                {
                    string a = AllIndexSequences[i], b = AllIndexSequences[j];
                    int differences = Math.Abs(a.Length - b.Length);
                    for (int k = 0; k < Math.Min(a.Length, b.Length); k++)
                    {
                        if (char.ToUpperInvariant(a[k]) != char.ToUpperInvariant(b[k]))
                            differences++;
                    }
                    if (differences < 3)
                        return 0;
                }
            }
            return 1;
        }
    }
}
