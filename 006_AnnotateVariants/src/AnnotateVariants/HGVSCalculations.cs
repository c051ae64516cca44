/*
 * Builds HGVS-style names for one alternate allele of a VCF record against one transcript:
 * chromosome and gene g. names, a c. name and a p. name, all held in one HGVSNomenclature. The
 * constructor drops the first (anchor) base from indel and complex alleles and fixes 1-based
 * chromosome start and end. AnnotateWithHGVS then finds the start in the transcript's list of
 * coding positions. Intronic hits are named by their distance from the nearest exon. Coding hits
 * slide a three-base window along the reference and variant sequences, translating codons until
 * they differ. Complex alleles are split by GeneData into phased sub-variants, each annotated as a
 * new instance, and their names are joined. Callers construct, then call AnnotateWithHGVS, then
 * read MRNA, Protein or AnnotationNames.
 */
using System;
using System.Collections.Generic;
using Annotator;
using Isis.Shared;
using MARS;
using SequencingFiles;

namespace AnnotateVariants
{
    public class HGVSCalculations
    {
        /// <summary>
        /// The one object every Set method writes; AnnotationNames, Protein and MRNA read from it,
        /// and the phased path copies sub-variants' names into it.
        /// </summary>
        private readonly HGVSNomenclature _hgvsNames = new HGVSNomenclature();
        public string AlternateBases;
        public ChrInfo ChrInfo;
        public GeneData GeneData;
        public bool IsFrameshift;
        public int LengthIndelInChrCoords;
        public string ReferenceBases;
        public int VariantAlleleIndex;
        public int VariantInclusiveEndInChrCoords;
        public int VariantInclusiveEndInCodingCoords;
        public int VariantInclusiveStartInChrCoords;
        public int VariantInclusiveStartInCodingCoords;
        public VariantType VariantType;
        public VcfVariant VcfVariant;

        public HGVSCalculations()
        {
        }

        /// <summary>
        /// VariantType may be changed to Complex below. SetChrStartAndEndCoords must run last
        /// because it depends on both the final type and the trimmed bases.
        /// </summary>
        public HGVSCalculations(GeneData geneData, VcfVariant vcfVariant, ChrInfo chrInfo, int variantAlleleIndex)
        {
            GeneData = geneData;
            VcfVariant = vcfVariant;
            ChrInfo = chrInfo;
            VariantAlleleIndex = variantAlleleIndex;
            VariantType = VcfVariant.GetVariantType(vcfVariant.ReferenceAllele,
                vcfVariant.VariantAlleles[variantAlleleIndex]);
            if (IsIndel || IsComplex)
            {
                // Drops the shared first base of both alleles. Example: REF ATG, ALT A gives
                // ReferenceBases TG and empty AlternateBases; if both are still non-empty after
                // trimming, the allele is relabelled Complex.
                ReferenceBases = vcfVariant.ReferenceAllele.Substring(1);
                AlternateBases = vcfVariant.VariantAlleles[variantAlleleIndex].Substring(1);
                if (ReferenceBases.Length > 0 && AlternateBases.Length > 0)
                    VariantType = VariantType.Complex;
                LengthIndelInChrCoords = vcfVariant.LengthVariant(variantAlleleIndex);
            }
            else
            {
                ReferenceBases = vcfVariant.ReferenceAllele;
                AlternateBases = vcfVariant.VariantAlleles[VariantAlleleIndex];
            }
            SetChrStartAndEndCoords(vcfVariant);
        }

        public bool IsComplex => VariantType == VariantType.Complex;

        public bool IsInsertion => VariantType == VariantType.Insertion;

        public bool IsDeletion => VariantType == VariantType.Deletion;

        /// <summary>
        /// False for Complex, so complex alleles take the single-position coordinate branch and the
        /// REF&gt;ALT naming branch.
        /// </summary>
        public bool IsIndel => IsDeletion || IsInsertion;

        public HGVSNomenclature AnnotationNames => _hgvsNames;

        public string Protein => _hgvsNames.NomenclatureRelativeToProtein;

        public string MRNA => _hgvsNames.NomenclatureRelativeToCodingDNA;


        /// <summary>
        /// Creates one instance per alternate allele, in record order. No annotation runs here, so
        /// each instance still needs AnnotateWithHGVS.
        /// </summary>
        public static List<HGVSCalculations> GetHGVSforVariantAlleles(GeneData geneData, VcfVariant vcfVariant,
            ChrInfo chrInfo)
        {
            var annotations = new List<HGVSCalculations>();
            for (var vaIdx = 0; vaIdx < vcfVariant.VariantAlleles.Length; vaIdx++)
                annotations.Add(new HGVSCalculations(geneData, vcfVariant, chrInfo, vaIdx));
            return annotations;
        }

