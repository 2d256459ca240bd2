using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using log4net;
using log4net.Config;
using Melvator.AuthLite.Audit;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.WindowsRegistry;
using Microsoft.Win32;

namespace Melvator.AuthLite.Service.Install
{
  /// <summary>
  ///   Installer implementation for the AuthLite service.
  /// </summary>
  /// <remarks>
  ///   Command Line Parameters
  ///   <list type="table">
  /// 	<listheader>
  /// 	  <term>Parameter</term>
  /// 	  <description>
  /// 		Description
  /// 	  </description>
  /// 	</listheader>
  /// 	<item>
  /// 	  <term>
  /// 		Verbose
  /// 	  </term>
  /// 	  <description>
  /// 		Causes verbose information to show during setup. Accepts a true or false string value. Defaults to false.
  /// 	  </description>
  /// 	</item>
  /// 	<item>
  /// 	  <term>
  /// 		ServiceRestartDelay
  /// 	  </term>
  /// 	  <description>
  /// 		The number of seconds before the AuthLite service should be restarted on failure. Default: 5.
  /// 	  </description>
  /// 	</item>
  ///   </list>
  /// </remarks>
  [RunInstaller(true)]
  public class AuthLiteServiceInstaller : Installer
  {
    private const string PARM_VERBOSE = "Verbose";
    private const string PARM_RESTART_DELAY = "ServiceRestartDelay";
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///   Used to denote verbose information should be displayed during setup.
    /// </summary>
    private bool verbose = false;
    private ServiceInstaller serviceInstaller;
    private ServiceProcessInstaller processInstaller;
    private EventLogInstaller eventLogInstaller;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion
    
    private string prelog = "";

    /// <summary>
    /// Milliseconds. The default of 5000 equals the 5-second default for the command-line
    /// parameter.
    /// </summary>
    private uint restartDelay = (1000 * 5);

    /// <summary>
    ///   Initializes a new instance of the <see cref="AuthLiteServiceInstaller"/> class.
    /// </summary>
    public AuthLiteServiceInstaller()
      : base()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();

      // Attach our event handlers (in order).
      BeforeInstall += new InstallEventHandler(SetParameters);
      // Handlers run in the order they are attached, so the protection setting is written before
      // restart is configured.
      AfterInstall += new InstallEventHandler(ConfigureStrongProtectionSetting);
      AfterInstall += new InstallEventHandler(ConfigureServiceRestart);

      // Configure the service process to run under the Network Service account.
      processInstaller = new ServiceProcessInstaller();
      processInstaller.Account = ServiceAccount.NetworkService;

      // Configure the Windows service.
      serviceInstaller = new NonDumbServiceInstaller();
      serviceInstaller.ServiceName = "AuthLite";
      serviceInstaller.DisplayName = "AuthLite OTP Authentication Service";
      serviceInstaller.Description = "Processes AuthLite authentication requests.";
      serviceInstaller.StartType = ServiceStartMode.Automatic;

      // Constructor progress is buffered in prelog and only written in SetParameters, once the
      // verbose flag is known.
      prelog += "Constructor\r\n";
      // Only add the service dependency if the computer is joined to a domain.
      try
      {
        using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain())
        {
          prelog += string.Format("Domain is {0}\r\n", domain.Name);
        }
        // On a domain-joined computer the service depends on netlogon, so it starts after that
        // service.
        serviceInstaller.ServicesDependedOn = new string[] { "netlogon" };
      }
      catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
      {
        // No domain
        prelog += "No domain\r\n";
      }
      catch (System.Security.Authentication.AuthenticationException e)
      {
        // Authentication and directory COM errors mean a domain exists but could not be queried,
        // so the dependency is still added. Any other exception leaves the service with no
        // dependency.
        serviceInstaller.ServicesDependedOn = new string[] { "netlogon" };
        prelog += string.Format("CAUGHT AuthenticationException {0}\r\n", e.ToString());
      }
      catch (System.DirectoryServices.DirectoryServicesCOMException e)
      {
        serviceInstaller.ServicesDependedOn = new string[] { "netlogon" };
        prelog += string.Format("CAUGHT DirectoryServicesCOMException {0}\r\n", e.ToString());
      }
      catch (Exception e)
      {
        prelog += string.Format("CAUGHT EXCEPTION {0}\r\n", e.ToString());
      }

