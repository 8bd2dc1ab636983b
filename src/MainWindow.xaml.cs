/*
 * Checks a web server for a newer package of the main application, downloads it as a zip and
 * installs it into the working directory, reporting progress in a bound log list and a progress
 * bar. Window_Loaded runs a chain on a thread-pool task: CheckVersion, then
 * CheckRedistributableVersion, then DownloadUpdatePack, and each step must succeed before the next
 * runs. The server version passes between steps through
 * Properties.Settings.Default.CurrentVersion, so CheckVersion must run before the download and its
 * completion handler read that setting. Changes to the UI are marshalled through the dispatcher
 * because the work runs off the UI thread.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NLog;
using File = System.IO.File;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ListView = System.Windows.Controls.ListView;

namespace GALNOTIA.AutoUpdate
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		private readonly Logger _logger;
		private const string Protocol = "http", UpdatePath = @"PRODUCTION_ENVIRONMENT/CS_DOTNET_ASP_Applications/ASP_S-Trader_Update";
		private static string ServerIP => Properties.Settings.Default.ServerIP;
		/// <summary>
		/// Bound to loggerView in Window_Loaded. Every change goes through the dispatcher so that
		/// the bound view is updated on the UI thread.
		/// </summary>
		public BindingList<LogItem> Logs = new BindingList<LogItem>();

		public MainWindow(Logger logger)
		{
			InitializeComponent();
			Logs.ListChanged += Logs_ListChanged;
			_logger = logger;
		}

		private void Logs_ListChanged(object sender, ListChangedEventArgs e)
		{
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			loggerView.ItemsSource = Logs;
			// Only the first matching process is killed. If the user declines, the method returns
			// before the update task starts, so nothing is updated.
			var processesByName = Process.GetProcessesByName("S-Trader");
			if (processesByName != null && processesByName.Any())
			{
				if (MessageBox.Show("S-Trader already is running! " + Environment.NewLine + " Do you want close S-Trader?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
				{
					processesByName[0].Kill();
				}
				else
				{
					return;
				}
			}
			// Exceptions thrown by the checks and by starting the download are caught here.
			// Download errors arrive later, through webClient_DownloadFileCompleted.
			Task.Run(async () =>
			{
				try
				{
					var result = await CheckVersion();
					if (result)
					{
						result = await CheckRedistributableVersion();
					}
					if (result)
					{
						DownloadUpdatePack();
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Update failed");
					Application.Current.Dispatcher.Invoke(() =>
					{
						Logs.Add(new LogItem(@"Update failed: " + ex.Message));
					});
				}
			});
		}

		private Task<bool> CheckRedistributableVersion()
		{
			// If the x64 redistributable is missing, its installer is run from the working
			// directory and this blocks until it exits. Only exit code -1 stops the update; any
			// other code continues.
			var installed = RedistributableChecker.RedistributablePackage.IsInstalled(RedistributableChecker.RedistributablePackageVersion.VC2015to2019x64);
			if (!installed)
			{
				var redistProcess = Process.Start("VC_redist.x64.exe");
				redistProcess.WaitForExit();
				if (redistProcess.ExitCode == -1)
				{
					return Task.FromResult(false);
				}
			}
			return Task.FromResult(true);
		}

		private async Task<bool> CheckVersion()
		{
			using (var client = new WebClient())
			{
				var text = await client.DownloadStringTaskAsync(new Uri($@"{Protocol}://{ServerIP}/{UpdatePath}"));
				var version = Regex.Split(text, "<.+?>").FirstOrDefault(x => x.EndsWith(".zip"))?.Replace(".zip", "") ?? throw new InvalidDataException(@"No update package on the server!");

				var currentVersion = "0.0.0.0";
				try
				{
					currentVersion = FileVersionInfo.GetVersionInfo("S-Trader.exe").FileVersion;
				}
				catch
				{
				}

				return Application.Current.Dispatcher.Invoke(() =>
				{
					Logs.Add(new LogItem(@"Current version is " + currentVersion + @"!"));
					// This is a plain string inequality, so any difference in version triggers a
					// download. The new version is saved to settings, where the download and
					// extraction steps read it.
					if (version != currentVersion)
					{
						Logs.Add(new LogItem(@"Available new version " + version + @"!"));
						Properties.Settings.Default.CurrentVersion = version;
						Properties.Settings.Default.Save();
						return true;
					}
					Logs.Add(new LogItem(@"Application is up to date!"));
					return false;
				});
			}
		}
		private void DownloadUpdatePack()
		{
			var currentVersion = Properties.Settings.Default.CurrentVersion;
			using (WebClient webClient = new WebClient())
			{
				webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
				webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
				// The package is saved under its version name in the working directory. Completion
				// is reported through webClient_DownloadFileCompleted, not by this call.
				webClient.DownloadFileAsync(new Uri($@"{Protocol}://{ServerIP}/{UpdatePath}/{currentVersion}.zip"), currentVersion + @".zip");
			}
			Application.Current.Dispatcher.Invoke(() =>
			{
				Logs.Add(new LogItem(@"Downloading..."));
			});
		}
		private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Integer division by 1,000,000 gives whole megabytes. For example, 2,500,000 of
			// 10,000,000 bytes shows (2/10)MB, with fraction 0.25 and percent 25. If the total is
			// unknown (not positive), the fraction is 0.
			var bytesIn = e.BytesReceived / 1000000;
			var totalBytes = e.TotalBytesToReceive / 1000000;
			var fraction = e.TotalBytesToReceive > 0 ? (double)e.BytesReceived / e.TotalBytesToReceive : 0d;
			var percent = Math.Truncate(fraction * 100);
			Application.Current.Dispatcher.Invoke(() =>
			{
				// A single "Downloaded:" entry is reused and updated in place, so the log does not
				// get one line per progress event.
				var log = Logs.FirstOrDefault(x => x.Value.StartsWith("Downloaded: ("));
				if (log == null)
				{
					Logs.Add(new LogItem($@"Downloaded: ({bytesIn}/{totalBytes})MB %"));
				}
				else
				{
					log.Value = $@"Downloaded: ({bytesIn}/{totalBytes})MB %";
				}
				pbUpdateProgress.Value = percent;
			});
		}
		private async void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// When the download is cancelled, e.Error may be null, so the message uses a
			// null-conditional.
			if (e.Cancelled || e.Error != null)
			{
				_logger.Error(e.Error, "Downloading failed");
				Application.Current.Dispatcher.Invoke(() =>
				{
					Logs.Add(new LogItem(@"Downloading failed: " + e.Error?.Message));
				});
				return;
			}
			Application.Current.Dispatcher.Invoke(() =>
			{
				Logs.Add(new LogItem(@"Downloading complete!"));
			});
			var currentVersion = Properties.Settings.Default.CurrentVersion;
			var tempDir = @"Temp_" + currentVersion;
			var archiveFileName = $@"{currentVersion}.zip";
			if (!File.Exists(archiveFileName))
				return;

			const int delay = 100;
			await Task.Delay(delay);
			Application.Current.Dispatcher.Invoke(() =>
			{
				// The install steps set the bar to 105, 110 and 115, past the 0–100 range used for
				// the download. At the end, the bar is set to its Maximum.
				pbUpdateProgress.Value = 105;
			});
			await Task.Delay(delay);
			Application.Current.Dispatcher.Invoke(() =>
			{
				Logs.Add(new LogItem(@"Decompress packages..."));
			});
			try
			{
				// The extraction throws if the target files already exist, so any leftover
				// temporary folder is removed first. The catch ignores the case where no folder
				// exists.
				Directory.Delete(tempDir, true);
			}
			catch { }
			ZipFile.ExtractToDirectory(archiveFileName, tempDir);
			Application.Current.Dispatcher.Invoke(() =>
			{
				pbUpdateProgress.Value = 110;
			});
			await Task.Delay(delay);
			// The extracted files overwrite files of the same name in the working directory.
			CopyAll(tempDir, Directory.GetCurrentDirectory());
			Application.Current.Dispatcher.Invoke(() =>
			{
				Logs.Add(new LogItem(@"Copying files..."));
				pbUpdateProgress.Value = 115;
			});
			await Task.Delay(delay);
			Application.Current.Dispatcher.Invoke(() =>
			{
				Logs.Add(new LogItem(@"Removing temporaries files..."));
			});

			if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "StockChartX.ocx")))
			{
				// regsvr32 /s registers the OCX control silently, and the wait lets registration
				// finish before the temporary files are deleted.
				var registrationProcess = new Process
				{
					StartInfo = new ProcessStartInfo
					{
						FileName = "regsvr32",
						Arguments = "/s StockChartX.ocx",
						RedirectStandardError = true,
						UseShellExecute = false,
						CreateNoWindow = true
					}
				};
				registrationProcess.Start();
				registrationProcess.WaitForExit();
			}

			Directory.Delete(tempDir, true);
			File.Delete(archiveFileName);

			Application.Current.Dispatcher.Invoke(() =>
			{
				Logs.Add(new LogItem(@"Create shortcut..."));
			});
			if (File.Exists("S-Trader.exe"))
			{
				// A desktop shortcut is created or overwritten. It points at the executable in the
				// working directory and uses the icon in its Resources folder.
				var shortcutLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), @"S-Trader.lnk");
				var shell = new IWshRuntimeLibrary.WshShell();
				var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);
				shortcut.IconLocation = Path.Combine(Directory.GetCurrentDirectory(), @"Resources", @"STraderDesktop.ico");
				shortcut.Description = "S-Trader";
				shortcut.TargetPath = Path.Combine(Directory.GetCurrentDirectory(), @"S-Trader.exe");
				shortcut.Save();
			}

			Application.Current.Dispatcher.Invoke(() =>
			{
				pbUpdateProgress.Value = pbUpdateProgress.Maximum;
				Logs.Add(new LogItem(@"Completed!"));
			});
		}

		public void CopyAll(string sourcePath, string targetPath)
		{
			var diSource = new DirectoryInfo(sourcePath);
			var diTarget = new DirectoryInfo(targetPath);

			CopyAll(diSource, diTarget);
		}

		/// <summary>
		/// This copies recursively and overwrites existing files. A file that fails to copy, for
		/// example because it is locked, is skipped without notice.
		/// </summary>
		public void CopyAll(DirectoryInfo source, DirectoryInfo target)
		{
			if (!Directory.Exists(target.FullName))
			{
				Directory.CreateDirectory(target.FullName);
			}

			foreach (FileInfo fi in source.GetFiles())
			{
				try
				{
					fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
				}
				catch (Exception)
				{
				}
			}

			foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
			{
				// A source subfolder with the same name as the target folder is not copied.
				if (diSourceSubDir.Name != target.Name)
				{
					DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
					CopyAll(diSourceSubDir, nextTargetSubDir);
				}
			}
		}

		private void btnResult_Click(object sender, RoutedEventArgs e)
		{
			// This ends the process at once, without the normal WPF shutdown.
			Process.GetCurrentProcess().Kill();
		}
	}
}


namespace IWshRuntimeLibrary
{
	/// <summary>
	/// Late-bound IDispatch declaration of the Windows Script Host shell. Because of CoClass, `new
	/// WshShell()` creates a WshShellClass instance. Only CreateShortcut is declared.
	/// </summary>
	[ComImport, Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), CoClass(typeof(WshShellClass))]
	public interface WshShell
	{
		[DispId(0x3ea), MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
	}

	[ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
	public class WshShellClass
	{
	}

	/// <summary>
	/// Dispatch interface for the shortcut object returned by CreateShortcut. Each property maps to
	/// a DispId, and strings are marshalled as BSTR. Property changes take effect on disk only when
	/// Save is called.
	/// </summary>
	[ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), TypeIdentifier, DefaultMember("FullName"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IWshShortcut
	{
		[DispId(0x00)]
		string FullName
		{
			[DispId(0x00), MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(0x3e9)]
		string Description
		{
			[DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(0x3eb)]
		string IconLocation
		{
			[DispId(0x3eb), MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(0x3eb), MethodImpl(MethodImplOptions.InternalCall)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(0x3ed)]
		string TargetPath
		{
			[DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall)]
		void Save();
	}
}
