/*
 * Holds annotation file paths and the lookup data that one instance shares across all annotators;
 * the dbSNP trees and IDs are rebuilt for each chromosome.
 */
using System.Collections.Generic;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis
{
  public class AnnotationSources
  {
    public string DbSnpAnnotationsPath;
    public string DbSnpAnnotationsVersion;

    /// <summary>
    /// Indexed by the interval index stored in both dbSNP trees, which share one running counter.
    /// </summary>
    public List<uint> DbSnpRsIDs;
    
    public AnnotationIntervalTree DbSnpIndels;
    public AnnotationIntervalTree DbSnpSNPs;
    public bool HasDbSnpAnnotations;
    public bool HasRefGeneAnnotations;

    public string RefGeneAnnotationsPath;
    public AnnotationIntervalTree RefGeneExons;

    public AnnotationIntervalTree RefGeneTranscripts;
    /// <summary>
    /// Indexed by the interval index in RefGeneTranscripts and RefGeneExons.
    /// </summary>
    public List<RefGeneEntry> RefGeneEntries;
  }
}
