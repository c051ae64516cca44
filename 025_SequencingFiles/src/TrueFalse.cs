/*
 * Sorts strings into true words, false words or neither. Matching ignores case because the input
 * is lowercased and then looked up in sets built once from the arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ProtoBuf;

namespace SequencingFiles
{
	internal static class TrueFalse
	{
		private static readonly HashSet<string> TrueSet;

		private static readonly HashSet<string> FalseSet;
		public static string[] TrueStrings = new []
		{
			"true","t","yes","y","1"
		};
		public static string[] FalseStrings = new []
		{
			"false", "f", "no", "n", "0"
		};


		static TrueFalse()
		{
			TrueSet 		= new HashSet<string>(TrueStrings);
			FalseSet		= new HashSet<string>(FalseStrings);
		}

		public static bool IsTrue(string s)
		{
			// A string in neither set, such as "maybe", makes both IsTrue and IsFalse return
			// false, and a null string throws here.
			return TrueSet.Contains(s.ToLowerInvariant());
		}

		public static bool IsFalse(string s)
		{
			return FalseSet.Contains(s.ToLowerInvariant());
		}
	}
}
