/*
 * Holds a report table as header cells and rows of string cells, and title-cases the headers
 * whenever a constructor receives them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnedex.SecondaryAnalysis
{
    public class ReportTable
    {
        public ReportTable()
        {
        }

        public ReportTable(string[] headers)
        {
            Headers = UseTitleCase(headers);
            Data = new List<string[]>();
        }

        public ReportTable(string[] headers, string[] data)
        {
            Headers = UseTitleCase(headers);
            Data = new List<string[]>{data};
        }

        public ReportTable(string[] headers, List<string[]> data)
        {
            Headers = UseTitleCase(headers);
            Data    = data;
        }

        /// <summary>
        /// With this constructor and the parameterless one, Headers stays null.
        /// </summary>
        public ReportTable(List<string[]> data)
        {
            Data = data;
        }

        public string[]      Headers { get; set; }
        public List<string[]> Data    { get; set; }

        /// <summary>
        /// Splits each header on single spaces and rebuilds it word by word. Listed minor words
        /// keep their original text, BWA in any case becomes upper case, and every other word gets
        /// a capital first letter. "reads mapped by bwa" becomes "Reads Mapped by BWA". Matching is
        /// case-sensitive, so a leading "the" stays lower case.
        /// </summary>
        public string[] UseTitleCase(string[] headers)
        {
            var titleCaseHeaders = new List<string>();
            char[] newlines = Environment.NewLine.ToCharArray();
            var exceptions = new List<string>
            {
                "a",
                "an",
                "the",
                "at",
                "by",
                "for",
                "in",
                "of",
                "on",
                "to",
                "up",
                "and",
                "as",
                "but",
                "it",
                "or",
                "nor"
            };
            // Both dbSNP forms, with and without the closing parenthesis, keep their original text
            // instead of becoming DbSNP.
            exceptions.Add("dbSNP");
            exceptions.Add("dbSNP)");

            var abbrevs = new List<string>
            {
                "BWA"
            };

            foreach (string header in headers)
            {
                string[] words = header.Split(' ');
                var titleCaseWords = new List<string>();
                foreach (string word in words)
                {
                    bool startsWithNewLine = false;
                    string word2 = word;
                    // A word that starts with a line break is compared without its leading newline
                    // characters, and the break is put back as a single \n before the rebuilt
                    // word; a minor word keeps its original text.
                    if (word.StartsWith("\n"))
                    {
                        word2 = word2.TrimStart(newlines);
                        startsWithNewLine = true;
                    }
                    if (exceptions.Contains(word2))
                        titleCaseWords.Add(word);
                    else if (abbrevs.Contains(word2.ToUpper()))
                        titleCaseWords.Add((startsWithNewLine ? "\n" : "")+word2.ToUpper());
                    else
                        titleCaseWords.Add((startsWithNewLine ? "\n" : "") +UppercaseFirst(word2));
                }
                titleCaseHeaders.Add(String.Join(" ", titleCaseWords));
            }
            return titleCaseHeaders.ToArray();
        }

        private string UppercaseFirst(string s)
        {
            // Consecutive spaces produce empty words, which come back empty, so the join restores
            // the original spacing.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            char[] a = s.ToCharArray();
            a[0] = char.ToUpper(a[0]);
            return new string(a);
        }
    }
}
