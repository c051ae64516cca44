/*
 * Annotates a VCF by streaming its records through a VariantAnnotator and rewriting the ID and
 * INFO columns from the returned annotation groups. It runs either in a plain VCF mode or in a
 * gVCF mode that also writes a bgzipped file of every record. LoadVcf lazily reads records, queues
 * every one in the Variants list in input order, and registers only those needing annotation in
 * VariantDict. Each result that comes back is attached to its node, and nodes are then written
 * from the head of the list, so output keeps input order. FlushCompletedVariant turns a node's
 * result into tags through GetCSQString and the Process*Group helpers, rebuilds the line and sends
 * the result to the .ant file. Run must be the entry point so the reference-minor table exists
 * before LoadVcf reads it, and the header is rewritten by UpdateVCFHeader before any record is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;


using EldeNo.Model;
using Ralnedex.Annotator;
using Ralnedex.Annotator.Model;
using SequencingFiles;


namespace Annotate
{
	class VcfAnnotator
	{
        /// <summary>
        /// Settings read throughout: input and output paths, transcript source, the Structural and
        /// HGMD switches, and the logging and skip flags.
        /// </summary>
        AnnotationParameters Parameters;
        /// <summary>
        /// Receives annotated records; in gVCF mode it is opened on OutputVCFPath, otherwise on
        /// OutputPath.
        /// </summary>
        StreamWriter vcfWriter;
        /// <summary>
        /// Opened by each run mode; supplies the header lines to WriteHeader and the records to
        /// LoadVcf.
        /// </summary>
        VcfReader vcfReader;
        /// <summary>
        /// Stays null unless RunGVCF opens it; WriteHeader and FlushCompletedVariant test it
        /// against null to tell the gVCF mode from the plain one.
        /// </summary>
        BgzipWriter gvcfWriter;
        /// <summary>
        /// Every record read, in input order, waiting to be written; only the head is ever removed
        /// while results arrive, which keeps output order equal to input order.
        /// </summary>
        LinkedList<VariantNode> Variants = new LinkedList<VariantNode>();
        /// <summary>
        /// Records sent for annotation whose result has not arrived yet; an entry is removed as
        /// soon as its result is attached, so its count is the number of outstanding results.
        /// </summary>
        Dictionary<Variant, VariantNode> VariantDict = new Dictionary<Variant, VariantNode>();
        /// <summary>
        /// Keyed "chromosome:position" from the first two BED columns, with the fourth column as
        /// value; after LoadRefMinorAllele it is empty rather than null when no BED is given.
        /// </summary>
        Dictionary<string, string> RefMinorAlleleInfo;
        /// <summary>
        /// Receives each non-null AnnotationResult as a one-item chunk and, at the end, the MD5
        /// checksums of the written outputs.
        /// </summary>
        AntWriter antWriter;
        /// <summary>
        /// Reused buffer for the rebuilt INFO column; cleared at the start of each variant flush.
        /// </summary>
        StringBuilder infoString = new StringBuilder();
        /// <summary>
        /// Static and shared by every instance; the regulatory and transcript parsers clear and
        /// refill it for each entry, and AddGeneID reads it right after ProcessTranscriptGroup has
        /// filled it.
        /// </summary>
        protected static CSQ csqFields = new CSQ();
	
        /// <summary>
        /// Reused for every flushed record; cleared before each GetCSQString call so no value
        /// carries over from the previous record.
        /// </summary>
        AnnotationTags tags = new AnnotationTags();

		/// <summary>
		/// Per-record values collected from one AnnotationResult and then copied into INFO fields;
		/// a null string means the tag is absent, which leaves the matching INFO key as it was or
		/// removes it, depending on the tag.
		/// </summary>
		public class AnnotationTags
		{
			public string AA;
			public string AF;
			public string Cosmic;
			public string CSQRString;
			public string CSQTString;
			public string DBSNPID;
	        public string EVS;
	        public string Genes;
	        public string GlobalMinorAllele;
	        public string GMAF;
	        public string Clinvar;
	        public string HGMD;
	        public bool phastCons;
        
			/// <summary>
			/// Resets every tag to its absent state; needed because one instance is shared across
			/// all records.
			/// </summary>
			public void Clear()
	        {
			    AA = null;
		        AF = null;
		        Cosmic = null;
		        CSQRString = null;
		        CSQTString = null;
		        DBSNPID = null;
		        EVS = null;
		        Genes = null;
		        GlobalMinorAllele = null;
		        GMAF = null;
		        Clinvar = null;
		        HGMD = null;
		        phastCons = false;
	        }
		}

		/// <summary>
		/// Only stores the parameters; no file is opened until Run.
		/// </summary>
		public VcfAnnotator( AnnotationParameters param )
		{
			Parameters = param;
		}

        /// <summary>
        /// Builds the reference-minor lookup. The dictionary is created before the path check so
        /// LoadVcf can query it even when no BED path is configured. Each line must have at least
        /// four tab-separated columns, and a repeated chromosome:position keeps the value from the
        /// last line.
        /// </summary>
        public void LoadRefMinorAllele()
        {
            RefMinorAlleleInfo = new Dictionary<string, string>();
            if( string.IsNullOrEmpty( Parameters.RefMinorAlleleBedPath ) )
            {
                return;
            }

            using( StreamReader sr = new StreamReader( Parameters.RefMinorAlleleBedPath ) )
            {
                while( true )
                {
                    string line = sr.ReadLine();
                    if( line == null )
                    {
                        break;
                    }

                    string[] cols = line.Split('\t');
                    // The position column is used as text, so it only matches LoadVcf's key when
                    // it is written the same way as the record's position; for example columns
                    // "chr1" and "1000" give the key "chr1:1000".
                    string key = string.Format("{0}:{1}", cols[0], cols[1]);
                    RefMinorAlleleInfo[key] = cols[3];
                }
            }
        }

        /// <summary>
        /// Writes the rewritten header to the annotated VCF and, when a gVCF writer is open, the
        /// same lines to it, so both outputs share one header.
        /// </summary>
        void WriteHeader(AnnotationCollection collection)
        {
            List<string> headerLines = UpdateVCFHeader( vcfReader.HeaderLines, collection );
            foreach (var line in headerLines)
            {
                vcfWriter.WriteLine(line);
                if( gvcfWriter != null )
                {
                    gvcfWriter.WriteLine( line );
                }
            }
        }

        /// <summary>
        /// Returns the text between "ID=" and the next comma; for example
        /// "##INFO=&lt;ID=AF,Number=1,...&gt;" gives "AF". The line needs a comma after the ID
        /// value, since without one IndexOf returns -1 and Substring receives a negative length and
        /// throws.
        /// </summary>
        public static string GetFilterName( string filterLine )
        {
            int startIdx = filterLine.IndexOf( "ID=" ) + 3; // skip over ID=
            int endIdx = filterLine.IndexOf( ",", startIdx );
            return filterLine.Substring( startIdx, endIdx - startIdx );
        }

        /// <summary>
        /// Rebuilds the header. FILTER, INFO and FORMAT lines are keyed by ID, so a later line with
        /// the same ID replaces an earlier one, and the annotator's own INFO definitions replace
        /// any input line with the same ID. The result is a fixed "##fileformat=VCFv4.1" line, then
        /// FORMAT, INFO, the annotator and collection-version lines, the dbSNP build, the
        /// skip-annotation line, FILTER, and finally every other line in its input order.
        /// </summary>
        public List<string> UpdateVCFHeader( List<string> originalHeaderLines, AnnotationCollection collection )
        {
            Dictionary<string, string> filterLines = new Dictionary<string, string>();
            Dictionary<string, string> formatLines = new Dictionary<string, string>();
            Dictionary<string, string> infoLines = new Dictionary<string, string>();
            string dbSnpInfoLine = null;
            string skipAnnotationLine = null;
            string annotationCollectionLine = null;

            List<string> unknownHeaderLines = new List<string>();
            string key;
            foreach( string line in originalHeaderLines )
            {
                // The key is everything before the first '=', such as "##INFO" for an INFO line; a
                // line with no '=' becomes its own key, falls to the default case and is kept at
                // the end.
                int delimiterIdx = line.IndexOf('=');
                if( line.IndexOf( "=" ) < 0 )
                {
                    key = line;
                }
                else
                {
                    key = line.Substring(0, delimiterIdx);
                }

                switch (key)
                {
                    case "##FILTER":
                        key = GetFilterName( line );
                        filterLines[key] = line;
                        break;

                    case "##INFO":
                        key = GetFilterName( line );
                        infoLines[key] = line;
                        break;

                    case "##FORMAT":
                        key = GetFilterName( line );
                        formatLines[key] = line;
                        break;

                    case "##dbSNP_build":
                        dbSnpInfoLine = line;
                        break;

                    case "##skipAnnotationForVariantFilter":
                    case "##skipannotationforvariantfilter":
                        skipAnnotationLine = line;
                        break;
                        
                    // Dropped because a fixed fileformat line is always written first.
                    case "##fileformat":
                        // do nothing
                        break;

                    default:
                        unknownHeaderLines.Add(line);
                        break;
                }
            }

            // Structural mode only declares the gene-id INFO key for the transcript source; any
            // source other than refseq, compared in any case, gets the Ensembl key.
            if( Parameters.Structural )
            {
                if( Parameters.TranscriptSource.Equals( "refseq", StringComparison.OrdinalIgnoreCase ) )
                {
                    infoLines["refseq_gene_id"] = "##INFO=<ID=refseq_gene_id,Number=.,Type=String,Description=\"RefSeqGene IDs\">";
                }
                else
                {
                    infoLines["ensembl_gene_id"] = "##INFO=<ID=ensembl_gene_id,Number=.,Type=String,Description=\"Ensembl Gene IDs\">";
                }
            }
            else
            {
                annotationCollectionLine = "##annotationcollectionversion=" + collection.Dataset.Version;
                // The cache version is the text before the first dot; a version "79.2" gives "79"
                // in the CSQT and CSQR descriptions, and a version with no dot is used whole.
                string cacheVersionNumber = collection.Dataset.Version.Split( new char[] { '.' } )[0];
                infoLines["CSQT"] = "##INFO=<ID=CSQT,Number=.,Type=String,Description=\"Transcript consequence as predicted by VEP version " + cacheVersionNumber + ". Transcript source: " + Parameters.TranscriptSource + ".  Format: HGNC|TranscriptID|Consequence\">";
                infoLines["CSQR"] = "##INFO=<ID=CSQR,Number=.,Type=String,Description=\"Regulatory consequence type as predicted by VEP version " + cacheVersionNumber + ". Feature source: Ensembl.  Format: RegulatoryID|Consequence\">";
                infoLines["AF1000G"] = "##INFO=<ID=AF1000G,Number=1,Type=String,Description=\"The allele frequency from all populations of 1000 genomes data\">";
                infoLines["AA"] = "##INFO=<ID=AA,Number=1,Type=String,Description=\"The inferred allele ancestral to the chimpanzee/human lineage\">";
                infoLines["GMAF"] = "##INFO=<ID=GMAF,Number=.,Type=String,Description=\"Global minor allele frequency (GMAF); technically, the frequency of the second most frequent allele.  Format: GlobalMinorAllele|AlleleFreqGlobalMinor\">";
                infoLines["EVS"] = "##INFO=<ID=EVS,Number=.,Type=String,Description=\"Allele frequency, sample count and coverage taken from the Exome Variant Server (EVS). Format:  AlleleFreqEVS|EVSCoverage|EVSSamples\">";
                infoLines["cosmic"] = "##INFO=<ID=cosmic,Number=.,Type=String,Description=\"The numeric identifier for the variant in the Catalogue of Somatic Mutations in Cancer (COSMIC) database\">";
                // hgmd is declared only when HGMD output is switched on, the same condition under
                // which GetCSQString reads the HGMD group.
                if (Parameters.HGMD)
                {
                    infoLines["hgmd"] = "##INFO=<ID=hgmd,Number=.,Type=String,Description=\"The numeric identifier for the variant in the Human Gene Mutation Database (HGMD)\">";
                }
                
                infoLines["clinvar"] = "##INFO=<ID=clinvar,Number=.,Type=String,Description=\"Clinical significance\">";
                infoLines["phastCons"] = "##INFO=<ID=phastCons,Number=0,Type=Flag,Description=\"Denotes if the variant is an identical or similar sequence that occurs between species and maintained between species throughout evolution\">";
            }

            // RefMinor is declared only when a BED path is configured, the same condition under
            // which LoadRefMinorAllele fills the table.
            if (!string.IsNullOrEmpty( Parameters.RefMinorAlleleBedPath ) )
            {
                infoLines["RefMinor"] = "##INFO=<ID=RefMinor,Number=0,Type=Flag,Description=\"Denotes positions where the reference base is a minor allele and is annotated as though it were a variant\">";
            }

            string annotatorLine = "##annotator=EldeNoService";
            var headerLines = new List<string>
            {
                "##fileformat=VCFv4.1"
            };

            foreach (var line in formatLines.Values)
            {
                headerLines.Add(line);
            }

            foreach (var line in infoLines.Values)
            {
                headerLines.Add(line);
            }

            headerLines.Add(annotatorLine);
            if( annotationCollectionLine != null )
            {
                headerLines.Add(annotationCollectionLine);
            }

            if (dbSnpInfoLine != null)
            {
                headerLines.Add(dbSnpInfoLine);
            }

            if (skipAnnotationLine != null)
            {
                headerLines.Add(skipAnnotationLine);
            }

            foreach (var line in filterLines.Values)
            {
                headerLines.Add(line);
            }

            headerLines.AddRange(unknownHeaderLines);

            return headerLines;
        }

        /// <summary>
        /// Compared case-insensitively, so "RefSeq" and "ENSEMBL" are accepted; anything else
        /// throws ArgumentException, which Run rethrows because its message does not name a missing
        /// annotation directory.
        /// </summary>
        TranscriptSource ParseTranscriptSource( string source )
        {
            switch( source.ToLowerInvariant() )
            {
                case "refseq":
                    return TranscriptSource.RefSeq;
                case "ensembl":
                    return TranscriptSource.Ensembl;
                default:
                    throw new ArgumentException( string.Format( "Error: transcript source '{0}' not understood", source ) );
            }
        }

        /// <summary>
        /// gVCF mode: every input record goes bgzipped to OutputPath, and annotated variant records
        /// also go as text to OutputVCFPath. The nested using blocks dispose the data writers
        /// before the checksums are taken, while the ant writer stays open to receive them.
        /// </summary>
        public int RunGVCF()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // ParseTranscriptSource runs here, so an unknown source throws before any output file
            // is opened.
            AnnotationCollection collection = new AnnotationCollection()
            {
                Dataset = new AnnotationDataset()
                {
                    Version = Parameters.AnnotationDatabaseVersion
                },
                TranscriptSource = ParseTranscriptSource( Parameters.TranscriptSource ),
            };

            // The ant file sits beside the main output; "out.genome.vcf.gz" gives
            // "out.genome.vcf.gz.ant".
            string antPath = Parameters.OutputPath + ".ant";
            using( antWriter = new AntWriter( collection, antPath ) )
            {
                using (vcfReader = new VcfReader(Parameters.InputVcfPath, true, false))
                {
                    using( gvcfWriter = new BgzipWriter( Parameters.OutputPath, GzipCompressionLevel.Level5 ) )
                    {
                        using (vcfWriter = new StreamWriter(Parameters.OutputVCFPath))
                        {

                            using (var va = new VariantAnnotator(Parameters.AnnotationDatabase, collection, GetNovelAnnotator()))
                            {
                                va.NovelVariantChunkThreshold = 1000;
                                vcfWriter.NewLine = "\n";    // force Unix style line ending, regardless of OS
                                // The header must be written before Annotate starts pulling
                                // records through LoadVcf, since records are flushed from inside
                                // the loop.
                                WriteHeader(collection);

                                int annoCount = 0;
                                // LoadVcf is lazy, so reading, annotating and writing interleave,
                                // and each result is handled as soon as it arrives.
                                foreach (var result in va.Annotate(LoadVcf(Parameters.InputVcfPath)))
                                {
                                    annoCount++;
                                    // Progress is printed every 1000 results; both locks are held,
                                    // in the same order as elsewhere, so the list and dictionary
                                    // counts are read together.
                                    if( annoCount % 1000 == 0 )
                                    {
                                        lock (VariantDict)
                                        {
                                            lock (Variants)
                                            {
                                                Console.WriteLine("Record {0}: {1}:{2}.  Caching {3} list records / {4} dictionary entries.",
                                                                   annoCount, result.Variant.Chromosome, result.Variant.Position, Variants.Count, VariantDict.Keys.Count);
                                            }
                                        }
                                    }
                                    // Attaches the result to its waiting node and drops the
                                    // dictionary entry; a result whose variant is not in the
                                    // dictionary, such as a second result for one already
                                    // answered, is only logged.
                                    lock (VariantDict)
                                    {
                                        if (!VariantDict.ContainsKey(result.Variant))
                                        {
                                            Console.WriteLine("* Error: Received unexpected variant {0}:{1}", result.Variant.Chromosome, result.Variant.Position);
                                        }
                                        else
                                        {
                                            VariantDict[result.Variant].result = result;
                                            VariantDict.Remove(result.Variant);
                                        }
                                    }

                                    // Writes nodes from the head of the list until the head's
                                    // IsReadyToWrite is false, so later records wait behind it and
                                    // output keeps input order. The lock covers only the list
                                    // change, and the write happens outside it.
                                    while( true )
                                    {
                                        VariantNode flushNode = null;
                                        lock( Variants )
                                        {
                                            if (Variants.Count > 0 && Variants.First().IsReadyToWrite())
                                            {
                                                flushNode = Variants.First();
                                                Variants.RemoveFirst();
                                            }
                                        }

                                        if( flushNode == null )
                                        {
                                            break;
                                        }
                                        FlushCompletedVariant(flushNode);
                                    }
                                }

                                // this should not happen, but if the annotator skipped any of the variants just send them out without
                                // an annotation
                                if (Variants.Count > 0)
                                {
                                    Console.Error.WriteLine("Error: We are left with {0} variants after annotator finished.  Writing out some variants without annotation!", Variants.Count);
                                    lock (Variants)
                                    {
                                        // Leftover nodes are written with whatever result they
                                        // hold; for a variant node with no result the tags stay
                                        // empty, so FlushCompletedVariant strips rs IDs, CSQT,
                                        // CSQR, DB and phastCons from its line.
                                        foreach (var node in Variants)
                                        {
                                            FlushCompletedVariant(node);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

				// Taken here because the VCF and gVCF writers have already been disposed, so both
				// files are complete.
				byte[] vcfChecksum = FileHelper.GetMD5Checksum( Parameters.OutputVCFPath );
				byte[] gvcfChecksum = FileHelper.GetMD5Checksum( Parameters.OutputPath );
				antWriter.UpdateChecksums( vcfChecksum, gvcfChecksum );
            }

            return ExitCodes.Success;
        }

        /// <summary>
        /// Loads the reference-minor table first because LoadVcf reads it, then chooses gVCF mode
        /// when OutputVCFPath is set and plain VCF mode otherwise.
        /// </summary>
        public int Run()
        {
            LoadRefMinorAllele();
            try
            {
                if( !string.IsNullOrEmpty( Parameters.OutputVCFPath ) )
                {
                    return RunGVCF();
                }

                return RunVCF();
            }
            catch( ArgumentException argException )
            {
                // Only this message is turned into an exit code; any other ArgumentException,
                // including an unknown transcript source, propagates to the caller.
                if( argException.Message.Contains( "annotation directory does not exist" ) )
                {
                    Console.Error.WriteLine( "No annotations are available for this reference folder." );
                    return ExitCodes.NoAnnotationAvailable;
                }

                throw;
            }
        }

        /// <summary>
        /// Supplies the novel-variant annotator handed to the VariantAnnotator in both run modes.
        /// </summary>
        protected INovelVariantAnnotator GetNovelAnnotator()
        {
            return new DummyNovelAnnotator();
        }

        /// <summary>
        /// Plain mode: every record, annotated or not, goes to OutputPath and no gVCF is written.
        /// It differs from RunGVCF in that progress is printed only with VerboseLogging and the
        /// first leftover record is reported before the leftovers are written.
        /// </summary>
        protected int RunVCF()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            var collection = new AnnotationCollection()
            {
                Dataset = new AnnotationDataset()
                {
                    Version = Parameters.AnnotationDatabaseVersion
                },
                TranscriptSource = ParseTranscriptSource( Parameters.TranscriptSource )
            };

            string antPath = Parameters.OutputPath + ".ant";
            using( antWriter = new AntWriter( collection, antPath ) )
            {
                using( vcfReader = new VcfReader( Parameters.InputVcfPath, true, false ) )
                {
                    using( vcfWriter = new StreamWriter( Parameters.OutputPath ) )
                    {
                        using( var va = new VariantAnnotator( Parameters.AnnotationDatabase, collection, GetNovelAnnotator() ) )
                        {
                            va.NovelVariantChunkThreshold = 1000;
                            vcfWriter.NewLine = "\n";    // force Unix style line ending, regardless of OS
                            WriteHeader( collection );

                            int annoCount = 0;
                            foreach( var result in va.Annotate( LoadVcf( Parameters.InputVcfPath ) ) )
                            {
                                annoCount++;
                                if( annoCount % 1000 == 0 && Parameters.VerboseLogging )
                                {
                                    lock( VariantDict )
                                    {
                                        lock( Variants )
                                        {
                                            Console.WriteLine( "Record {0}: {1}:{2}.  Caching {3} list records / {4} dictionary entries.",
                                                                annoCount, result.Variant.Chromosome, result.Variant.Position, Variants.Count, VariantDict.Keys.Count );
                                        }
                                    }
                                }
                                lock( VariantDict )
                                {
                                    if( !VariantDict.ContainsKey( result.Variant ) )
                                    {
                                        Console.WriteLine( "* Error: Received unexpected variant {0}:{1}", result.Variant.Chromosome, result.Variant.Position );
                                    }
                                    else
                                    {
                                        VariantDict[result.Variant].result = result;
                                        VariantDict.Remove( result.Variant );
                                    }
                                }

                                while( true )
                                {
                                    VariantNode flushNode = null;
                                    lock( Variants )
                                    {
                                        if( Variants.Count > 0 && Variants.First().IsReadyToWrite() )
                                        {
                                            flushNode = Variants.First();
                                            Variants.RemoveFirst();
                                        }
                                    }

                                    if( flushNode == null )
                                    {
                                        break;
                                    }
                                    FlushCompletedVariant( flushNode );
                                }
                            }

                            // this should not happen, but if the annotator skipped any of the variants just send them out without
                            // an annotation
                            if( Variants.Count > 0 )
                            {
                                Console.Error.WriteLine( "Error: We are left with {0} variants after annotator finished.  Writing out some variants without annotation!", Variants.Count );
                                lock( Variants )
                                {
                                    // Names the chromosome and position of the first leftover
                                    // node, then writes all of them.
                                    Console.Error.WriteLine( "First straggler record: {0}:{1}",
                                                            Variants.First.Value.variant.Chromosome, Variants.First.Value.variant.Position );
                                    foreach( var node in Variants )
                                    {
                                        FlushCompletedVariant( node );
                                    }
                                }
                            }
                        }
                    }
                }

                // Only one output exists in this mode, so the gVCF slot receives a zero-filled
                // array of the same length as the VCF checksum.
                byte[] vcfChecksum = FileHelper.GetMD5Checksum( Parameters.OutputPath );
                byte[] gvcfChecksum = new byte[vcfChecksum.Length];
                antWriter.UpdateChecksums( vcfChecksum, gvcfChecksum );
            }

            return ExitCodes.Success;
        }

        /// <summary>
        /// Writes one node. For a variant it fills tags from the result and edits the parsed INFO
        /// dictionary in place, then rebuilds the tab-separated line from the original columns,
        /// replacing only the ID (index 2) and INFO (index 7) columns. Non-variant nodes are
        /// written back exactly as read. A node that holds a result also sends it to the ant file.
        /// </summary>
        void FlushCompletedVariant( VariantNode node )
        {
            AnnotationResult result = node.result;
            var bits = node.Bits;
            if( node.IsVariant )
            {
                tags.Clear();
                GetCSQString( result, tags );
                var infoFields = node.vcfVariant.InfoFields;
                // Structural mode touches only the gene-id key for the configured source; the old
                // value is removed first, so a record without genic transcripts ends with no
                // gene-id key at all.
                if( Parameters.Structural )
                {
                    if( Parameters.TranscriptSource.Equals( "refseq", StringComparison.OrdinalIgnoreCase ) )
                    {
                        infoFields.Remove( "refseq_gene_id" );
                    }
                    else
                    {
                        infoFields.Remove( "ensembl_gene_id" );
                    }

                    if( tags.Genes != null )
                    {
                        if( Parameters.TranscriptSource.Equals( "refseq", StringComparison.OrdinalIgnoreCase ) )
                        {
                            infoFields["refseq_gene_id"] = tags.Genes;
                        }
                        else
                        {
                            infoFields["ensembl_gene_id"] = tags.Genes;
                        }
                    }
                }
                else
                {
                    // Non-structural mode: rs IDs in the ID column are replaced by the database
                    // dbSNP ID, annotation tags are merged, and any input DB flag is dropped.
                    bits[2] = UpdateDbSnp(bits[2], tags.DBSNPID);
                    UpdateInfoTags(infoFields, tags);
                    infoFields.Remove("DB");

                    // CSQR and CSQT are replaced when the new result has entries and removed
                    // otherwise, so consequences from the input never survive.
                    if( string.IsNullOrEmpty( tags.CSQRString ) )
                    {
                        if( infoFields.ContainsKey( "CSQR" ) )
                        {
                            infoFields.Remove( "CSQR" );
                        }
                    }
                    else
                    {
                        infoFields["CSQR"] = tags.CSQRString;
                    }

                    if( string.IsNullOrEmpty( tags.CSQTString ) )
                    {
                        if( infoFields.ContainsKey( "CSQT" ) )
                        {
                            infoFields.Remove( "CSQT" );
                        }
                    }
                    else
                    {
                        infoFields["CSQT"] = tags.CSQTString;
                    }

                    if( node.IsRefMinor )
                    {
                        // A null value marks a flag and is written as the bare key.
                        infoFields["RefMinor"] = null;
                    }
                }

                // Rebuilds INFO as "key=value" pairs joined by ';', with flags as bare keys;
                // {AA=G, phastCons=null} gives "AA=G;phastCons", and an empty dictionary gives
                // ".".
                infoString.Clear();
                foreach( var kvp in infoFields )
                {
                    if( infoString.Length > 0 )
                    {
                        infoString.Append( ";" );
                    }

                    if( kvp.Value == null )
                    {
                        infoString.Append( kvp.Key );
                    }
                    else
                    {
                        infoString.AppendFormat( "{0}={1}", kvp.Key, kvp.Value );
                    }
                }

                if( infoString.Length == 0 )
                {
                    infoString.Append( "." );
                }

                bits[7] = infoString.ToString();
            }

            string line = string.Join("\t", bits);
            // In gVCF mode every record goes to the gVCF and only variant records to the VCF; in
            // plain mode every record goes to the VCF.
            if( gvcfWriter != null )
            {
                gvcfWriter.WriteLine( line );
                if( node.IsVariant )
                {
                    vcfWriter.WriteLine( line );
                }
            }
            else
            {
                vcfWriter.WriteLine( line );
            }
            // Only nodes that were sent for annotation and answered carry a result.
            if( node.result != null )
            {
                antWriter.WriteAnnotationChunk( new List<AnnotationResult>() { node.result } );
            }
        }

        /// <summary>
        /// Copies each non-null tag into its INFO key; a null tag leaves any value from the input
        /// in place. phastCons differs: it is set as a flag when true and removed otherwise.
        /// </summary>
        protected void UpdateInfoTags(Dictionary<string, string> InfoFields, AnnotationTags tags)
        {
            if( tags.AA != null )
            {
                InfoFields["AA"] = tags.AA;
            }

            if (tags.AF != null) 
            {
                InfoFields["AF1000G"] = tags.AF;
            }

            if( tags.Cosmic != null )
            {
                InfoFields["cosmic"] = tags.Cosmic;
            }

            if (tags.EVS != null)
            {
                InfoFields["EVS"] = tags.EVS;
            }

            if ( tags.GMAF != null)
            {
                InfoFields["GMAF"] = tags.GMAF;
            }

            if (tags.HGMD != null)
            {
                InfoFields["hgmd"] = tags.HGMD;
            }

            if (tags.Clinvar != null)
            {
                InfoFields["clinvar"] = tags.Clinvar;
            }

            if ( tags.phastCons )
            {
                InfoFields["phastCons"] = null;
            }
            else if (InfoFields.ContainsKey("phastCons"))
            {
                InfoFields.Remove("phastCons");
            }
        }

        /// <summary>
        /// Merges IDs: every existing ID starting with "rs", in any case, is dropped, the others
        /// are kept in order, and the new ID is appended. Existing "rs123;COSM5" with new "rs999"
        /// gives "COSM5;rs999"; existing "." with a null new ID gives ".".
        /// </summary>
        public static string UpdateDbSnp(string existingID, string newID)
        {
            // "." is the VCF empty value; as an empty string it splits into one empty item, which
            // the length check skips, as it does for items from doubled separators.
            if (existingID == ".")
                existingID = "";

            string combinedID = "";
            foreach (string id in existingID.Split(';'))
            {
                if (id.ToUpper().StartsWith("RS") == false && id.Length > 0)
                    combinedID += combinedID.Length == 0 ? id : ";" + id;
            }

            if (!string.IsNullOrEmpty(newID))
            {
                combinedID += combinedID.Length == 0 ? newID : ";" + newID;
            }

            if (combinedID == "")
                combinedID = ".";

            return combinedID;
        }

        /// <summary>
        /// Fills tags from the named groups of one annotation; a null result or group map returns
        /// with the tags still cleared. Each counter is passed by ref and counts the entries joined
        /// into its tag, which decides whether a comma goes before the next one. After the loop a
        /// CSQT or CSQR with a zero counter becomes null, so the caller removes that key.
        /// </summary>
        void GetCSQString(AnnotationResult annotation, AnnotationTags tags)
        {
            if (annotation == null || annotation.Annotation == null)
            {
                return;
            }

            tags.CSQTString = "";
            tags.CSQRString = "";

            int annotationCounterT = 0;
            int annotationCounterR = 0;
            int annotationCounterC = 0;
            int annotationCounterH = 0;
            int annotationCounterCV = 0;
            // Gene IDs are collected only in structural mode; otherwise the set stays null and
            // Genes ends null.
            HashSet<string> GeneIDs = null;

            if( Parameters.Structural )
            {
                GeneIDs = new HashSet<string>();
            }

            Dictionary<string, Dictionary<string, string>> sortedGroup = null;
            Dictionary<string, Dictionary<string, string>> regulatorySortedGroup = null;
            foreach (var group in annotation.Annotation)
            {
                switch (group.Key)
                {
                    case "Allelic":
                        ProcessAllelicGroup(group.Value, tags);
                        break;

                    case "Positional":
                        ProcessPositionalGroup(group.Value, tags);
                        break;

                    case "Regulatory":
                        ProcessRegulatoryGroup(group.Value, tags, annotation, GeneIDs, ref annotationCounterR, out regulatorySortedGroup);
                        break;

                    case "Cosmic":
                        ProcessCosmicGroup(group.Value, tags, ref annotationCounterC);
                        break;

                    case "HGMD":
                        // HGMD entries are ignored unless enabled, matching the header, which
                        // declares hgmd only in that case.
                        if( !Parameters.HGMD ) break;
                        ProcessHGMDGroup(group.Value, tags, ref annotationCounterH);
                        break;

                    case "ClinVar":
                        ProcessClinvarGroup(group.Value, tags, ref annotationCounterCV);
                        break;

                    case "RefSeq":
                    case "Ensembl":
                        // Only the group matching the configured transcript source is used; the
                        // source is given in any case ("refseq" by default).
                        if( !group.Key.Equals( Parameters.TranscriptSource, StringComparison.OrdinalIgnoreCase ) ) break;
                        ProcessTranscriptGroup(group.Value, tags, annotation, GeneIDs, ref annotationCounterT, out sortedGroup);
                        break;

                    default:
                        // Unrecognised group names are logged and skipped.
                        Console.WriteLine("Ignore this: {0}", group.Key);
                        break;
                }
            }
            tags.Genes = GetGenesString( GeneIDs );

            if (annotationCounterT == 0)
            {
                tags.CSQTString = null;
            }

			if (annotationCounterR == 0)
			{
				tags.CSQRString = null;
			}
        }

        /// <summary>
        /// The Allelic group contributes no tags.
        /// </summary>
        private void ProcessAllelicGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags)
        {
            // Do nothing
        }

        /// <summary>
        /// Splits on commas, skips items that don't parse as float and returns the smallest value;
        /// "12.5,3,x" gives 3, and text with no number gives null.
        /// </summary>
        private float? GetLowestValue(string commaSeparatedValues)
        {
            var bits = commaSeparatedValues.Split(new[] { ',' });
            var values = new List<float>();
            foreach (var aBit in bits)
            {
                float num = 0.0f;
                if (float.TryParse(aBit, out num))
                {
                    values.Add(num);
                }
            }
            if (values.Count > 0) return values.Min();
            return null;
        }

        /// <summary>
        /// Reads positional fields. Entries are visited in key order, so when several carry the
        /// same field the last one wins. Frequencies use the lowest listed value divided by 100 and
        /// printed with four decimals, so "3,12.5" becomes "0.0300". EVS and GMAF are composed only
        /// after all entries are read, since each needs several fields.
        /// </summary>
        private void ProcessPositionalGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags)
        {
            string alleleFreq = null;
            string evsSample = null;
            string evsCoverage = null;
            string minorFreq = null;
            string globalMinorAllele = null;

            foreach (var dbEntry in group.OrderBy(p => p.Key))
            {
                foreach (var field in dbEntry.Value)
                {
                    switch (field.Key.ToLowerInvariant())
                    {
                        case "ancestralallele":
                            tags.AA = field.Value;
                            break;

                        case "allelefreq":  // from ThousandGenomes
                            var value = GetLowestValue(field.Value);
                            tags.AF = value != null ? string.Format("{0:F4}", value / 100f) : null;
                            break;

                        case "allelefreqevs":  // from Exome Sequencing Project
                            var evsFreq = GetLowestValue(field.Value);
                            alleleFreq = evsFreq != null ? string.Format("{0:F4}", evsFreq / 100f) : null;
                            break;

                        case "allelefreqglobalminor":
                            var glbMinorAlleleFreq = GetLowestValue(field.Value);
                            minorFreq = glbMinorAlleleFreq != null ? string.Format("{0:F4}", glbMinorAlleleFreq / 100f) : null;
                            break;

                        case "conservedoverlap":
                            // Only "yes", in any case, sets the flag; any other value leaves it as
                            // it was.
                            if (String.Compare("yes", field.Value, true) == 0)
                            {
                                tags.phastCons = true;
                            }
                            break;

                        case "dbsnpid":
                            // Spaces are removed so the value can sit in the ID column, where
                            // UpdateDbSnp appends it.
                            tags.DBSNPID = field.Value.Replace(" ", "");
                            break;

                        case "evscoverage":
                            evsCoverage = field.Value;
                            break;

                        case "evssamples":
                            evsSample = field.Value;
                            break;

                        case "globalminorallele":
                            globalMinorAllele = field.Value;
                            break;
                    }
                }
            }

            // EVS needs both coverage and sample count; a missing frequency is written as 0, e.g.
            // "0|45|100". GMAF needs both allele and frequency, e.g. "A|0.0300".
            if (evsCoverage != null && evsSample != null)
            {
                if (alleleFreq != null)
                {
                    tags.EVS = string.Format("{0}|{1}|{2}", alleleFreq, evsCoverage, evsSample);
                }
                else
                {
                    tags.EVS = string.Format("{0}|{1}|{2}", 0, evsCoverage, evsSample);
                }
            }

            if (globalMinorAllele != null && minorFreq != null)
            {
                tags.GMAF = string.Format("{0}|{1}", globalMinorAllele, minorFreq);
            }
        }

        /// <summary>
        /// Joins each entry's clinical significance with commas, e.g. "Pathogenic,Benign"; entries
        /// without a value are skipped and not counted. The first append works on a null tag
        /// because C# string concatenation treats null as empty.
        /// </summary>
        private void ProcessClinvarGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, ref int annotationCounter)
        {
            foreach (var dbEntry in group)
            {
                string clinicalSignificance = null;
                foreach (var field in dbEntry.Value)
                {
                    switch (field.Key.ToLowerInvariant())
                    {
                        case "clinicalsignificance":
                            clinicalSignificance = field.Value;
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(clinicalSignificance))
                {
                    annotationCounter++;
                    if (annotationCounter > 1) tags.Clinvar += ',';
                    tags.Clinvar += clinicalSignificance;
                }
            }
        }

        /// <summary>
        /// Joins the entry keys with commas into the hgmd tag; no field inside an entry is read.
        /// </summary>
        private void ProcessHGMDGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, ref int annotationCounter)
        {
            foreach (var dbEntry in group)
            {
                annotationCounter++;
                if (annotationCounter > 1) tags.HGMD += ',';
                tags.HGMD += dbEntry.Key;
            }
        }

        /// <summary>
        /// Joins the entry keys with commas into the cosmic tag; no field inside an entry is read.
        /// </summary>
        private void ProcessCosmicGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, ref int annotationCounter)
        {
            foreach (var dbEntry in group)
            {
                annotationCounter++;
                if (annotationCounter > 1) tags.Cosmic += ',';
                tags.Cosmic += dbEntry.Key;
            }
        }

        /// <summary>
        /// Each regulatory entry becomes "Feature|Consequence" appended to CSQR. The copy is built
        /// from a SortedDictionary, so entries are inserted in key order and listed in that order.
        /// An entry without a consequence gives "Feature|".
        /// </summary>
        protected void ProcessRegulatoryGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, AnnotationResult result, HashSet<string> geneIDs, ref int annotationCounter, out Dictionary<string, Dictionary<string, string>> sortedGroup)
        {
            sortedGroup = new Dictionary<string, Dictionary<string, string>>(new SortedDictionary<string, Dictionary<string, string>>(group));
            foreach (var dbEntry in sortedGroup)
            {
                csqFields.Clear();
                csqFields.Feature = dbEntry.Key;
                foreach (var field in dbEntry.Value)
                {
                    // Commas inside a consequence become colons and spaces vanish, so commas still
                    // separate entries in CSQR; "a, b" becomes "a:b".
                    switch (field.Key.ToLowerInvariant())
                    {
                        case "consequence":
                            // Example: "Consequence":"regulatory_region_variant,TF_binding_site_variant"
                            csqFields.Consequence = field.Value.Replace(",", ":").Replace(" ", "");
                            break;
                    }
                }

                annotationCounter++;
                if (annotationCounter > 1) tags.CSQRString += ',';
                tags.CSQRString += BuildCSQRstring(csqFields);
            }
        }

        /// <summary>
        /// A feature "R1" with consequence "regulatory_region_variant" gives
        /// "R1|regulatory_region_variant".
        /// </summary>
        private string BuildCSQRstring(CSQ csqFields)
        {
            string st = null;
            st += csqFields.Feature + "|" + csqFields.Consequence;
            return st;
        }

        /// <summary>
        /// Parses each transcript entry into the shared csqFields and keeps only canonical ones,
        /// whose IsCanonical is "true" in any case. Non-structural mode appends
        /// "HGNC|Feature|Consequence" to CSQT, while structural mode hands the entry to AddGeneID
        /// instead. annotationCounter counts canonical transcripts in both modes.
        /// </summary>
        protected void ProcessTranscriptGroup(Dictionary<string, Dictionary<string, string>> group, AnnotationTags tags, AnnotationResult result, HashSet<string> geneIDs, ref int annotationCounter, out Dictionary<string, Dictionary<string, string>> sortedGroup)
        {
            sortedGroup = new Dictionary<string, Dictionary<string, string>>(new SortedDictionary<string, Dictionary<string, string>>(group));
            foreach (var dbEntry in sortedGroup)
            {
                csqFields.Clear();
                csqFields.Feature = dbEntry.Key;
                foreach (var field in dbEntry.Value)
                {
                    switch (field.Key.ToLowerInvariant())
                    {
                        case "consequence":
                            // Example: "Consequence":"regulatory_region_variant,TF_binding_site_variant"
                            csqFields.Consequence = field.Value.Replace(",", ":").Replace(" ", "");
                            break;

                        case "hgnc":
                            csqFields.HGNC = field.Value;
                            break;

                        case "iscanonical":
                            // Example:  "Transcript" -> { "IsCanonical" -> "true" }
                            csqFields.Canonical = field.Value;
                            break;

                        case "geneid":
                            csqFields.Gene = field.Value;
                            break;

                        case "featuretype":
                            csqFields.FeatureType = field.Value;
                            break;

                        case "cdspos":
                            csqFields.CDSPosition = field.Value;
                            break;
                    }
                }

                if (csqFields.Canonical != null && csqFields.Canonical.ToLowerInvariant() == "true")
                {
                    annotationCounter++;
                    if (annotationCounter > 1) tags.CSQTString += ',';
                    if (Parameters.Structural)
                    {
                        AddGeneID(geneIDs, csqFields);
                    }
                    else
                    {
                        tags.CSQTString += BuildCSQTstring(csqFields);
                    }
                }
            }
        }

        /// <summary>
        /// HGNC "GENE1", feature "TX1" and consequence "missense_variant" give
        /// "GENE1|TX1|missense_variant"; a missing HGNC gives a leading "|".
        /// </summary>
        private string BuildCSQTstring(CSQ csqFields)
        {
            string st = null;
            st += csqFields.HGNC + "|";
            st += csqFields.Feature + "|";
            st += csqFields.Consequence;
            return st;
        }

        /// <summary>
        /// Adds the gene of the entry held in the static csqFields when IsGenic accepts it, and
        /// adds an empty string when the entry has no gene ID. For either source a gene ID with an
        /// unexpected prefix prints a warning, and the branch then adds it like any other.
        /// </summary>
        private void AddGeneID(HashSet<string> geneIDs, CSQ csqfields)
        {
             if( IsGenic( csqFields ) )
            {
                 // for refseq we expect EntrezGeneID:Gene
                 // for ensembl we expect Gene
                if( Parameters.TranscriptSource.Equals( "refseq", StringComparison.OrdinalIgnoreCase ) )
                {
                    if( csqFields.Gene != null && csqFields.Gene.StartsWith( "ENSG" ) )
                    {
                        Console.WriteLine( "Warning: found ensembl gene id when refseq source was requested. Ensembl gene id will not be used for annotation: {0}", csqFields.Gene );
                    }

                    if( csqFields.Gene != null )
                    {
                        geneIDs.Add( csqFields.Gene );
                    }
                    else
                    {
                        geneIDs.Add( "" );
                    }
                }
                else
                {
                    if( csqFields.Gene != null && !csqFields.Gene.StartsWith( "ENSG" ) )
                    {
                        Console.WriteLine( "Warning: found gene that does not appear to be from ensembl database. Gene will not be used for annotation. Gene: {0}", csqFields.Gene );
                    }
                    if( csqFields.Gene != null )
                    {
                        geneIDs.Add( csqFields.Gene );
                    }
                    else
                    {
                        geneIDs.Add( "" );
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a canonical transcript hit counts as genic: any CDS position, or a 5' or
        /// 3' UTR consequence, is enough. Intron and splice consequences also need a gene ID or a
        /// transcript feature. The consequence is compared whole, so a joined value such as
        /// "intron_variant:splice_region_variant" matches none of the lists. A canonical flag of
        /// "yes" is accepted here too, though ProcessTranscriptGroup forwards only entries whose
        /// flag is "true".
        /// </summary>
        static bool IsGenic(CSQ csqFields)
        {
            // if not canonical we don't want it in the collection
            if( csqFields == null || csqFields.Canonical == null )
            {
                return false;
            }

            string canonical = csqFields.Canonical.ToLower();
            if( canonical != "true" && canonical != "yes" )
            {
                return false;
            }
            
            // if it has a CDS position, include it
            if( !string.IsNullOrEmpty( csqFields.CDSPosition ) )
            {
                return true;
            }

            // if it has a UTR variant, include it
            string consequence = csqFields.Consequence.ToLower();
            if (consequence == "5_prime_utr_variant" ||
                consequence == "3_prime_utr_variant")
            {
                return true;
            }

            // intronic variants need to be a little more strict to avoid being included in outrigger events
            bool intronCheck = false;
            if (consequence == "intron_variant" ||
                consequence == "splice_region_variant" ||
                consequence == "splice_donor_variant" ||
                consequence == "splice_acceptor_variant")
            {
                intronCheck = true;
            }

            bool geneSetCheck = false;
            if (!string.IsNullOrEmpty(csqFields.Gene) ||
                (csqFields.FeatureType.ToLower() == "transcript" && !string.IsNullOrEmpty(csqFields.Feature)))
                geneSetCheck = true;

            // For example, consequence "intron_variant" with no gene ID but feature type
            // "Transcript" and feature "TX1" passes both checks and returns true.
            if (intronCheck)
            {
                if (geneSetCheck)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Joins the set with commas in its enumeration order, so {"100","200"} gives "100,200"; a
        /// null or empty set gives null, so no gene-id key is written.
        /// </summary>
        string GetGenesString( HashSet<string> geneIDs )
        {
            if( geneIDs == null || geneIDs.Count == 0 )
            {
                return null;
            }

            string geneString = "";
            foreach( string gene in geneIDs )
            {
                geneString += geneString == "" ? gene : "," + gene;
            }

            return geneString;
        }

        /// <summary>
        /// Iterator consumed lazily by VariantAnnotator.Annotate. Each record read is queued in
        /// Variants so it is written in order, but only records needing annotation are registered
        /// in VariantDict and yielded. The id counts every record, skipped ones included, so
        /// yielded ids can have gaps.
        /// </summary>
        IEnumerable<Variant> LoadVcf(string filepath)
        {
            int id = 0;
            string oldLine = null;
            while (true)
            {
                VcfVariant vcfVariant = new VcfVariant();
                bool success = vcfReader.GetNextVariant(vcfVariant, ref oldLine);
                if (!success) break;

                var node = new VariantNode();
                // oldLine holds the raw text of the record, and its split columns are what
                // FlushCompletedVariant writes back; VariantAlleles takes column index 4, the ALT
                // column, as written.
                node.Bits = oldLine.Split('\t');
                node.vcfVariant = vcfVariant;
                var v = new Variant()
                {
                    Id = id++,
                    Chromosome = vcfVariant.ReferenceName,
                    Position = vcfVariant.ReferencePosition,
                    ReferenceAllele = vcfVariant.ReferenceAllele,
                    VariantAlleles = node.Bits[4]
                };
                node.variant = v;
                // Queued before any skip check, so records that are not annotated still keep their
                // place in the output.
                lock(Variants)
                {
                    Variants.AddLast(node);
                }

                if( Parameters.SkipMito )
                {
                    // Records on "chrM" or "MT" are kept in the output but never sent for
                    // annotation.
                    if( vcfVariant.ReferenceName == "chrM" || vcfVariant.ReferenceName == "MT" )
                    {
                        node.SkipAnnotation = true;
                        continue;
                    }
                }

                // Records with no variant type are written back unchanged.
                if( vcfVariant.VarType == VariantType.none )
                {
                    node.IsVariant = false;
                    node.SkipAnnotation = true;
                    continue;
                }

                // A reference call at a listed reference-minor position is annotated as a variant
                // with the roles swapped: the VCF reference becomes the alternate allele, and the
                // character at index 2 of the BED value becomes the reference. Calls carrying an
                // END key are never swapped, and every other reference call passes through
                // unannotated.
                if( vcfVariant.IsReferenceCall() )
                {
                    string key = string.Format( "{0}:{1}", vcfVariant.ReferenceName, vcfVariant.ReferencePosition );
                    if( RefMinorAlleleInfo.ContainsKey( key ) && !vcfVariant.InfoFields.ContainsKey("END") )
                    {
                        // The stored BED value must be at least three characters long, or
                        // Substring throws.
                        node.variant.ReferenceAllele = RefMinorAlleleInfo[key].Substring( 2, 1 );
                        node.variant.VariantAlleles = vcfVariant.ReferenceAllele;
                        node.IsRefMinor = true;
                    }
                    else
                    {
                        node.IsVariant = false;
                        node.SkipAnnotation = true;
                        continue;
                    }
                }

                // Every path reaching here is annotated, so FlushCompletedVariant will rewrite
                // this record's ID and INFO.
                node.IsVariant = true;

                lock( VariantDict )
                {
                    // Registered before yielding, so the entry is already there when the annotator
                    // returns this variant's result.
                    VariantDict[node.variant] = node;
                }
                yield return node.variant;
            }
        }
    }
}
