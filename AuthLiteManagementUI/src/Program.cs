using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("AuthLite.Tests")]

namespace AuthLiteManagementUI {
    /// <summary>
    /// Main entry point for the AuthLite Data Manager.
    /// </summary>
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AuthLiteManagementForm());
        }
    }
}