        /// <summary>
        /// Joins each of the four names across alleles with ", " in list order, e.g. c.10A&gt;G and
        /// c.10A&gt;T give "c.10A&gt;G, c.10A&gt;T". A null or empty list yields a fresh
        /// HGVSNomenclature with nothing copied.
        /// </summary>
        public static HGVSNomenclature CombineHGVSforVariantAlleles(List<HGVSNomenclature> variantAlleles)
        {
            var combinedNames = new HGVSNomenclature();
            if (variantAlleles != null && variantAlleles.Count > 0)
            {
                combinedNames.NomenclatureRelativeToChromosome = variantAlleles[0].NomenclatureRelativeToChromosome;
                combinedNames.NomenclatureRelativeToGene = variantAlleles[0].NomenclatureRelativeToGene;
                combinedNames.NomenclatureRelativeToCodingDNA = variantAlleles[0].NomenclatureRelativeToCodingDNA;
                combinedNames.NomenclatureRelativeToProtein = variantAlleles[0].NomenclatureRelativeToProtein;
                for (var i = 1; i < variantAlleles.Count; i++)
                {
                    var variantData = variantAlleles[i];
                    combinedNames.NomenclatureRelativeToChromosome += ", " +
                                                                      variantData.NomenclatureRelativeToChromosome;
                    combinedNames.NomenclatureRelativeToGene += ", " + variantData.NomenclatureRelativeToGene;
                    combinedNames.NomenclatureRelativeToCodingDNA += ", " +
                                                                     variantData.NomenclatureRelativeToCodingDNA;
                    combinedNames.NomenclatureRelativeToProtein += ", " + variantData.NomenclatureRelativeToProtein;
                }
            }
            return combinedNames;
        }

        /// <summary>
        /// An indel starts at the base after the VCF position, because the first base was trimmed,
        /// and ends at start + ReferenceBases.Length - 1. Example: position 100 with TG gives 101
        /// to 102, and an insertion at 100 gives 101 to 100. A net length change not divisible by 3
        /// marks a frameshift (deleting TG gives -2). Other types span only the VCF position.
        /// </summary>
        private void SetChrStartAndEndCoords(VcfVariant vcfVariant)
        {
            if (IsIndel)
            {
                VariantInclusiveStartInChrCoords = vcfVariant.ReferencePosition + 1;
                VariantInclusiveEndInChrCoords = VariantInclusiveStartInChrCoords + ReferenceBases.Length - 1;
                if ((AlternateBases.Length - ReferenceBases.Length) % 3 != 0)
                    IsFrameshift = true;
            }
            else
            {
                VariantInclusiveStartInChrCoords = vcfVariant.ReferencePosition;
                VariantInclusiveEndInChrCoords = vcfVariant.ReferencePosition;
            }
        }


        /// <summary>
        /// Uses the 1-based end directly as a 0-based string index, so the chunk begins at the base
        /// just after the variant, shifted by displacementFromVariantStart.
        /// </summary>
        private string GetChunkOfDownStreamBases(int displacementFromVariantStart, int lenghtOfChunk)
        {
            // An insertion's end equals its start minus one, because ReferenceBases is empty, so
            // the same form reads the base after the insertion point.
            return ChrInfo.ReferenceChromosome.Substring(VariantInclusiveEndInChrCoords + displacementFromVariantStart,
                lenghtOfChunk);
        }


        /// <summary>
        /// Returns up to three bases just before the variant start, shortening the chunk near the
        /// chromosome start. Example: start 2 leaves room for one base, at index 0; start 1 gives
        /// an empty string.
        /// </summary>
        private string GetUpStreamBases()
        {
            var lenghtOfUpstreamChunk = 3;
            while (VariantInclusiveStartInChrCoords - 1 - lenghtOfUpstreamChunk < 0)
            {
                lenghtOfUpstreamChunk -= 1;
                if (lenghtOfUpstreamChunk == 0)
                    break;
            }

            var upstreamChunk = ChrInfo.ReferenceChromosome.Substring(
                VariantInclusiveStartInChrCoords - 1 - lenghtOfUpstreamChunk, lenghtOfUpstreamChunk);
            return upstreamChunk;
        }

