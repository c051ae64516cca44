/*
 * Reads VCF lines one at a time from either a gzip reader or a plain stream reader behind a common
 * LineReader. VcfState holds the current line: its constructor reads the first line and each
 * NextPos call moves to the next. A header line sets Pos to 0. A record line is split on tabs,
 * with Pos taken from column 2 and Alt from column 5. Reaching the end sets IsValid false, after
 * which NextPos does nothing.
 */
using System;
using System.IO;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VcfMergeUtil
{
    abstract class LineReader
    {
        public abstract string ReadLine();
    };

    class GzipLineReader : LineReader
    {
        private readonly GzipReader _reader;

        public GzipLineReader(GzipReader reader)
        {
            _reader = reader;
        }

        public override string ReadLine()
        {
            return _reader.ReadLine();
        }
    };

    class StreamLineReader : LineReader
    {
        private readonly StreamReader _reader;

        public StreamLineReader(StreamReader reader)
        {
            _reader = reader;
        }

        public override string ReadLine()
        {
            return _reader.ReadLine();
        }
    };

    class VcfState
    {
        private readonly LineReader _reader;

        public string Alt;

        public bool IsValid = true;

        public string Line;

        public int Pos;
        public string[] Bits;

        public VcfState(LineReader reader)
        {
            _reader = reader;
            NextPos();
        }

        public void NextPos()
        {
            if (!IsValid) return;

            Line = _reader.ReadLine();
            if (Line == null)
            {
                IsValid = false;
                return;
            }

            if (Line.Length == 0) throw new Exception("ERROR: empty line in vcf file");

            if (Line[0] == '#')
            {
                Pos = 0;
                return;
            }

            // A record needs at least five tab-separated fields; for example chr1, 100, ., A, G
            // gives Pos 100 and Alt G.
            Bits = Line.Split('\t');

            if (Bits.Length < 5)
                throw new Exception("ERROR: unexpected format in vcf file line: " + Line);

            Pos = Convert.ToInt32(Bits[1]);
            Alt = Bits[4];
        }
    }
}
