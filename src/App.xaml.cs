using System;
using System.Diagnostics;
using System.Windows;
using NLog;
using ShutdownMode = System.Windows.ShutdownMode;

namespace GALNOTIA.AutoUpdate
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public App()
		{
#if !DEBUG
			PresentationTraceSources.DataBindingSource.Listeners.Add(new ConsoleTraceListener());
			PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
#endif
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
			base.OnStartup(e);
			ShutdownMode = ShutdownMode.OnMainWindowClose;
			MainWindow = new MainWindow(_logger);
			MainWindow.Show();
		}

		private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			_logger.Fatal(args.ExceptionObject as Exception, "UNHANDLED EXCEPTION");
		}
	}
}