      // Configure the event log for the audit log.
      eventLogInstaller = new EventLogInstaller();
      // Registers the audit log's event source so AuditLog can write entries under the service
      // account.
      eventLogInstaller.Source = AuditLog.SourceName;
      eventLogInstaller.Log = AuditLog.LogName;

      // Add the installers.
      Installers.Add(serviceInstaller);
      Installers.Add(processInstaller);
      Installers.Add(eventLogInstaller);
    }

    /// <summary>
    ///   This is the first handler called (in order) for the Install sequence. This is a good place to set AuthLiteContext like things.
    /// </summary>
    /// <param name="sender">Installer</param>
    /// <param name="args">InstallEventArgs</param>
    /// <list type="table">
    ///   <listheader>
    ///     <term>Parameter</term>
    ///     <description>Description</description>
    ///   </listheader>
    ///   <item>
    ///     <term>Verbose</term>
    ///     <description>Causes verbose information to show during setup. Accepts a true or false string value. Defaults to false.</description>
    ///   </item>
    /// </list>
    private void SetParameters(object sender, InstallEventArgs args)
    {
      // Mono's installutil sets no context: take the parameters from its command line.
      if (Context == null) { Context = new InstallContext(null, Array.ConvertAll(Environment.GetCommandLineArgs(), a => a.TrimStart('/', '-'))); }

      // IsParameterTrue is false when Verbose is absent, so verbose output is off unless
      // explicitly asked for.
      verbose = Context.IsParameterTrue(PARM_VERBOSE);
      LogVerbose(prelog, "");
    }

    /// <summary>
    ///   This is the second handler called (in order) for the Install sequence. This method requires that the Network Service have at least Read access to the local registry.
    /// </summary>
    /// <param name="sender">Installer</param>
    /// <param name="args">InstallEventArgs</param>
    private void ConfigureStrongProtectionSetting(object sender, InstallEventArgs args)
    {
      bool strongProtect = false;
      string machine = Environment.MachineName;
      LogVerbose("Machine name: {0}", machine);

      using (AuthLite.DataStore.WindowsRegistry.RegistryDataStore store = new AuthLite.DataStore.WindowsRegistry.RegistryDataStore())
      {
        store.Connect();

        foreach (string resource in store.ListAuthLiteKeys())
        {
          AuthLiteKey key;

          LogVerbose("Retrieving data: {0}", resource);
          key = store.RetrieveAuthLiteKey(resource, AuthLiteKey.Fields.Key | AuthLiteKey.Fields.WindowsPassword);
          // A key belongs to a local account when its Domain equals the machine name, ignoring
          // case.
          if (machine.Equals(key.Domain, StringComparison.InvariantCultureIgnoreCase))
          {
            AuthLiteHash hash;

            LogVerbose("Found local user: {0}\\{1}", key.Domain, key.Username);
            hash = store.RetrieveHash(key.Username, key.Domain);
            if (hash == null)
            {
              // Found a local user that does not have a password hash.  We need to set the
              // strong protection setting that the service will use at startup.
              LogVerbose("No hash for local user: {0}\\{1}", key.Domain, key.Username);
              strongProtect = true;
              // One local user with no stored hash is enough to turn protection on, so the scan
              // stops here.
              break;
            }
            else
            {
              LogVerbose("Found hash for local user: {0}\\{1}", key.Domain, key.Username);
            }
          }
        }
      }

      using (RegistryKey settingsKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(AuthLiteServiceCore.SETTINGS_REGISTRY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree))
      {
        string strongProtectionForLocalAccounts = settingsKey.GetValue("StrongProtectionForLocalAccounts") as string;

        // Convert.ToBoolean(null) is false, so a missing value counts as false, while a
        // non-boolean string throws FormatException. A value already true is never lowered to
        // false.
        if (Convert.ToBoolean(strongProtectionForLocalAccounts))
        {
          LogVerbose("StrongProtectionForLocalAccounts already set to true.  Nothing was changed.");
        }
        else
        {
          Context.LogMessage(string.Format("Setting StrongProtectionForLocalAccounts: {0}", strongProtect));
          // Stored as the string "true" or "false" to match the read above.
          settingsKey.SetValue("StrongProtectionForLocalAccounts", strongProtect.ToString().ToLowerInvariant(), RegistryValueKind.String);
        }
      }
    }

    /// <summary>
    ///   This is the last handler called (in order) for the Install sequence.
    /// </summary>
    /// <param name="sender">Installer</param>
    /// <param name="args">InstallEventArgs</param>
    private void ConfigureServiceRestart(object sender, InstallEventArgs args)
    {
      // The parameter is in seconds, for example 30 becomes 30000 ms. uint.Parse throws on
      // negative or non-numeric text, and the multiplication is unchecked.
      if (Context.Parameters.ContainsKey(PARM_RESTART_DELAY)) { restartDelay = (uint.Parse(Context.Parameters[PARM_RESTART_DELAY]) * 1000); }
      
      LogVerbose("Opening Service Control Manager...");
      IntPtr scmHandle = ServiceNative.OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
      try
      {
        if (scmHandle == IntPtr.Zero)
        {
          throw new Win32Exception("Unable to open Service Control Manager.");
        }

        LogVerbose("Successfully opened Service Control Manager.  Opening AuthLite service...");

        IntPtr serviceHandle = ServiceNative.OpenService(scmHandle, serviceInstaller.ServiceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);
        try
        {
          if (serviceHandle == IntPtr.Zero)
          {
            throw new Win32Exception("Unable to open AuthLite service.");
          }

          LogVerbose("Successfully opened AuthLite Service.");

          // Holds the single SC_ACTION that lpsaActions points to. It must stay allocated until
          // ChangeServiceConfig2 returns, which is why it is freed in the outer finally.
          IntPtr actionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SC_ACTION)));
          try
          {
            SC_ACTION action = new SC_ACTION();
            action.Type = SC_ACTION_TYPE.SC_ACTION_RESTART;
            action.Delay = restartDelay;

            Marshal.StructureToPtr(action, actionsPtr, false);

            SERVICE_FAILURE_ACTIONS failureActions = new SERVICE_FAILURE_ACTIONS();
            // A reset period of 0 means the failure count is never reset.
            failureActions.dwResetPeriod = 0; // Infinite
            // Windows repeats the last action for failures beyond the list, so this single restart
            // action covers every failure.
            failureActions.cActions = 1;
            failureActions.lpsaActions = actionsPtr;

            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
            try
            {
              Marshal.StructureToPtr(failureActions, buffer, false);
              LogVerbose("Changing AuthLite Service configuration to automatically restart on failure...");
              
              int result = ServiceNative.ChangeServiceConfig2(serviceHandle, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, buffer);
              if (result == 0)
              {
                    // The parameterless Win32Exception takes the last Win32 error code.
                    throw new Win32Exception();
              }

              LogVerbose("Successfully changed service configuration to restart on failure.");
            }
            finally
            {
              Marshal.FreeHGlobal(buffer);
            }
          }
          finally
          {
            Marshal.FreeHGlobal(actionsPtr);
          }
        }
        finally
        {
          // Handles are closed in reverse order of opening, and only when the open succeeded.
          if (serviceHandle != IntPtr.Zero)
          {
            ServiceNative.CloseServiceHandle(serviceHandle);
          }
        }
      }
      finally
      {
        if (scmHandle != IntPtr.Zero)
        {
          ServiceNative.CloseServiceHandle(scmHandle);
        }
      }
    }

    /// <summary>
    ///   Logs the message and optional arguments when the configured parameter verbose is true.
    /// </summary>
    /// <param name="message">Message format to log.</param>
    /// <param name="args">Format arguments for message format.</param>
    private void LogVerbose(string message, params object[] args)
    {
      if (verbose) { Context.LogMessage(string.Format(message, args)); }
    }
  }
}
