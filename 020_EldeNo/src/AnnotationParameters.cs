using System;
using System.Diagnostics;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;

using Ralnedex.SecondaryAnalysis;


namespace EldeNo
{
	public class AnnotationParameters
	{
		public bool SecondPass = false;
		public string AnnotationVersion;
		public string AnnotationDatabase = "refseq";
		public string ConfigPath;
		public bool HGMD;
		public string InputVcfPath;
		public string OutputVcfPath;
		public string ReferenceFolder;
		public bool Structural;

		public HashSet<string> SkipAnnotationForVariantFilter;
		public int ChunkSize = 5000;
		public int ConcurrentRequestCount = 16;
		public bool TwoPasses = true;
		public bool VerboseLogging = false;

		public long ChunkRequestTimeout = (long) 5 * 60 * 1000; // in milliseconds, default to 5 minutes
		public long ChunkTotalTimeout = long.MaxValue; // in milliseconds, default to disabled

		public string BaseUri;
		public string ApiVersion;
		public string BaseSpaceToken;

		public Stopwatch TotalTimer = new Stopwatch();
		public long TotalTimeout = (long) 3 * 60 * 60 * 1000; // default to no more than 3 hours to run the workflow
		public int UploadTimeout = 60; // default to 60 seconds timeout to upload the baseline .annosa file
		public int UploadTimeoutIncreaseFactor = 60; // increase timeout by 60 seconds for every request

		public long ResubmissionDelay = 0;
		public string WireSerializationFormat = "protobuf"; // format for serialization of requests to/from AnnotationService. use protobuf by default
		public string TempAntSerializationFormat = "protobuf"; // used for serializing .ant data to avoid excess memory use. use protobuf by default
		public string FinalAntSerializationFormat = "binary"; // used for writing final .ant file to baseline .annosa file. use binary by default
        public static readonly byte AntFormatNumber = 3;

		/// <summary>
		/// Copies every key/value pair from the override file's appSettings children into
		/// AppSettings, replacing existing keys; entries missing either attribute are skipped.
		/// </summary>
		private void OverrideConfig(Dictionary<string, string> AppSettings, string overrideConfigPath)
		{
			var OverrideConfigDoc = new XmlDocument();
			try
			{
				OverrideConfigDoc.Load(overrideConfigPath);
			}
			catch (Exception ex)
			{
				// Any load or parse failure is rethrown with the path included, stopping
				// construction.
				throw new Exception(string.Format("Error attempting to load config file from '{0}'.  Verbose error message:\n{1}", overrideConfigPath, ex.ToString()));
			}
			// Only element nodes directly under the root are examined; comments and text nodes
			// are skipped.
			foreach (XmlElement element in OverrideConfigDoc.DocumentElement.OfType<XmlElement>())
			{
				if (element.Name.Equals("appSettings") && element.ChildNodes != null)
				{
					// Go through override configurations
					foreach (XmlNode OverrideAppSetting in element.ChildNodes)
					{
						string newAppKey = null;
						string newAppValue = null;
						if (OverrideAppSetting.Attributes != null)
						{
							foreach (XmlAttribute attribute in OverrideAppSetting.Attributes)
							{
								if (attribute.Name == "key")
								{
									newAppKey = attribute.Value;
								}
								if (attribute.Name == "value")
								{
									newAppValue = attribute.Value;
								}
							}
						}
						if (newAppKey != null && newAppValue != null)
						{
							AppSettings[newAppKey] = newAppValue;
						}
					}
				}
			}
		}

		/// <summary>
		/// Order matters: app.config values first, then override file values win, then all keys are
		/// parsed together, so an override replaces rather than adds.
		/// </summary>
		public AnnotationParameters(string overrideConfigPath)
		{
			// Initialize with AppSettings
			Dictionary<string, string> AppSettings = new Dictionary<string, string>();
			foreach (var k in ConfigurationManager.AppSettings.Keys)
			{
				AppSettings[(string)k] = ConfigurationManager.AppSettings[(string)k];
			}

			// Override with commmand line config
			if (overrideConfigPath != null)
			{
				OverrideConfig(AppSettings, overrideConfigPath);
			}

			// Keys are matched case-insensitively, but two keys differing only in case are both
			// applied and the later one wins.
			foreach (var key in AppSettings.Keys.ToArray())
			{
				switch (key.ToLowerInvariant())
				{
					case "rabbituri":
						// used for debugging and testing only
						break;
					case "islocalias":
						// used for debugging and testing only
						break;
					case "s3partsize":
						// used for debugging and testing only
						break;
					case "chunksize":
						// int.Parse throws on non-numeric values; no range check is made, so zero
						// or negative sizes pass through.
						ChunkSize = int.Parse(AppSettings[key]);
						break;
					case "source":
						AnnotationDatabase = AppSettings[key];
						break;
					case "requests":
						ConcurrentRequestCount = int.Parse(AppSettings[key]);
						break;
					case "chunktimeout":
						// Setting is in seconds; zero or negative disables the per-chunk timeout,
						// e.g. 2.5 gives 2500 ms.
						double chunkTimeout = double.Parse(AppSettings[key]);
						if (chunkTimeout <= 0)
						{
							ChunkRequestTimeout = long.MaxValue;
						}
						else
						{
							ChunkRequestTimeout = (long) (1000 * chunkTimeout);
							// A result below the input means the multiplication overflowed, so the
							// timeout is treated as disabled.
							if (ChunkRequestTimeout < chunkTimeout)
								ChunkRequestTimeout = long.MaxValue;
						}
						break;
					case "totaltimeout":
						// Setting is in hours; 1.5 gives 1.5 * 3,600,000 = 5,400,000 ms, and zero
						// or negative disables it.
						double totalTimeout = double.Parse(AppSettings[key]);
						if (totalTimeout <= 0)
						{
							TotalTimeout = long.MaxValue;
						}
						else
						{
							TotalTimeout = (long) (1000 * 60 * 60 * totalTimeout);
							if (TotalTimeout < totalTimeout)
								TotalTimeout = long.MaxValue;
						}
						break;
					case "version":
						AnnotationVersion = AppSettings[key];
						break;
                    case "annotationserviceuri":
						BaseUri = AppSettings[key];
						break;
					case "basespacetoken":
						BaseSpaceToken = AppSettings[key];
						break;
					case "apiversion":
						ApiVersion = AppSettings[key];
						break;
					case "passes":
						// Accepts 1, 2, one or two in any case; any other value keeps the current
						// setting and only warns.
						string passes = AppSettings[key].ToLowerInvariant();
						if (passes == "1" || passes == "one")
						{
							TwoPasses = false;
						}
						else if (passes == "2" || passes == "two")
						{
							TwoPasses = true;
						}
						else
						{
							Console.WriteLine(string.Format("Warning, ignoring invalid value for application setting 'passes' in config file: {0}", AppSettings[key]));
						}
						break;
					default:
						// Unknown keys only produce a warning and never fail construction.
						Console.WriteLine(string.Format("Warning, ignoring invalid application setting in config file: {0}", key));
						break;
				}


			}
		}



	}
}
