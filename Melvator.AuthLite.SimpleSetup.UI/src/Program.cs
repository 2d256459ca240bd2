using System;
using System.Windows.Forms;
using Melvator.AuthLite.SimpleSetup.UI.View.WinForms;
using log4net.Config;

namespace Melvator.AuthLite.SimpleSetup.UI
{
	/// <summary>
	///	Main entry point for the AuthLite Simple Setup installation tool.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Only terminating exceptions get a message box, showing the full exception text
			// before the process ends.
			AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
			{
				if (e.IsTerminating)
				{
					MessageBox.Show(e.ExceptionObject.ToString());
				}
			};
			
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// log4net reads its settings from the application configuration file; this runs before
			// the wizard so its logging is configured.
			XmlConfigurator.Configure();
			Application.Run(new SimpleSetupWizardForm());
		}
	}
}