        /// <summary>
        /// Shortens the chunk from 3 while end plus length exceeds LengthChr. Example: a variant
        /// ending at LengthChr - 1 gets one base.
        /// </summary>
        private string GetDownStreamBases(int displacementFromVariantStart)
        {
            var lenghtOfDownstreamChunk = 3;
            while (lenghtOfDownstreamChunk + VariantInclusiveEndInChrCoords > ChrInfo.LengthChr)
            {
                lenghtOfDownstreamChunk -= 1;
                if (lenghtOfDownstreamChunk == 0)
                    break;
            }

            var downstreamChunk = GetChunkOfDownStreamBases(displacementFromVariantStart, lenghtOfDownstreamChunk);
            return downstreamChunk;
        }

        /// <summary>
        /// The chromosome name uses the absolute 1-based start. The gene name subtracts
        /// GeneData.GeneStartIndex from that start. Neither has an intron offset.
        /// </summary>
        public void SetChrAndGeneNames()
        {
            _hgvsNames.NomenclatureRelativeToChromosome = GetHGVSDescription(VariantInclusiveStartInChrCoords, 0, "g.");
            _hgvsNames.NomenclatureRelativeToGene = GetHGVSDescription(
                VariantInclusiveStartInChrCoords - GeneData.GeneStartIndex, 0, "g.");
        }

        /// <summary>
        /// Substitutions and complex alleles get start+offset+REF&gt;ALT, e.g. g.100A&gt;G.
        /// Deletions name the span start_end: TG at 101 gives g.101_102delTG. Insertions name the
        /// flanking pair start-1_start: C at 101 gives g.100_101insC. With a non-zero offset both
        /// ends keep the base number and carry offsets instead, e.g. TG deleted at 50 with offset
        /// +3 gives 50+3_50+4delTG.
        /// </summary>
        public string GetHGVSDescription(int inclusiveStartingPointInRelativeCoords, int howfarIntoInteron,
            string prefix)
        {
            var numberAfter = GetInteronString(howfarIntoInteron);
            var numberForExonBefore = inclusiveStartingPointInRelativeCoords - 1;
            var numberBefore =
                GetInteronString(numberForExonBefore - inclusiveStartingPointInRelativeCoords + howfarIntoInteron);
            var hgvsDescription = prefix + inclusiveStartingPointInRelativeCoords + numberAfter + ReferenceBases + ">" +
                                  AlternateBases;
            if (IsIndel)
            {
                var endingPointInRelativeCoords = inclusiveStartingPointInRelativeCoords + ReferenceBases.Length - 1;
                var numberforStopExon = inclusiveStartingPointInRelativeCoords + ReferenceBases.Length - 1;
                var numberEnd =
                    GetInteronString(numberforStopExon - inclusiveStartingPointInRelativeCoords + howfarIntoInteron);
                var numberforStartExon = inclusiveStartingPointInRelativeCoords;
                var rangeAfter = numberforStartExon + "_" + endingPointInRelativeCoords;
                var rangebefore = numberForExonBefore + "_" + numberforStartExon;
                {
                    if (howfarIntoInteron != 0)
                    {
                        rangeAfter = inclusiveStartingPointInRelativeCoords + numberAfter + "_" +
                                     inclusiveStartingPointInRelativeCoords + numberEnd;
                        rangebefore = inclusiveStartingPointInRelativeCoords + numberBefore + "_" +
                                      inclusiveStartingPointInRelativeCoords + numberAfter;
                    }
                }
                // With LengthIndelInChrCoords of 1, a deletion is named by its start alone, e.g.
                // g.101delT, instead of by a range.
                if (LengthIndelInChrCoords == 1 && IsDeletion)
                {
                    //Edge Case for weird formatting error with length 1 Indels
                    hgvsDescription = prefix + inclusiveStartingPointInRelativeCoords + "del" + ReferenceBases;
                }
                else if (IsDeletion)
                    hgvsDescription = prefix + rangeAfter + "del" + ReferenceBases;

                else if (IsInsertion)
                    hgvsDescription = prefix + rangebefore + "ins" + AlternateBases;
            }
            return hgvsDescription;
        }

        /// <summary>
        /// Writes p. as ref, position and alt, shortening an Xaa alternate to X. A count of 0 or
        /// more appends fsX and the count, unless the alternate is a stop; callers pass -1 to
        /// suppress it. Example: Ala, 12, Val, 5 gives p.Ala12ValfsX5.
        /// </summary>
        public void SetProtein(string refAminoAcid, string altAminoAcid, int aminoAcidPosition,
            int numAminoAcidsUntilStopCodon)
        {
            if (altAminoAcid == "Xaa")
                altAminoAcid = "X";
            _hgvsNames.NomenclatureRelativeToProtein = "p." + refAminoAcid + aminoAcidPosition + altAminoAcid;
            if (numAminoAcidsUntilStopCodon >= 0)
            {
                if (altAminoAcid == "X")
                    return;
                //a frameshift has occurred that terminated early
                _hgvsNames.NomenclatureRelativeToProtein += "fsX" + numAminoAcidsUntilStopCodon;
            }
        }

