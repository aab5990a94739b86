/*
 * Merges the channel and programme elements of several XMLTV files into one output file, and can
 * rewrite each programme's start and stop times into UTC or into the machine's local offset. Main
 * checks the arguments in a fixed order: timezone, output path, then inputs. It then reads every
 * input twice, first copying all channel elements and then all programme elements, so every
 * channel precedes every programme in the result. ConvertToTime shifts each timestamp, SaveToFile
 * writes the merged document, and ExitMergeXmltv ends every run after a pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.Reflection;

namespace mergexmltv
{
	class Program
	{
		static void Main(string[] args)
		{
			bool ArgsOk = true;
			bool KeepTime = false;
			string TimeZone = "";
			string OutPath = "";
			List<string> Files = new List<string>();
			// ToString(3) keeps only major.minor.build, and the same text is written into the
			// output's generator-info-name attribute.
			string MergeVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			Console.WriteLine($"\nMerge-Xmltv V{MergeVersion}");
			Console.WriteLine("A Utility To Merge Multiple xml Files.");
			Console.WriteLine("AND/OR Perform Time Corrections.");
			Console.WriteLine("merge-xmltv.exe -h or --help For More Information.");
			Console.WriteLine("Time Conversion Code Based on WG2MP.exe Source.");
			Console.WriteLine("Courtesy of Piet Verhoeven http://www.epg-tools.example");
			Console.WriteLine("Greyowl42 [12/03/2022]\n");
			// At least five arguments are needed here: the timezone flag and value, the output
			// flag and path, and one input.
			if (args.Length > 4)
			{
				if (args[0] == "-t" || args[0] == "--timezone")
				{
					if (args[1] == "UTC" || args[1] == "LOCAL" || args[1] == "KEEP")
					{
						TimeZone = args[1];
						Console.WriteLine($"Ttimezone: {TimeZone}");
					}
					else
					{
						Console.WriteLine("------------------------------------------");
						Console.WriteLine($"Invalid TimeZone Setting {args[1]}");
						Console.WriteLine("------------------------------------------\n");
						ArgsOk = false;
					}
				}
				else
				{
					Console.WriteLine("------------------------------------------");
					Console.WriteLine("First Argument Must Be -t or --timezone");
					Console.WriteLine("------------------------------------------\n");
					ArgsOk = false;
				}
				if (args[2] == "-o" || args[2] == "--output")
				{
					OutPath = args[3];
					Console.WriteLine("Output File: ");
					Console.WriteLine(OutPath);
					// If OutPath has no slash or backslash, path comes out empty, Directory.Exists
					// fails, and the run exits.
					string file = Regex.Match(OutPath, @"([^\\/]*\.xml)$").Groups[1].Value;
					string path = Regex.Match(OutPath, @"^(.*?)[\\/][^\\/]*$").Groups[1].Value;
					if (!Directory.Exists(path))
					{
						Console.WriteLine("------------------------------------------");
						Console.WriteLine($"Directory Path to {file} Must Be Specified.");
						Console.WriteLine("------------------------------------------\n");
						// ExitMergeXmltv calls Environment.Exit, so nothing after this runs when
						// the directory is missing.
						ExitMergeXmltv();
					}
					Console.WriteLine("Input Files:");
					// A directory argument expands to the .xml files directly inside it. Any other
					// argument is taken as a file path and is not checked until it is loaded.
					for (int i = 4; i < args.Length; i++)
					{
						string dir = args[i];
						if (Directory.Exists(dir))
						{
							List<string> dirsFiles = Directory.GetFiles(dir, "*.xml").ToList();
							// Only an entry whose string equals OutPath exactly as typed is
							// removed, so the output file is skipped only when both are written
							// the same way.
							dirsFiles.Remove(OutPath);
							for (int j = 0; j < dirsFiles.Count; j++)
							{
								Console.WriteLine(dirsFiles[j]);
								Files.Add(dirsFiles[j]);
							}
						}
						else
						{
							Console.WriteLine(args[i]);
							Files.Add(args[i]);
						}
					}
				}
				else
				{
					Console.WriteLine("------------------------------------------");
					Console.WriteLine("Second Argument Must Be -o or --output");
					Console.WriteLine("------------------------------------------\n");
					ArgsOk = false;
				}
			}
			else if (args.Length > 0 && (args[0] == "-h" || args[0] == "--help"))
			{
				ArgsOk = false;
			}
			else
			{
				Console.WriteLine("------------------------------------------");
				Console.WriteLine("Minimum of 3 Arguments Required.");
				Console.WriteLine("------------------------------------------\n");
				ArgsOk = false;
			}
			// args[0] is read only when ArgsOk is still true, which needs at least five arguments,
			// so an empty args array never reaches it.
			if (!ArgsOk || args[0] == "-h" || args[0] == "--help")
			{
				Console.WriteLine("Usage: merge-xmltv.exe [timezone] [output] [input]");
				Console.WriteLine("-t   --timezone  UTC,LOCAL,KEEP");
				Console.WriteLine("-o   --output    filename.xml");
				Console.WriteLine("-h   --help      Display This Message");
				Console.WriteLine($"\nExamples..");
				Console.WriteLine($"\nAdjust Times to UTC For a Single File:");
				Console.WriteLine($"merge-xmltv.exe -t UTC -o corrected.xml filename1.xml");
				Console.WriteLine($"\nMerge Multiple Files With No Time Adjustment:");
				Console.WriteLine($"merge-xmltv.exe --timezone KEEP --output [path to]merged.xml [path to]filename1.xml [path to]filename2.xml");
				Console.WriteLine($"\nMerge Multiple Files in a Directory(Output File Will Be Excluded if Residing in Same Location):");
				Console.WriteLine($"merge-xmltv.exe --timezone LOCAL --output [path to]merged.xml [directory path]");
				ExitMergeXmltv();
			}
			else
			{
				DateTime starttime = DateTime.Now;
				Console.WriteLine($"\nJob (merge-xmltv) Started at {starttime.ToString("dd/MM/yyyy HH:mm:ss")}.");
				Console.WriteLine("\nMerging XML Files...");
				XmlDocument mergedXmltv = new XmlDocument();
				XmlDeclaration xmldecl;
				xmldecl = mergedXmltv.CreateXmlDeclaration("1.0", "UTF-8", string.Empty);
				mergedXmltv.AppendChild(xmldecl);
				XmlElement mergedtvnode = mergedXmltv.CreateElement("tv");
				mergedXmltv.AppendChild(mergedtvnode);
				XmlAttribute mergedattr = mergedXmltv.CreateAttribute("generator-info-name");
				mergedattr.Value = $"Xmltv-Merge V{MergeVersion}";
				mergedtvnode.Attributes.Append(mergedattr);
				// One XmlDocument is reused for every input file; each load replaces its previous
				// content.
				XmlDocument doc = new XmlDocument();
				XmlDocument filetime = new XmlDocument();
				for (int i = 0; i < Files.Count; i++)
				{
					try
					{
						// This load acts as the existence and well-formedness check; any failure
						// exits before any output is written.
						doc.Load(Files[i]);
					}
					catch (Exception)
					{
						Console.WriteLine("------------------------------------------");
						Console.WriteLine($"Invalid Path or Filename: {Files[i]}");
						Console.WriteLine("------------------------------------------");
						ExitMergeXmltv();
					}
					doc.LoadXml(File.ReadAllText(Files[i]));
					XmlNodeList channelnodes = doc.SelectNodes("tv/channel");
					foreach (XmlNode channel in channelnodes)
					{
						// ImportNode with deep true copies the channel and all its children into
						// mergedXmltv, because nodes from another document can't be appended
						// directly.
						mergedXmltv.DocumentElement.AppendChild(mergedXmltv.ImportNode(channel, true));
					}
				}
				Console.WriteLine($"\nCorrecting Program Times to {TimeZone}.");
				if (TimeZone == "KEEP")
				{
					Console.WriteLine("\nNo Time Correction Requested.");
					KeepTime = true;
				}
				// This second pass rereads every file so that programmes are appended only after
				// all channels.
				for (int i = 0; i < Files.Count; i++)
				{
					filetime.LoadXml(File.ReadAllText(Files[i]));
					XmlNodeList filenodes = filetime.SelectNodes("tv/programme");
					foreach (XmlNode node in filenodes)
					{
						if (!KeepTime)
						{
							bool ConvertToLocalTime = false;
							string CorrectedStarttime;
							string CorrectedStoptime;
							// In UTC mode every corrected time is labelled +0000.
							string localzonerectify = "+0000";
							if (TimeZone == "LOCAL")
							{
								ConvertToLocalTime = true;
								System.TimeZone localzone = System.TimeZone.CurrentTimeZone;
								// The offset is the one in effect now, and it is applied to every
								// programme. At +02:00 the TimeSpan text "02:00:00" is cut to
								// "02:00:", the colons are removed to give "0200", and a plus is
								// added to give "+0200". For "-05:00:00" the result is "-0500".
								localzonerectify = localzone.GetUtcOffset(DateTime.Now).ToString();
								localzonerectify = localzonerectify.Substring(0, 6);
								localzonerectify = localzonerectify.Replace(":", "");
								if (!localzonerectify.StartsWith("-")) localzonerectify = "+" + localzonerectify;
							}
							// This needs a start attribute; the stop attribute is optional and is corrected
							// only when present.
							bool HasStop = node.Attributes["stop"] != null;
							DateTime ExactStartTime = ConvertToTime(node.Attributes["start"].Value, ConvertToLocalTime);
							// A missing stop falls back to the start time only so the formatting
							// below has a value; it is never written back.
							DateTime ExactStopTime = HasStop ? ConvertToTime(node.Attributes["stop"].Value, ConvertToLocalTime) : ExactStartTime;
							CorrectedStarttime = ExactStartTime.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
							CorrectedStoptime = ExactStopTime.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
							// Seconds in the new value are always 00 because ConvertToTime drops
							// them.
							node.Attributes["start"].Value = $"{CorrectedStarttime} {localzonerectify}";
							if (HasStop) node.Attributes["stop"].Value = $"{CorrectedStoptime} {localzonerectify}";
						}
						mergedXmltv.DocumentElement.AppendChild(mergedXmltv.ImportNode(node, true));
					}
				}
				SaveToFile(mergedXmltv, OutPath);
				DateTime endtime = DateTime.Now;
				Console.WriteLine($"\nJob (merge-xmltv) Finished at {endtime.ToString("dd/MM/yyyy HH:mm:ss")}.");
				ExitMergeXmltv();
			}
		}
		public static DateTime ConvertToTime(string XmltvTime, bool ConvertToLocalTime)
		{
			TimeZone localzone = TimeZone.CurrentTimeZone;
			// The last five characters are taken as the offset, so a timestamp such as "…183000
			// +0100" yields "+0100".
			string tzone = XmltvTime.Substring(XmltvTime.Length - 5, 5);
			// A time without an offset is in UTC, as the XMLTV format assumes.
			if (!tzone.StartsWith("+") && !tzone.StartsWith("-")) tzone = "+0000";
			string signtzone = tzone.Substring(0, 1);
			// "+0100" becomes "+0100:00" after the first insert, then "+01:00:00", and finally
			// "01:00:00" once the sign is cut off. The sign is handled separately below.
			TimeSpan tzonets = TimeSpan.Parse(tzone.Insert(5, ":00").Insert(3, ":").Substring(1, 8));
			TimeSpan localets = localzone.GetUtcOffset(DateTime.Now);
			if (!ConvertToLocalTime)
			{
				localets = TimeSpan.Zero;
			}
			TimeSpan Rectify;
			// Rectify moves a time from its stated offset to UTC, plus the local offset when
			// ConvertToLocalTime is set. With "+0100" and KEEP off, 18:30 becomes 17:30 UTC. With
			// LOCAL at +0200, it becomes 19:30.
			if (signtzone == "-")
			{
				Rectify = localets + tzonets;
			}
			else
			{
				Rectify = localets - tzonets;
			}
			// Only the first twelve characters (yyyyMMddHHmm) are kept. The inserts, applied right
			// to left so earlier positions don't shift, turn them into "yyyy-MM-ddTHH:mm" for
			// DateTime.Parse.
			XmltvTime = XmltvTime.Substring(0, 12);
			XmltvTime = XmltvTime.Insert(10, ":");
			XmltvTime = XmltvTime.Insert(8, "T");
			XmltvTime = XmltvTime.Insert(6, "-");
			XmltvTime = XmltvTime.Insert(4, "-");
			return DateTime.Parse(XmltvTime) + Rectify;
		}
		public static void SaveToFile(XmlDocument xmltv, string savefilepath)
		{
			// File.Delete does nothing when the file is absent, so a first run still works.
			File.Delete(savefilepath);
			XmlTextWriter textWriter = new XmlTextWriter(savefilepath, System.Text.Encoding.UTF8);
			textWriter.Formatting = Formatting.Indented;
			// WriteContentTo writes the declaration and the tv element with all merged children.
			xmltv.WriteContentTo(textWriter);
			textWriter.Close();
		}
		public static void ExitMergeXmltv()
		{
			Console.WriteLine("\nMerge-Xmltv Will Exit in 15 Seconds.");
			// Every path, including argument and load errors, pauses 15 seconds and exits with
			// code 0.
			System.Threading.Thread.Sleep(15000);
			Environment.Exit(0);
		}
	}
}
