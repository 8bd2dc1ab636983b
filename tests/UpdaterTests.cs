/*
 * Checks that rewriting a LogItem inside a BindingList reports ItemChanged at that index, and that
 * a fatal entry with its exception reaches a file under logs through the NLog.config beside the
 * test binaries.
 */
using System;
using System.ComponentModel;
using System.IO;
using NLog;
using NLog.Config;
using Xunit;

namespace GALNOTIA.AutoUpdate.Tests
{
	public class UpdaterTests
	{
		[Fact]
		public void RewritingTheProgressLineTellsTheListItChanged()
		{
			var logs = new BindingList<LogItem> { new LogItem("Downloading..."), new LogItem("Downloaded: (0/5)MB %") };
			ListChangedEventArgs change = null;
			logs.ListChanged += (sender, e) => change = e;

			// BindingList listens to each item's PropertyChanged, so this set arrives as
			// ItemChanged at index 1.
			logs[1].Value = "Downloaded: (3/5)MB %";

			Assert.Equal(ListChangedType.ItemChanged, change.ListChangedType);
			Assert.Equal(1, change.NewIndex);
			Assert.Equal("Downloaded: (3/5)MB %", logs[1].Value);
		}

		[Fact]
		public void AnUnhandledExceptionIsWrittenToTheLogFile()
		{
			var logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
			// Clearing earlier runs lets the first file found below be this run's output.
			if (Directory.Exists(logs))
			{
				Directory.Delete(logs, true);
			}
			LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));

			LogManager.GetLogger("App").Fatal(new InvalidOperationException("update failed"), "UNHANDLED EXCEPTION");
			// Shutdown flushes and closes the targets so the text is on disk before reading.
			LogManager.Shutdown();

			var text = File.ReadAllText(Directory.GetFiles(logs)[0]);
			Assert.Contains("FATAL App UNHANDLED EXCEPTION", text);
			Assert.Contains("System.InvalidOperationException: update failed", text);
		}
	}
}