        /// <summary>
        /// Replaces the protein name as given, e.g. N/A for intronic hits.
        /// </summary>
        public void SetProtein(string pString)
        {
            _hgvsNames.NomenclatureRelativeToProtein = pString;
        }

        /// <summary>
        /// Stores coding start and end and writes the c. name with no intron offset. The position
        /// is the 1-based index into the transcript's coding positions.
        /// </summary>
        public void SetmRNA(int basePositionIndexedByCodingScheme)
        {
            VariantInclusiveStartInCodingCoords = basePositionIndexedByCodingScheme;
            if (IsDeletion)
                VariantInclusiveEndInCodingCoords = basePositionIndexedByCodingScheme + ReferenceBases.Length;
            else if (IsInsertion)
                VariantInclusiveEndInCodingCoords = basePositionIndexedByCodingScheme;
            else
                VariantInclusiveEndInCodingCoords = basePositionIndexedByCodingScheme;
            _hgvsNames.NomenclatureRelativeToCodingDNA =
                GetHGVSDescription(basePositionIndexedByCodingScheme, 0, "c.");
        }

        /// <summary>
        /// For intronic hits the c. number comes from GetNearestExonPositionString and the offset
        /// is appended, e.g. 120 with +3 gives c.120+3 followed by the change.
        /// </summary>
        public void SetmRNA(int mRNAIndex, int interonIndex, bool isIndel)
        {
            _hgvsNames.NomenclatureRelativeToCodingDNA = GetHGVSDescription(
                GetNearestExonPositionString(mRNAIndex, interonIndex), interonIndex, "c.");
        }

        /// <summary>
        /// Formats zero as empty, a positive value as +n, and a negative one as -n through
        /// int.ToString.
        /// </summary>
        private static string GetInteronString(int interonIndex)
        {
            if (interonIndex == 0)
                return string.Empty;
            var numberAfter = "+" + interonIndex;
            if (interonIndex < 0)
                numberAfter = interonIndex.ToString();
            return numberAfter;
        }

        /// <summary>
        /// A negative offset moves the anchor back one coding index; zero or positive leave it
        /// unchanged.
        /// </summary>
        private static int GetNearestExonPositionString(int mRNAIndex, int interonIndex)
        {
            if (interonIndex < 0)
                return mRNAIndex - 1;
            return mRNAIndex;
        }

