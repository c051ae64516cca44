using System;

namespace ModuleCommon
{
    public class Utilities
    {
        /// <summary>
        /// Reverses the supplied sequence string and converts it to base compliment
        /// </summary>
        /// <param name="seqString">Plain DNA sequence to be resolved</param>
        public static string GetReverseComplimentSeqString(string seqString)
        {
            if(String.IsNullOrEmpty(seqString))
                return String.Empty;

            int length = seqString.Length;
            // The output is filled from the end, which reverses the order. Characters other than
            // A, C, G and T, such as N, are kept as they are. Case is not kept for A, C, G and T:
            // "acg" becomes "CGT".
            char[] chars = new char[seqString.Length];

            foreach (char c in seqString)
            {
                switch (c)
                {
                    case 'A':
                    case 'a':
                        chars[--length] = 'T';
                        break;

                    case 'T':
                    case 't':
                        chars[--length] = 'A';
                        break;

                    case 'C':
                    case 'c':
                        chars[--length] = 'G';
                        break;

                    case 'G':
                    case 'g':
                        chars[--length] = 'C';
                        break;

                    default:
                        chars[--length] = c;
                        break;
                }
            }

            return new string(chars);
        }
    }
}
