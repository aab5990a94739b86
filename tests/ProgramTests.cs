/*
 * Runs the merge-xmltv program end to end and checks its merged guide. Each test gets a fresh temp
 * folder holding two one-channel guides. It starts the built program as a child dotnet process,
 * optionally under a given TZ, and reads the output file back with LINQ to XML to check element
 * order, attributes and converted times. Dispose deletes the folder, so no files carry over
 * between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace mergexmltv.tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// One guide has a positive offset and the other a negative one, so every time mode is
		/// tested in both directions.
		/// </summary>
		const string GuideA = "<tv><channel id=\"a.ch\"/><programme start=\"20220312183000 +0100\" stop=\"20220312193000 +0100\" channel=\"a.ch\"/></tv>";
		const string GuideB = "<tv><channel id=\"b.ch\"/><programme start=\"20220312183000 -0500\" stop=\"20220312200000 -0500\" channel=\"b.ch\"/></tv>";
		/// <summary>
		/// Field initializers run before the constructor body, so Dir is set before the paths below
		/// are joined to it.
		/// </summary>
		readonly string Dir = Directory.CreateTempSubdirectory("merge-xmltv-").FullName;
		readonly string OutPath;
		readonly string FileA;
		readonly string FileB;

		public ProgramTests()
		{
			OutPath = Path.Combine(Dir, "merged.xml");
			FileA = Path.Combine(Dir, "a.xml");
			FileB = Path.Combine(Dir, "b.xml");
			File.WriteAllText(FileA, GuideA);
			File.WriteAllText(FileB, GuideB);
		}

		public void Dispose() => Directory.Delete(Dir, true);

		// Main ends in Environment.Exit, so the program runs as a child process.
		static string Run(string timeZone, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "merge-xmltv.dll"));
			foreach (string arg in args) start.ArgumentList.Add(arg);
			// A null zone leaves the inherited environment as is; otherwise TZ sets the zone the
			// child treats as local.
			if (timeZone != null) start.Environment["TZ"] = timeZone;
			using Process process = Process.Start(start);
			// Reading all output before waiting keeps a full pipe from blocking the child.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			// Even the error cases must exit with zero.
			Assert.Equal(0, process.ExitCode);
			return output;
		}

		string[] Times(string channel)
		{
			// Single throws unless exactly one programme has this channel.
			XElement programme = XDocument.Load(OutPath).Root.Elements("programme").Single(p => (string)p.Attribute("channel") == channel);
			// A missing attribute casts to null, which lets a test expect no stop.
			return new[] { (string)programme.Attribute("start"), (string)programme.Attribute("stop") };
		}

		[Fact]
		public void HelpPrintsUsageWithoutErrorBanner()
		{
			string output = Run(null, "--help");
			Assert.Contains("Usage: merge-xmltv.exe", output);
			Assert.DoesNotContain("Minimum of 3 Arguments Required.", output);
		}

		[Fact]
		public void KeepMergesChannelsBeforeProgrammesWithTimesUnchanged()
		{
			Run(null, "-t", "KEEP", "-o", OutPath, FileA, FileB);
			XElement tv = XDocument.Load(OutPath).Root;
			Assert.StartsWith("Xmltv-Merge V", (string)tv.Attribute("generator-info-name"));
			Assert.Equal(new[] { "channel a.ch", "channel b.ch", "programme a.ch", "programme b.ch" },
				tv.Elements().Select(e => $"{e.Name} {(string)e.Attribute("id") ?? (string)e.Attribute("channel")}"));
			Assert.Equal(new[] { "20220312183000 +0100", "20220312193000 +0100" }, Times("a.ch"));
			Assert.Equal(new[] { "20220312183000 -0500", "20220312200000 -0500" }, Times("b.ch"));
		}

		[Fact]
		public void UtcMovesPositiveAndNegativeOffsetsToZero()
		{
			Run(null, "-t", "UTC", "-o", OutPath, FileA, FileB);
			Assert.Equal(new[] { "20220312173000 +0000", "20220312183000 +0000" }, Times("a.ch"));
			// Adding five hours moves the start to 23:30 and rolls the stop from 20:00 to 01:00 on
			// the 13th.
			Assert.Equal(new[] { "20220312233000 +0000", "20220313010000 +0000" }, Times("b.ch"));
		}

		[Fact]
		public void UtcTakesAMissingStopAndAMissingOffset()
		{
			File.WriteAllText(FileA, "<tv><programme start=\"20220312183000 +0100\" channel=\"a.ch\"/><programme start=\"20220312183000\" stop=\"20220312193000\" channel=\"b.ch\"/></tv>");
			Run(null, "-t", "UTC", "-o", OutPath, FileA);
			Assert.Equal(new[] { "20220312173000 +0000", null }, Times("a.ch"));
			// A time without an offset keeps its digits and gains +0000.
			Assert.Equal(new[] { "20220312183000 +0000", "20220312193000 +0000" }, Times("b.ch"));
		}

		[Fact]
		public void LocalConvertsToTheMachineOffset()
		{
			// Etc/GMT-2 means UTC+2, so 18:30 +0100 becomes 19:30 +0200.
			Run("Etc/GMT-2", "-t", "LOCAL", "-o", OutPath, FileA);
			Assert.Equal(new[] { "20220312193000 +0200", "20220312203000 +0200" }, Times("a.ch"));
		}

		[Fact]
		public void FolderTakesEachXmlLessTheOutputFile()
		{
			// The stale output sits among the inputs, and old.ch must not appear after the merge.
			File.WriteAllText(OutPath, "<tv><channel id=\"old.ch\"/></tv>");
			Run(null, "-t", "KEEP", "-o", OutPath, Dir);
			Assert.Equal(new[] { "a.ch", "b.ch" },
				XDocument.Load(OutPath).Root.Elements("channel").Select(c => (string)c.Attribute("id")).OrderBy(id => id));
		}

		[Theory]
		[InlineData("GMT", "a.xml", "", "Invalid TimeZone Setting GMT")]
		[InlineData("UTC", "missing.xml", "", "Invalid Path or Filename")]
		[InlineData("UTC", "a.xml", "nowhere", "Directory Path to merged.xml Must Be Specified.")]
		public void ErrorsPrintTheirMessageAndWriteNoFile(string timeZone, string input, string outFolder, string message)
		{
			// An empty folder keeps the output in Dir; "nowhere" is a folder that does not exist.
			string outPath = Path.Combine(Dir, outFolder, "merged.xml");
			string output = Run(null, "-t", timeZone, "-o", outPath, Path.Combine(Dir, input));
			Assert.Contains(message, output);
			Assert.False(File.Exists(outPath));
		}
	}
}