        /// <summary>
        /// FindHandlingforSpecialCase supplies comma-separated sub-variant positions (index 1),
        /// reference alleles (3) and alternate alleles (4), plus protein text (5); a null result
        /// gives "?". Each sub-variant is annotated by writing its values into the shared
        /// VcfVariant, which is restored at the end. Returns "??" when done.
        /// </summary>
        public string AnnotatePhasedVariantWithHGVS(RefGeneEntry rgEntry)
        {
            var results = GeneData.FindHandlingforSpecialCase(VcfVariant, VariantAlleleIndex);
            if (results == null)
                return "?";
            var ivPositions = results[1].Split(',');
            var ivRef = results[3].Split(',');
            var ivAlt = results[4].Split(',');
            var handlingOfEvent = results[5];
            var numVariants = ivPositions.Length;
            var secondaryVariants = new List<HGVSCalculations>();
            // The record's original position, reference and alternate allele, kept so the loop's
            // changes can be undone.
            var cached = new[]
            {
                VcfVariant.ReferencePosition.ToString(),
                VcfVariant.ReferenceAllele,
                VcfVariant.VariantAlleles[VariantAlleleIndex]
            };

            for (var i = 0; i < numVariants; i++)
            {
                // These fields must be set before the sub-variant is constructed, because the
                // constructor reads type, bases and position from VcfVariant at that moment.
                VcfVariant.ReferencePosition = int.Parse(ivPositions[i]);
                VcfVariant.ReferenceAllele = ivRef[i];
                VcfVariant.VariantAlleles[VariantAlleleIndex] = ivAlt[i];
                var secondaryVariant = new HGVSCalculations(GeneData, VcfVariant, ChrInfo, VariantAlleleIndex);
                secondaryVariant.AnnotateWithHGVS(rgEntry);
                secondaryVariants.Add(secondaryVariant);
            }
            // Compares the first two sub-variants' c. names. A deletion followed by an insertion
            // is merged into one delins name instead of a list.
            var specialCaseFlag = secondaryVariants[1]._hgvsNames.NomenclatureRelativeToCodingDNA.Contains("ins") &&
                                  secondaryVariants[0]._hgvsNames.NomenclatureRelativeToCodingDNA.Contains("del");
            for (var i = 0; i < numVariants; i++)
            {
                var variant = secondaryVariants[i];
                if (i == 0)
                {
                    _hgvsNames.NomenclatureRelativeToChromosome = variant._hgvsNames.NomenclatureRelativeToChromosome;
                    _hgvsNames.NomenclatureRelativeToGene = variant._hgvsNames.NomenclatureRelativeToGene;
                    _hgvsNames.NomenclatureRelativeToCodingDNA = variant._hgvsNames.NomenclatureRelativeToCodingDNA;
                    _hgvsNames.NomenclatureRelativeToProtein = variant._hgvsNames.NomenclatureRelativeToProtein;
                }
                else
                {
                    if (specialCaseFlag)
                    {
                        //del+ins exception for concatentating HGVS recommended by HGVS nomenclature combining phased
                        // deletions and insertions.
                        var indexOfInsertion = variant._hgvsNames.NomenclatureRelativeToChromosome.IndexOf("ins");
                        // Takes the second name from "ins" onward and appends it to all three DNA
                        // names, e.g. g.101_102delTG plus g.100_101insCA gives
                        // g.101_102delTGinsCA.
                        var portionInsertion =
                            variant._hgvsNames.NomenclatureRelativeToChromosome.Substring(indexOfInsertion,
                                variant._hgvsNames.NomenclatureRelativeToChromosome.Length - indexOfInsertion);
                        _hgvsNames.NomenclatureRelativeToChromosome += portionInsertion;
                        _hgvsNames.NomenclatureRelativeToGene += portionInsertion;
                        _hgvsNames.NomenclatureRelativeToCodingDNA += portionInsertion;
                    }
                    else
                    {
                        _hgvsNames.NomenclatureRelativeToChromosome +=
                            ";" + variant._hgvsNames.NomenclatureRelativeToChromosome;
                        _hgvsNames.NomenclatureRelativeToGene += ";" + variant._hgvsNames.NomenclatureRelativeToGene;
                        _hgvsNames.NomenclatureRelativeToCodingDNA +=
                            ";" + variant._hgvsNames.NomenclatureRelativeToCodingDNA;
                        _hgvsNames.NomenclatureRelativeToProtein +=
                            ";" + variant._hgvsNames.NomenclatureRelativeToProtein;
                    }
                }
            }
            // Otherwise the ";"-joined DNA names are wrapped in brackets after removing their
            // inner prefixes, e.g. g.100A>G;g.105C>T becomes g.[100A>G;105C>T]. In both cases the
            // protein name is then replaced by the handling text.
            if (!specialCaseFlag)
            {
                _hgvsNames.NomenclatureRelativeToChromosome =
                    "g.[" + _hgvsNames.NomenclatureRelativeToChromosome.Replace("g.", "") + "]";
                _hgvsNames.NomenclatureRelativeToGene = "g.[" + _hgvsNames.NomenclatureRelativeToGene.Replace("g.", "") +
                                                        "]";
                _hgvsNames.NomenclatureRelativeToCodingDNA =
                    "c.[" + _hgvsNames.NomenclatureRelativeToCodingDNA.Replace("c.", "") + "]";
            }

            _hgvsNames.NomenclatureRelativeToProtein = handlingOfEvent;

            VcfVariant.ReferencePosition = int.Parse(cached[0]);
            VcfVariant.ReferenceAllele = cached[1];
            VcfVariant.VariantAlleles[VariantAlleleIndex] = cached[2];
            return "??";
        }

