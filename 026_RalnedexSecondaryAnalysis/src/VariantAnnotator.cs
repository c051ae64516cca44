using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ralnedex.Common;
using Isis.Shared;
using MARS;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
  public partial class VariantAnnotator : VcfProcessor
  {
    private class VariantDetails
    {
      public string DownstreamBases;
      public int End;
      public string HaplotypeAllele1;
      public string HaplotypeAllele2;
      public bool IsHaplotype1Ref;
      public bool IsHaplotype2Ref;
      public string UpstreamBases;
    }

    private const int FlankingBaseCount = 10;

    //input/output modifiers
    public string CurrentChromosomeReferenceBases;
    public AnnotationSources Sources;
    public VcfVariant Variant;
    //memory re-used between each variant
    private AnnotationInterval _variantInterval;
    private readonly StringBuilder _funcConseqSb = new StringBuilder();
    private readonly StringBuilder _geneSb = new StringBuilder();
    private readonly StringBuilder _identifierSb = new StringBuilder();
    private readonly StringBuilder _transcriptSb = new StringBuilder();
    private StringBuilder _filterSb = new StringBuilder();

    public VariantAnnotator(ErrorHandler log, ErrorHandler error)
    {
      Log = log;
      Error = error;
    }

    public static void MoveRawToAnnotated(List<string> inputPaths, List<string> outputPaths)
    {
      for (int i = 0; i < inputPaths.Count; i++)
      {
        // File.Move fails when the target exists, so any old output is deleted first.
        if (File.Exists(outputPaths[i])) File.Delete(outputPaths[i]);
        File.Move(inputPaths[i], outputPaths[i]);
      }
    }

    /// <summary>
    /// Performs a stream based processing of vcf files so that only one variant for each file has to be in memory at a time.
    /// </summary>
    public static void AnnotateVCFFiles(List<string> inputPaths, List<string> outputPaths, string referenceFolder,
      string annotationFolder, string dbSnpVersion, GenomeMetadata genome, ErrorHandler error, ErrorHandler log)
    {
      if(inputPaths == null || inputPaths.Count == 0) return;

      //Contains the concordance information for the old genotype (single entry vcfs) as we replace each genotype with the new one.
      var concordance = new List<VariantConcordance>[inputPaths.Count];
      AnnotationSources sources = null;

      //if an explicit annotation folder has been set no need to look on reference folder
      if (!string.IsNullOrEmpty(annotationFolder)) sources = IdentifyAnnotationFilesInAnnotationFolder(annotationFolder, dbSnpVersion);
      else sources = IdentifyAnnotationFiles(referenceFolder, dbSnpVersion);

      if(sources == null)
      {
        //no annotation files sources so no need to even try to annotate - simply copy the files
        if (log != null) log("No annotation sources identified - no variant annotation will be performed");
        MoveRawToAnnotated(inputPaths, outputPaths);
        return;
      }
      
      //Stores the name of the chromosome that we have in memory.  These are loaded chromosome by chromosome.
      //We don't know the chromosome name until the first variant of the chromosome is read
      string chr = null;
      string chrName = null;
      List<VariantAnnotator> annotators = new List<VariantAnnotator>();

      try
      {
        //prepare the annotators for each file
        for (int i = 0; i < inputPaths.Count; i++)
        {
          concordance[i] = new List<VariantConcordance>();
          VariantAnnotator annotator = new VariantAnnotator(log, error) { Sources = sources };
          annotator.Open(inputPaths[i], outputPaths[i]);
          annotator.GetNextVariant();
          annotators.Add(annotator);
        }

        LoadRefGeneEntries(sources);
        //Process the variants of all the files one chromosome at a time so that we only
        //need to have the reference sequence for one chromosome in memory.
        while (true)
        {
          int min = -1;

          //for each file process the variants that align to the current loaded chromosome
          for (int i = 0; i < inputPaths.Count; i++)
          {
            VariantAnnotator annotator= annotators[i];
            // Each annotator is handed the bases loaded at the end of the previous pass; on the
            // first pass these are null and chrName is null, so nothing is processed until a
            // chromosome is chosen.
            annotator.CurrentChromosomeReferenceBases = chr;

            // A file whose next variant is on another chromosome waits here until that
            // chromosome's bases are loaded.
            if (annotator.Variant == null || annotator.Variant.ReferenceName != chrName) continue;

            //while we still have variants in the current chromosome process them
            bool read;
            do
            {
              annotator.ProcessVariant(); //annotate the current variant
              // After GetNextVariant returns false, Variant is null; the loop condition reads
              // Variant only when read is true.
              read = annotator.GetNextVariant(); //get the next one
            } while (read && annotator.Variant.ReferenceName == chrName);
          }

          //find the chromosome with the minimum index
          for (int i = 0; i < inputPaths.Count; i++)
          {
            VariantAnnotator annotator = annotators[i];
            //variants on contigs not in the genome are written through unannotated
            while (annotator.Variant != null && !genome.Sequences.Any(s => s.Name == annotator.Variant.ReferenceName))
            {
              annotator.OutputWriter.WriteLine(annotator.Variant.ToString());
              annotator.GetNextVariant();
            }
            //skip any annotators that have run out of variants
            if (annotator.Variant == null || annotator.Variant.ReferenceName == chrName) continue;

            //determine which chromosome is the next variant in
            for (int j = 0; j < genome.Sequences.Count; j++)
            {
              if (genome.Sequences[j].Name != annotator.Variant.ReferenceName) continue;

              //once we find the chromosome name check to see if it is a smaller index then what we already have
              if (min != -1 && j >= min) break;
              min = j; //update our mininum and stop searching so that the lowest chromosome index variant is processed next
              break;
            }
          }

          //if we have not found a new chromosome to process we are done
          if (min == -1)
          {
            break;
          }

          //found the next chromesome with data
          chrName = genome.Sequences[min].Name;
          chr = null; //force garbage collection (gen2 collection) of last chromosome by removing our reference to it
          chr = genome.Sequences[min].GetBases(false);

          //load the dbsnp entries
          if (sources.HasDbSnpAnnotations)
          {
            // The dbSNP trees live on the shared sources object, so one load serves every
            // annotator; each load replaces the previous chromosome's entries.
            annotators[0].LoadDbSnpEntries(sources, chrName); //call the load on only one of the annotators shared with all
          }
          
          
          Console.WriteLine("Start annotating variants for {0}", chrName);
        }
        // Disposing flushes each output; a failure there is handled below like any other.
        foreach (var annotator in annotators)
          annotator.Dispose();
      }
      catch (Exception e)
      {
        if (error != null)
        {
          error("Error annotating vcf files - no annotation performed");
          error(string.Format("Error details: {0}", e));
        }
        // Annotators are disposed before the raw files are moved, so that their readers and
        // writers release the files; the finally block disposes them a second time, and
        // DisposeOfAnnotators swallows any exception this raises.
        DisposeOfAnnotators(annotators);
        // Each raw input is moved over its output path, replacing any partly written annotated
        // file.
        MoveRawToAnnotated(inputPaths, outputPaths);
      }
      finally
      {
        DisposeOfAnnotators(annotators);
      }
    }

    private static void LoadRefGeneEntries(AnnotationSources sources)
    {
      if (!sources.HasRefGeneAnnotations) return;
      string refgenePath = sources.RefGeneAnnotationsPath;

      sources.RefGeneExons = new AnnotationIntervalTree();
      sources.RefGeneTranscripts = new AnnotationIntervalTree();
      sources.RefGeneEntries = new List<RefGeneEntry>();
      RefGeneReader reader = new RefGeneReader(refgenePath);
      Dictionary<string, List<RefGeneEntry>> rgEntryCollection = reader.RefGeneDictionary;
      int i = 0;
        
      foreach (KeyValuePair<string, List<RefGeneEntry>> entry in rgEntryCollection)
      {
        foreach (RefGeneEntry rgEntry in entry.Value)
        {
          // The value i indexes RefGeneEntries, so the exon and transcript intervals and the entry
          // list must grow in step.
          AnnotationInterval transcriptInterval = new AnnotationInterval(rgEntry.Chromosome, rgEntry.TranscriptionStart, rgEntry.TranscriptionEnd, i);

          int totalExons = rgEntry.ExonStart.Length;
          for (int j = 0; j < totalExons; j++)
          {
            sources.RefGeneExons.Insert(new AnnotationInterval(rgEntry.Chromosome, rgEntry.ExonStart[j], rgEntry.ExonEnd[j], i));
          }
          
          sources.RefGeneTranscripts.Insert(transcriptInterval);
          sources.RefGeneEntries.Add(rgEntry);
          i++;
        }
      }
    }

    private void LoadDbSnpEntries(AnnotationSources sources, string chromosome)
    {
      sources.DbSnpSNPs= new AnnotationIntervalTree();
      sources.DbSnpIndels = new AnnotationIntervalTree();
      sources.DbSnpRsIDs = new List<uint>();

      long offset = 0;
      string dbSNPPath = sources.DbSnpAnnotationsPath;
      string dbSnpIndexPath = string.Format("{0}.idx", dbSNPPath);

      if(!File.Exists(dbSnpIndexPath)) DbSNPIndex.CreateIndex(dbSNPPath, dbSnpIndexPath);

      DbSNPIndex dbSnpIndex = new DbSNPIndex(dbSnpIndexPath);
      // A chromosome absent from the index leaves the dbSNP trees empty, so its variants get no
      // rsIDs.
      if (!dbSnpIndex.GetOffset(chromosome, ref offset)) return;

      using (StreamReader annotationReader = new StreamReader(dbSNPPath))
      {
        //Process each of the entries into the interval tree structure
        int counter = 0;
        // Reading stops at the first empty line or the first row for another chromosome, which
        // assumes the rows for each chromosome are contiguous.
        annotationReader.TrueSeek(offset, SeekOrigin.Begin);

        while (true)
        {
          string line = annotationReader.ReadLine();
          if (String.IsNullOrEmpty(line))
            break;

          var elements = line.Split('\t');

          var chrName = elements[DbSNPIndex.Name];
          if (chrName != chromosome) break;

          var b = int.Parse(elements[DbSNPIndex.ReferenceBegin]);
          var e = int.Parse(elements[DbSNPIndex.ReferenceEnd]);
          // Strips the two-character prefix of the ID, such as "rs", before parsing it as a
          // number.
          uint rsid = UInt32.Parse(elements[DbSNPIndex.Rsid].Substring(2));
          string type = elements[DbSNPIndex.Class];

          if (type == "single" || type == "mnp")
          {
            //snp/mnv loader
            var interval = new AnnotationInterval(chrName, b+1, e, counter);
            sources.DbSnpRsIDs.Add(rsid);
            sources.DbSnpSNPs.Insert(interval);
            // counter indexes DbSnpRsIDs and is bumped only for rows placed into a tree, keeping
            // the tree indices in line with the list.
            counter++;
          }
          if (type == "insertion" || type == "deletion" ||
              type == "in-del" || type == "mixed")
          {
            //indels
            var interval = new AnnotationInterval(chrName, b, e, counter);
            sources.DbSnpRsIDs.Add(rsid);
            sources.DbSnpIndels.Insert(interval);
            counter++;
          }
        }
      }
    }

    private static void DisposeOfAnnotators(List<VariantAnnotator> annotators)
    {
      if (annotators == null || annotators.Count == 0) return;
      foreach (var annotator in annotators)
      {
        try
        {
          annotator.Dispose();
        }
        catch {}
      }
    }

    public void ProcessVariant()
    {
      int end = Variant.ReferencePosition;

      //for the indel set the end to the end of the region where we have alleles
      if (Variant.VarType == VariantType.Indel)
      {
        end = Variant.ReferencePosition + Variant.ReferenceAllele.Length - 1;
      }

      // The index -1 marks a query interval, not one held in a tree.
      _variantInterval = new AnnotationInterval(Variant.ReferenceName, Variant.ReferencePosition, end, -1);

      if (Sources.HasDbSnpAnnotations) AnnotateVariantDbSNP();
      if (Sources.HasRefGeneAnnotations)
      {
        try
        {
          AnnotateVariantRefGene();
        }
        catch { }
      }
      OutputWriter.WriteLine(Variant.ToString());
    }

    private VariantDetails GetVariantDetails()
    {
      //We are assuming the variant is diploid - grab the two alleles
      var variantDetails = new VariantDetails();

      const int haplotype = 0;
      string genotype = Variant.Genotypes[haplotype]["GT"];
      // Only the first sample's GT is read, and only one character per allele, so an allele index
      // above 9 is misread and a GT like "0|1" or "0/1" takes the char at offset 2.
      int allele1 = int.Parse(genotype.Substring(0, 1));
      // A GT shorter than 3 characters, such as a haploid "1", is treated as homozygous by reusing
      // the first allele.
      int allele2 = genotype.Length < 3 ? allele1 : int.Parse(genotype.Substring(2, 1));

      // Allele 0 is the reference; allele n maps to VariantAlleles[n-1], so a GT of "0/2" gives
      // the reference and the second alternate.
      variantDetails.HaplotypeAllele1 = allele1 == 0 ? Variant.ReferenceAllele : Variant.VariantAlleles[allele1 - 1];
      variantDetails.HaplotypeAllele2 = allele2 == 0 ? Variant.ReferenceAllele : Variant.VariantAlleles[allele2 - 1];
      variantDetails.IsHaplotype1Ref = allele1 == 0;
      variantDetails.IsHaplotype2Ref = allele2 == 0;

      if (CurrentChromosomeReferenceBases != null)
      {
        //we don't include the final base of the flanking region, so
        //the flanking region doesn't include the variant base itself.
        int variantRefPosition = Variant.ReferencePosition-1; //move from 1-based to 0-based coord system

        int upstreamStart = variantRefPosition - FlankingBaseCount;
        int upstreamEnd = variantRefPosition - 1;
        int varEnd = variantRefPosition;
        int downstreamEnd = variantRefPosition + FlankingBaseCount - 1;

        if (upstreamStart < 0) upstreamStart = 0;
        if (downstreamEnd >= CurrentChromosomeReferenceBases.Length) downstreamEnd = CurrentChromosomeReferenceBases.Length - 1;

        if (upstreamEnd >= CurrentChromosomeReferenceBases.Length)
          upstreamEnd = CurrentChromosomeReferenceBases.Length - 1;

        string upstreamRegion = null;
        // upstreamEnd is negative only when the variant is at position 1, leaving upstreamRegion
        // null.
        if (upstreamEnd >= 0) upstreamRegion = CurrentChromosomeReferenceBases.Substring(upstreamStart, (upstreamEnd - upstreamStart) + 1).ToUpper();

        // varRegion starts at the variant base, so downstream slices begin after the reference
        // allele's length.
        string varRegion = CurrentChromosomeReferenceBases.Substring(varEnd, downstreamEnd - varEnd + 1).ToUpper();
        variantDetails.UpstreamBases = null;
        variantDetails.DownstreamBases = string.Empty;

        if (Variant.VarType == VariantType.SNV)
        {
          variantDetails.UpstreamBases = upstreamRegion.Substring(Math.Max(0, upstreamRegion.Length - FlankingBaseCount));
          // Skips the variant base itself at index 0 of varRegion, taking up to 10 bases after it.
          variantDetails.DownstreamBases = varRegion.Substring(1, Math.Min(varRegion.Length - 1, FlankingBaseCount));
        }
        else if (Variant.VarType == VariantType.MNV)
        {
          variantDetails.UpstreamBases = upstreamRegion.Substring(Math.Max(0, upstreamRegion.Length - FlankingBaseCount));

          if (Variant.ReferenceAllele.Length < varRegion.Length)
          {
            variantDetails.DownstreamBases = varRegion.Substring(Variant.ReferenceAllele.Length, Math.Min(FlankingBaseCount, varRegion.Length - Variant.ReferenceAllele.Length));
          }
        }
        else if (Variant.VarType == VariantType.Indel)
        {
          // For indels the upstream run holds 9 flanking bases plus the padding base of the
          // reference allele, keeping the total at FlankingBaseCount.
          variantDetails.UpstreamBases = String.Format("{0}{1}", upstreamRegion.Substring(Math.Max(0, upstreamRegion.Length - (FlankingBaseCount - 1))), Variant.ReferenceAllele[0]);

          int remainder = varRegion.Length - Variant.ReferenceAllele.Length;
          if (remainder > 0)
          {
            variantDetails.DownstreamBases = varRegion.Substring(Variant.ReferenceAllele.Length, Math.Min(FlankingBaseCount, remainder));
          }
        }
      }

      variantDetails.End = Variant.ReferencePosition;
      if (Variant.VarType == VariantType.Indel)
      {
        // End is shifted by the ref-minus-alt length difference; for a deletion at 100 with ref
        // "ATG" and alt "A", End = 100 + (3 - 1) = 102.
        if (allele1 != 0) variantDetails.End = Variant.ReferencePosition + (Variant.ReferenceAllele.Length - Variant.VariantAlleles[allele1 - 1].Length);
        else variantDetails.End = Variant.ReferencePosition + (Variant.ReferenceAllele.Length - Variant.VariantAlleles[allele2 - 1].Length);
      }

      return variantDetails;
    }

    private void AnnotateVariantRefGene()
    {
      List<int> intersect = new List<int>();
      bool hasExon = Sources.RefGeneExons.Overlaps(_variantInterval, OverlapBehavior.Any);

      Sources.RefGeneTranscripts.GetAllOverlappingIndices(_variantInterval, ref intersect, OverlapBehavior.Any);
      // With no overlapping transcript, no TI, GI, FC or EXON fields are added, even when an exon
      // overlaps.
      if (intersect.Count == 0) return;

      VariantDetails variantDetails = GetVariantDetails();
      _transcriptSb.Length = 0;
      _geneSb.Length = 0;
      _funcConseqSb.Length = 0;
      bool appendSeparator = false;
      
      foreach (int i in intersect)
      {
        RefGeneEntry rgAnnotation = Sources.RefGeneEntries[i];
        if(appendSeparator)
        {
          _transcriptSb.Append(',');
          _geneSb.Append(',');
          _funcConseqSb.Append(',');
        }

        string funcConsequence = (Variant.VarType == VariantType.SNV) ? GetSnvFunctionalConsequence(Variant, variantDetails, rgAnnotation) : GetIndelFunctionalConsequence(Variant, variantDetails, rgAnnotation);
        _transcriptSb.Append(rgAnnotation.TranscriptID);
        _geneSb.Append(rgAnnotation.GeneID);
        _funcConseqSb.Append(funcConsequence);
        
        appendSeparator = true;
      }
      if (appendSeparator)
      {
        Variant.InfoFields["TI"] = _transcriptSb.ToString();
        Variant.InfoFields["GI"] = _geneSb.ToString();
        Variant.InfoFields["FC"] = _funcConseqSb.ToString();
        List<string> tags = Variant.InfoTagOrder.ToList();
        if(!tags.Contains("TI")) tags.Add("TI");
        if(!tags.Contains("GI")) tags.Add("GI");
        if(!tags.Contains("FC")) tags.Add("FC");
        if(hasExon)
        {
          // A null value writes EXON as a flag with no value.
          Variant.InfoFields["EXON"] = null; //exon seems to be a flag which means the value is not specified
          if(!tags.Contains("EXON")) tags.Add("EXON");
        }
        Variant.InfoTagOrder = tags.ToArray();
      }
    }

    private static List<int> GetCodingPositions(RefGeneEntry rgAnnotation)
    {
      List<int> positions = new List<int>();

      for (int i = 0; i < rgAnnotation.NumberOfExons; i++)
      {
        // A frame of -1 marks a noncoding exon, so it adds no positions.
        if (rgAnnotation.ExonFrame[i] == -1) continue;

        int start = rgAnnotation.ExonStart[i];
        // The coding start or end only clips an exon when it falls strictly inside it; a value
        // equal to an exon edge keeps the full exon.
        if (rgAnnotation.CodingStart > rgAnnotation.ExonStart[i] && rgAnnotation.CodingStart < rgAnnotation.ExonEnd[i])
          start = rgAnnotation.CodingStart;

        int end = rgAnnotation.ExonEnd[i];
        if (rgAnnotation.CodingEnd > rgAnnotation.ExonStart[i] && rgAnnotation.CodingEnd < rgAnnotation.ExonEnd[i])
          end = rgAnnotation.CodingEnd;

        for (int j = start; j <= end; j++)
        {
          positions.Add(j);
        }
      }

      return positions;
    }

    private static string GetIndelFunctionalConsequence(VcfVariant variant, VariantDetails details, RefGeneEntry rgEntry)
    {
      //check if the indel is at a splice site
      for (int i = 0; i < rgEntry.NumberOfExons; i++)
      {
        int start = rgEntry.ExonStart[i];
        int end = rgEntry.ExonEnd[i];

        // Any exon boundary inside the indel's span, or within 2 bases of its start or end, counts
        // as a splice site and wins over every coding consequence.
        if ((start >= variant.ReferencePosition && start <=  details.End) ||
          (end >= variant.ReferencePosition && end <= details.End) ||
          Math.Abs(start-variant.ReferencePosition) < 3 || Math.Abs(end - variant.ReferencePosition) < 3 ||
          Math.Abs(start-details.End) < 3 || Math.Abs(end - details.End) < 3)
        {
          return "Splicing";
        }
      }

      List<int> codingPositions = GetCodingPositions(rgEntry);

      int totalInsertions = 0;
      if (variant.VarType == VariantType.MNV)
      {
        if (codingPositions.Contains(variant.ReferencePosition))
        {
          // For MNV types only the first position is tested, and the longer haplotype allele minus
          // its padding base is counted.
          totalInsertions += Math.Max(details.HaplotypeAllele1.Length, details.HaplotypeAllele2.Length) - 1;
        }
      }
      else
      {
        // Counts coding bases strictly after the anchor position up to End.
        for (int i = variant.ReferencePosition + 1; i <= details.End; i++)
        {
          if (codingPositions.Contains(i)) totalInsertions++;
        }
      }

      if (totalInsertions > 0)
      {
        // This is the whole number of codons, not a remainder; 6 affected bases give "2AA_...",
        // while 7 give "Frameshift".
        int remainder = totalInsertions / 3;
        if (totalInsertions % 3 != 0)
        {
          return "Frameshift";
        }
        if (variant.VarType == VariantType.Indel)
        {
          return string.Format("{0}AA_Deletion", remainder);
        }
        return string.Format("{0}AA_Insertion", remainder);
      }
      return "Noncoding";
    }

    private void AnnotateVariantDbSNP()
    {
      _identifierSb.Length = 0;
      List<int> intersect = new List<int>();
      bool appendSeparator = false;

      //dbSNP annotations are output with an 'rs' prefix
      if (Variant.Identifier != ".")
      {
        _identifierSb.Append(Variant.Identifier);
        appendSeparator = true;
      }
      
      if(Variant.VarType == VariantType.MNV || Variant.VarType == VariantType.Indel)
      {
        Sources.DbSnpIndels.GetAllOverlappingIndices(_variantInterval, ref intersect, OverlapBehavior.Perfect);
        foreach(var i in intersect)
        {
          if (appendSeparator) _identifierSb.Append(";");
          var identifier = string.Format("rs{0}", Sources.DbSnpRsIDs[i]);
          _identifierSb.Append(identifier);
          appendSeparator = true;
        }
      }
      
      if (Variant.VarType == VariantType.SNV)
      {
        AnnotationInterval snvRange = new AnnotationInterval(Variant.ReferenceName, Variant.ReferencePosition, Variant.ReferencePosition, -1);
        // intersect is reused from the indel query, but the types tested are exclusive, so it is
        // filled only once.
        Sources.DbSnpSNPs.GetAllOverlappingIndices(snvRange, ref intersect, OverlapBehavior.Perfect);
        foreach (var i in intersect)
        {
          if (appendSeparator) _identifierSb.Append(";");
          var identifier = string.Format("rs{0}", Sources.DbSnpRsIDs[i]);
          _identifierSb.Append(identifier);
          appendSeparator = true;
        }
      }

      if(_identifierSb.Length > 0) Variant.Identifier = _identifierSb.ToString();
    }

    public static AnnotationSources IdentifyAnnotationFiles(string referenceFolder, string dbsnpVersion)
    {
      AnnotationSources resources = new AnnotationSources();

      if (string.IsNullOrEmpty(referenceFolder))
      {
        Console.WriteLine("WARNING: A reference folder was not specified. No annotations will be made.");
        return null;
      }
      
      //try to figure out what annotation folder is associated with this reference genome...
      string annotationFolder = SequenceUtilities.GetAnnotationFolder(referenceFolder);

      if (annotationFolder == null)
      {
        Console.WriteLine("WARNING: No annotation folder was found. No annotations will be made.");
        return null;
      }

      ChooseDBSnpFile(resources, annotationFolder, dbsnpVersion);
      if (File.Exists(resources.DbSnpAnnotationsPath)) resources.HasDbSnpAnnotations = true;

      // First look under annotationFolder/Genes/ directory for refGene.txt
      resources.RefGeneAnnotationsPath = Path.Combine( annotationFolder, "Genes", "refGene.txt" );
      if ( !File.Exists( resources.RefGeneAnnotationsPath ) )
      {
        // If not there, then see if it is under annotationFolder/ directory.
        resources.RefGeneAnnotationsPath = Path.Combine( annotationFolder, "refGene.txt" );
        if ( !File.Exists( resources.RefGeneAnnotationsPath ) )
        {
          resources.RefGeneAnnotationsPath = String.Empty;
        }
      }
      if (File.Exists(resources.RefGeneAnnotationsPath)) resources.HasRefGeneAnnotations = true;
      
      if(!resources.HasDbSnpAnnotations && !resources.HasRefGeneAnnotations)
      {
        Console.WriteLine("WARNING: No annotation sources were found in the annotation folder. No annotations will be made.");
        return null;
      }
      return resources;
    }

    //choose the one with highest version, unless sample sheet specified a dbsnp version.
    //priority is annotationFolder/Variation, and then annotationFolder
    private static void ChooseDBSnpFile(AnnotationSources resources, string annotationFolder, string dbsnpVersionFromSampleSheet)
    {
      var variationDir = Path.Combine(annotationFolder, "Variation");
      var dirList = new List<string> {variationDir, annotationFolder};

      foreach (var dir in dirList)
      {
        if (Directory.Exists(dir))
        {
          // Matches names such as "dbsnp137.txt" or "snp137.txt"; a file that matches the
          // requested version is taken at once, and otherwise the highest version wins.
          var regex = new Regex(@"(?:db)?snp(?<version>\d+)\.txt$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
          var dbSnpFiles = Directory.GetFiles(dir, "*.txt");

          var maxVersion = -1;
          string mostRecentFile = "";
          if (dbSnpFiles.Length > 0)
          {
            foreach (var currFile in dbSnpFiles)
            {
              var match = regex.Match(currFile);
              if (match.Success)
              {
                string matchedVersion = match.Groups["version"].Value;
                try
                {
                  int fileVersion = int.Parse(matchedVersion);
                  if (!string.IsNullOrEmpty(dbsnpVersionFromSampleSheet) &&
                      matchedVersion.Equals(dbsnpVersionFromSampleSheet))
                  {
                    maxVersion = fileVersion;
                    mostRecentFile = currFile;
                    break;
                  }
                  if (maxVersion < fileVersion)
                  {
                    maxVersion = fileVersion;
                    mostRecentFile = currFile;
                  }
                }
                catch
                {
                }
              }
            }

            if (maxVersion != -1)
            {
              resources.DbSnpAnnotationsPath = mostRecentFile;
              resources.DbSnpAnnotationsVersion = maxVersion.ToString();
              return;
            }

            // An unversioned "dbsnp.txt" is used only when no versioned file is in that folder;
            // the Variation folder is checked before the annotation folder.
            var annotationPathIfVersionNotFound = Path.Combine(dir, "dbsnp.txt");

            if (File.Exists(annotationPathIfVersionNotFound))
            {
              resources.DbSnpAnnotationsPath = annotationPathIfVersionNotFound;
              return;
            }
          }
        }
      }

      // This is reached whenever neither folder yields a file.
      if (!File.Exists(resources.DbSnpAnnotationsPath))
      {
        Console.WriteLine("WARNING: Multiple dbSNP sources were found in the annotation folder. No dbSNP annotations will be made.");
        resources.DbSnpAnnotationsPath = string.Empty;
      }
    }

    public static AnnotationSources IdentifyAnnotationFilesInAnnotationFolder(string annotationFolder, string dbsnpVersion)
    {
      AnnotationSources resources = new AnnotationSources();

      if (string.IsNullOrEmpty(annotationFolder))
      {
        Console.WriteLine("WARNING: An annotation folder was not specified. No annotations will be made.");
        return null;
      }
      ChooseDBSnpFile(resources, annotationFolder, dbsnpVersion);

      if (!File.Exists(resources.DbSnpAnnotationsPath)) resources.DbSnpAnnotationsPath = string.Empty;
      if (File.Exists(resources.DbSnpAnnotationsPath)) resources.HasDbSnpAnnotations = true;

      // First look under annotationFolder/Genes/ directory for refGene.txt
      resources.RefGeneAnnotationsPath = Path.Combine( annotationFolder, "Genes", "refGene.txt" );
      if ( !File.Exists( resources.RefGeneAnnotationsPath ) )
      {
        // If not there, then see if it is under annotationFolder/ directory.
        resources.RefGeneAnnotationsPath = Path.Combine( annotationFolder, "refGene.txt" );
        if ( !File.Exists( resources.RefGeneAnnotationsPath ) )
        {
          resources.RefGeneAnnotationsPath = String.Empty;
        }
      }

      if (File.Exists(resources.RefGeneAnnotationsPath)) resources.HasRefGeneAnnotations = true;
      
      if(!resources.HasDbSnpAnnotations && !resources.HasRefGeneAnnotations)
      {
        Console.WriteLine("WARNING: No annotation sources were found in the annotation folder. No annotations will be made.");
        return null;
      }
      return resources;
    }


    public bool GetNextVariant()
    {
      if (!IsOpen) return false;

      bool read = Reader.GetNextVariant(Variant);
      if (!read)
      {
        IsOpen = false;
        // A null Variant is how the chromosome loop sees that this file is finished.
        Variant = null; //if we do not have a new variant then fail to sync
      }
      return read;
    }

    private List<string> GenerateNewHeaderLines(List<string> originalHeaderLines)
    {
      Dictionary<string, string> origFilters = new Dictionary<string, string>();
      Dictionary<string, string> origFormats = new Dictionary<string, string>();
      Dictionary<string, string> origInfos = new Dictionary<string, string>();

      List<string> headerLines = new List<string>();
      // These four definitions are seeded first, so an INFO line of the same ID in the input
      // replaces them.
      origInfos["TI"] = "##INFO=<ID=TI,Number=.,Type=String,Description=\"Transcript ID\">";
      origInfos["GI"] = "##INFO=<ID=GI,Number=.,Type=String,Description=\"Gene ID\">";
      origInfos["EXON"] = "##INFO=<ID=EXON,Number=0,Type=Flag,Description=\"Exon Region\">";
      origInfos["FC"] = "##INFO=<ID=FC,Number=.,Type=String,Description=\"Functional Consequence\">";
      
      //dbSNP version output as header tag
      if(!string.IsNullOrEmpty(Sources.DbSnpAnnotationsVersion))
      {
        string headerTag = "##dbSNP_build=" + Sources.DbSnpAnnotationsVersion;
        headerLines.Add(headerTag);
      }
      headerLines.Add("##annotator=MARS");

      foreach (string line in originalHeaderLines)
      {
        int index = line.IndexOf('=');
        // Each header line is keyed by its text before the first '='.
        string id = index < 0 ? line : line.Substring(0, index);
        switch (id)
        {
          /* the file format tag is not kept from the original */
          case "##fileformat":
            continue;
          case "##FILTER":
            {
              string filterName = GetFilterName(line);
              origFilters[filterName] = line;
            }
            continue;
          case "##INFO":
            {
              string infoName = GetFilterName(line);
              origInfos[infoName] = line;
            }
            continue;
          case "##FORMAT":
            {
              string formatName = GetFilterName(line);
              origFormats[formatName] = line;
            }
            continue;
        }

        headerLines.Add(line); //info like INFO, FORMAT and FILTER go further down in the file
      }

      var newHeaderLines = new List<string>();

      //this tag should always be at the beginning of the header and always be the first line
      newHeaderLines.Add("##fileformat=VCFv4.1");
      foreach (var line in origFormats.Values) newHeaderLines.Add(line);
      foreach (var line in origInfos.Values) newHeaderLines.Add(line);
      foreach (var line in origFilters.Values) newHeaderLines.Add(line);

      //append the rest of the information
      newHeaderLines.AddRange(headerLines);

      return newHeaderLines;
    }

    /// <summary>
    /// Performs a streaming header editing operation.  Copies the lines one at a time from
    /// the source to the destination instaed of loading them all in memory.
    /// </summary>
    /// <param name="headerLine">The line to add to the header</param>
    /// <param name="vcfPath">The path to the vcf file to change.  This will perform a copy
    /// and replace after it has edited the file</param>
    public static void AddHeaderLine(string headerLine, string vcfPath)
    {
      if (!File.Exists(vcfPath)) return;
      string origPath = vcfPath + ".tmp";
      if (File.Exists(origPath)) File.Delete(origPath);
      File.Move(vcfPath, origPath);

      //do a header editing copy
      using (StreamReader reader = new StreamReader(origPath))
      using (StreamWriter writer = new StreamWriter(vcfPath))
      {
        while (true)
        {
          string line = reader.ReadLine();
          if (line == null) break;
          // The new line is placed just before the column header row, so a file without that row
          // gains nothing.
          if (line.StartsWith("#CHROM\t"))
          {
            writer.WriteLine(headerLine);
          }
          writer.WriteLine(line);
        }
      }

      //delete the temp file
      if (File.Exists(origPath)) File.Delete(origPath);
    }
    
    public void Open(string inputPath, string outputPath)
    {
      if (IsOpen) Close();
      IsOpen = true;

      //open it up
      Variant = new VcfVariant();
      Reader = new VcfReader(inputPath, true, false);
      
      // Output uses "\n" line endings whatever the platform.
      OutputWriter = new StreamWriter(outputPath) { NewLine = "\n" };

      //grab the header lines to see if annotation has been completed
      List<string> lines = Reader.HeaderLines;

      List<string> newHeaderLines = GenerateNewHeaderLines(lines);

      foreach (var line in newHeaderLines)
      {
        OutputWriter.WriteLine(line);
      }
    }
  }
}