        /// <summary>
        /// Sets the g. names, then finds the start in the coding positions. On the minus strand the
        /// positions are reversed first, so index 0 is the transcript's first coding base. Returns
        /// "Silent" for intronic hits or codons past the list, "Unknown_n" when a codon cannot be
        /// translated, and otherwise a Synonymous_, Nonsense_ or Missense_ label.
        /// </summary>
        public string AnnotateWithHGVS(RefGeneEntry rgEntry)
        {
            if (IsComplex) return AnnotatePhasedVariantWithHGVS(rgEntry);
            SetChrAndGeneNames();
            var codingPositions = GetCodingPositions(rgEntry);
            var isAnnotationOnReverseStrand = rgEntry.Strand == '-';
            if (isAnnotationOnReverseStrand)
                codingPositions.Reverse();
            // A start that is missing from the coding positions means the variant is intronic or
            // outside the coding region. The lookup follows the reverse, so that on the minus
            // strand the index counts from the transcript's start.
            var indexStart = codingPositions.IndexOf(VariantInclusiveStartInChrCoords);
            var variantIsInInteron = indexStart < 0;
            // When no enclosing intron is found, the c. and p. names stay unset and "Silent" is
            // still returned.
            var interonIndex = variantIsInInteron ? GetInteronIndex(rgEntry, VariantInclusiveStartInChrCoords) : null;
            if (variantIsInInteron)
            {
                if (interonIndex != null)
                {
                    int index = codingPositions.IndexOf(interonIndex[0]);
                    // The anchor's index plus one is its 1-based coding position; it is passed
                    // with the signed distance into the intron.
                    SetmRNA(index + 1, interonIndex[1], IsIndel);
                    SetProtein("N/A");
                }
                return "Silent";
            }
            var nucPosInTranscript = indexStart + 1;
            SetmRNA(nucPosInTranscript);
            var threeBaseCoding = new int[3];
            var variantIsInUTR = false;
            int frameOffset;
            // Splits the 0-based index into a 1-based codon number and the offset within that
            // codon. Example: indexStart 7 gives codon 3, frameOffset 1 and zerothCodonIndex 6, so
            // the codon is coding positions 6 to 8. A codon running past the list's end is treated
            // as UTR.
            int adjacentCodonIndex = Math.DivRem(indexStart, 3, out frameOffset) +1;
            int zerothCodonIndex = indexStart - frameOffset;
            if (zerothCodonIndex < 0 || (zerothCodonIndex + 1 >= codingPositions.Count) ||
                (zerothCodonIndex + 2 >= codingPositions.Count))
                variantIsInUTR = true;
            if (!variantIsInUTR)
            {
                threeBaseCoding[0] = codingPositions[zerothCodonIndex];
                threeBaseCoding[1] = codingPositions[zerothCodonIndex + 1];
                threeBaseCoding[2] = codingPositions[zerothCodonIndex + 2];
            }
            else
            {
                return "Silent";
            }
            var theRef = string.Empty;
            var theVar = string.Empty;
            var theAARef = string.Empty;
            var lastSlidingIndex = 0;
            const int Limit = 1000;
            var lengthOfChunk = threeBaseCoding.Length;
            var altRealignedBases = AlternateBases;
            var refRealignedBases = ReferenceBases;
            // Non-indels stop after one pass. Indels keep sliding one codon at a time until the
            // amino acids differ or Limit × 3 bases are passed. So an indel that leaves its first
            // codon unchanged is reported at the first codon that does change.
            while (theRef == theVar)
            {
                if (lastSlidingIndex > Limit * lengthOfChunk)
                    break;
                var nextCodonPairs = GetNextRefAndVarAminoAcids(isAnnotationOnReverseStrand, threeBaseCoding,
                    codingPositions, indexStart, ref lastSlidingIndex, lengthOfChunk,
                    ref refRealignedBases, ref altRealignedBases, ref frameOffset);
                if (nextCodonPairs == null)
                    return String.Format("Unknown_{0}",adjacentCodonIndex);
                theRef = nextCodonPairs[0];
                theVar = nextCodonPairs[1];
                if (theRef == theVar)
                    theAARef = "Synonymous_";
                else if (theVar == "X")
                    theAARef = "Nonsense_";
                else
                    theAARef = "Missense_";
                if (!IsIndel)
                    break;
            }
            // Counts the codons walked beyond the first. Two passes leave lastSlidingIndex at 6,
            // giving an adjustment of 1 to the protein position.
            var frameshiftAdjustment = (lastSlidingIndex/lengthOfChunk) - 1;
            // The returned label keeps the table's codes and the unadjusted codon number.
            // SetProtein below converts to three-letter codes and adds the adjustment.
            theAARef += theRef +  adjacentCodonIndex.ToString()+theVar;
            if (!IsIndel)
            {
                SetProtein(CodonTable.OneToThreeLetterLookup[theRef], CodonTable.OneToThreeLetterLookup[theVar],
                    adjacentCodonIndex + frameshiftAdjustment, -1);
                return theAARef;
            }
            if (!IsFrameshift)
            {
                // An in-frame indel is named as ins or del at the first changed codon, e.g.
                // p.Leu12del.
                SetProtein(CodonTable.OneToThreeLetterLookup[theRef], IsInsertion ? "ins" : "del",
                    adjacentCodonIndex + frameshiftAdjustment, -1);
                return theAARef;
            }
            //for frameshifted indels, we check how far we need to iterate to encounter a stop codon...
            var refFrameShiftAA = theVar;
            // For a frameshift, the walk continues in the variant frame, at the offset that the
            // first walk left, until a stop codon appears, to count the length of the new tail.
            while (refFrameShiftAA != "X" && refFrameShiftAA != "Xaa")
            {
                if (lastSlidingIndex > Limit * lengthOfChunk)
                    break;
                var nextCodonPairs = GetNextRefAndVarAminoAcids(isAnnotationOnReverseStrand, threeBaseCoding,
                    codingPositions, indexStart, ref lastSlidingIndex, lengthOfChunk,
                    ref refRealignedBases, ref altRealignedBases, ref frameOffset);
                if (nextCodonPairs == null)
                    break;
                refFrameShiftAA = nextCodonPairs[1];
            }
            // Codons walked minus the adjustment. Ending at 15 with adjustment 0 gives 5, written
            // as fsX5 unless the first changed amino acid is already a stop.
            var lengthAfter = (lastSlidingIndex/lengthOfChunk)-frameshiftAdjustment;
            SetProtein(CodonTable.OneToThreeLetterLookup[theRef], CodonTable.OneToThreeLetterLookup[theVar],
                adjacentCodonIndex + frameshiftAdjustment, lengthAfter);
            return theAARef;
        }

        /// <summary>
        /// Returns the next reference and variant amino acids. Both sequences and codonFrameOffset
        /// carry over between calls by ref. The first call prefixes up to three upstream bases and
        /// points the offset at the codon's first base. Every call appends three downstream bases,
        /// and every call after the first drops that many from the front, so the window read at the
        /// fixed offset moves one codon downstream. displacement grows by lengthOfChunk each call.
        /// </summary>
        private string[] GetNextRefAndVarAminoAcids(bool isAnnotationOnReverseStrand, int[] firstCodonPositions,
            List<int> codingPositions, int codingPositionIndex, ref int displacement, int lengthOfChunk,
            ref string referenceSubsequenceOfExome, ref string variantSubsequenceOfExome,
            ref int codonFrameOffset)
        {
            var refExomeDNA = string.Empty;
            var varExomeDNA = string.Empty;
            var downStreamBases = string.Empty;
            if (displacement == 0)
            {
                var upStreamBases = string.Empty;
                // With three coding bases before the start, the upstream bases follow the coding
                // positions across exon joins; otherwise they are raw chromosome bases before the
                // variant.
                if (codingPositionIndex > 2)
                {
                    var threePositions = new int[3];
                    threePositions[0] = codingPositions[codingPositionIndex - 3];
                    threePositions[1] = codingPositions[codingPositionIndex - 2];
                    threePositions[2] = codingPositions[codingPositionIndex - 1];
                    upStreamBases = new string(new[]
                    {
                        ChrInfo.ReferenceChromosome[threePositions[0] - 1],
                        ChrInfo.ReferenceChromosome[threePositions[1] - 1],
                        ChrInfo.ReferenceChromosome[threePositions[2] - 1]
                    });
                }
                else
                {
                    upStreamBases = GetUpStreamBases();
                }
                referenceSubsequenceOfExome = upStreamBases + referenceSubsequenceOfExome;
                variantSubsequenceOfExome = upStreamBases + variantSubsequenceOfExome;
                // Turns the in-codon offset into the codon's start within the prefixed string.
                // Example: three upstream bases and frameOffset 1 give 2, the base just before the
                // variant.
                codonFrameOffset = upStreamBases.Length - codonFrameOffset;
            }
            // The coding index of the variant's last base. For an insertion the end precedes the
            // start, so the next coding base read is the one at the insertion point.
            var indexEnd = codingPositionIndex + (VariantInclusiveEndInChrCoords - VariantInclusiveStartInChrCoords);
            // Uses the three coding bases after indexEnd + displacement while they lie inside the
            // list, and raw chromosome bases otherwise.
            if (indexEnd + displacement + 3 < codingPositions.Count)
            {
                var threePositions = new[]
                {
                    codingPositions[indexEnd + displacement + 1],
                    codingPositions[indexEnd + displacement + 2],
                    codingPositions[indexEnd + displacement + 3]
                };
                downStreamBases = new string(new[]
                {
                    ChrInfo.ReferenceChromosome[threePositions[0] - 1],
                    ChrInfo.ReferenceChromosome[threePositions[1] - 1],
                    ChrInfo.ReferenceChromosome[threePositions[2] - 1]
                });
            }
            else
            {
                downStreamBases = GetDownStreamBases(displacement);
            }
            referenceSubsequenceOfExome += downStreamBases;
            variantSubsequenceOfExome += downStreamBases;
            if (displacement > 0)
            {
                // Trimming by the appended length keeps the string length fixed after the first
                // call, which moves the window one codon along.
                referenceSubsequenceOfExome = referenceSubsequenceOfExome.Substring(downStreamBases.Length);
                variantSubsequenceOfExome = variantSubsequenceOfExome.Substring(downStreamBases.Length);
            }
            refExomeDNA = referenceSubsequenceOfExome.Substring(codonFrameOffset, 3);
            varExomeDNA = variantSubsequenceOfExome.Substring(codonFrameOffset, 3);
            displacement += lengthOfChunk;
            if (isAnnotationOnReverseStrand)
            {
                refExomeDNA = SequenceUtilities.GetComplement(refExomeDNA);
                varExomeDNA = SequenceUtilities.GetComplement(varExomeDNA);
            }
            refExomeDNA = refExomeDNA.ToUpperInvariant();
            varExomeDNA = varExomeDNA.ToUpperInvariant();
            // An unknown reference codon gives null. An unknown variant codon gives null for
            // substitutions but "?fs" for indels, so the frameshift walk can continue.
            if (!CodonTable.TheTable.ContainsKey(refExomeDNA))
                return null;
            var refAminoAcid = CodonTable.TheTable[refExomeDNA];
            var varAminoAcid = "?";
            if (!CodonTable.TheTable.ContainsKey(varExomeDNA))
            {
                if (IsIndel)
                    return new[] {refAminoAcid, varAminoAcid + "fs"};
                return null;
            }
            varAminoAcid = CodonTable.TheTable[varExomeDNA];
            return new[] {refAminoAcid, varAminoAcid};
        }


        /// <summary>
        /// Lists the 1-based chromosome position of every coding base, exon by exon in array order.
        /// Exons with frame -1 are skipped, and an exon containing CodingStart or CodingEnd
        /// strictly inside it is clipped there. Example: an exon spanning 100 to 200 with
        /// CodingStart 150 adds 150 to 200.
        /// </summary>
        private static List<int> GetCodingPositions(RefGeneEntry rgAnnotation)
        {
            var codingPositions = new List<int>();
            for (var idx = 0; idx < rgAnnotation.NumberOfExons; idx++)
                if (rgAnnotation.ExonFrame[idx] != -1)
                {
                    var codingStart = rgAnnotation.ExonStart[idx];
                    if (rgAnnotation.CodingStart > rgAnnotation.ExonStart[idx] &&
                        rgAnnotation.CodingStart < rgAnnotation.ExonEnd[idx])
                        codingStart = rgAnnotation.CodingStart;
                    var codingEnd = rgAnnotation.ExonEnd[idx];
                    if (rgAnnotation.CodingEnd > rgAnnotation.ExonStart[idx] &&
                        rgAnnotation.CodingEnd < rgAnnotation.ExonEnd[idx])
                        codingEnd = rgAnnotation.CodingEnd;
                    for (var posIdx = codingStart; posIdx <= codingEnd; posIdx++)
                        codingPositions.Add(posIdx);
                }
            return codingPositions;
        }

        /// <summary>
        /// Looks for an intron between exon idx and idx+1 that strictly contains the start,
        /// skipping pairs whose first exon has frame -1. Returns the nearer anchor with a signed
        /// distance, with ties going to the upstream exon. Example: an exon ending at 1000 followed
        /// by one starting at 2001 gives {1000, 3} for 1003 and {2002, -2} for 1999. Returns null
        /// when no such intron exists.
        /// </summary>
        private static int[] GetInteronIndex(RefGeneEntry rgAnnotation, int variantStartIndex)
        {
            var variantStartIndexAndDistanceFromExon = new[] {-1, -1};
            for (var idx = 0; idx < rgAnnotation.NumberOfExons - 1; idx++)
                if (rgAnnotation.ExonFrame[idx] != -1)
                {
                    int intronStart = rgAnnotation.ExonEnd[idx];
                    int intronEnd = rgAnnotation.ExonStart[idx + 1];
                    var distanceToExon1 = variantStartIndex - intronStart;
                    var distanceToExon2 = intronEnd - variantStartIndex;
                    if (distanceToExon1 > 0 && distanceToExon2 > 0)
                    {
                        if (distanceToExon1 <= distanceToExon2)
                        {
                            variantStartIndexAndDistanceFromExon[0] = rgAnnotation.ExonEnd[idx];
                            variantStartIndexAndDistanceFromExon[1] = distanceToExon1;
                        }
                        else
                        {
                            variantStartIndexAndDistanceFromExon[0] = rgAnnotation.ExonStart[idx + 1] + 1;
                            variantStartIndexAndDistanceFromExon[1] = -1 * (distanceToExon2);
                        }
                        return variantStartIndexAndDistanceFromExon;
                    }
                }
            return null;
        }
    }
}
