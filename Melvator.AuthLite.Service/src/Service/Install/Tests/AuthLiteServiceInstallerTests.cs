using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.WindowsRegistry;
using Microsoft.Win32;
using NUnit.Framework;

namespace Melvator.AuthLite.Service.Install.Tests
{
  /// <summary>
  ///   Runs the installer's handlers in the order installutil raises them, on the HKLM store the installer
  ///   reads (its only store); the test's key, hash and the setting's old value are put back afterwards.
  /// </summary>
  [TestFixture]
  public class AuthLiteServiceInstallerTests
  {
    private const string SETTING = "StrongProtectionForLocalAccounts";
    private readonly string id = Guid.NewGuid().ToString("N");
    private readonly string user = "installtest" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private object oldValue;

    private class Host : AuthLiteServiceInstaller
    {
      public string Run(params string[] parameters)
      {
        Context = new InstallContext(null, parameters);
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
          IDictionary state = new Hashtable();
          OnBeforeInstall(state);
          // The restart step after the setting calls the service control manager (advapi32), missing here.
          Assert.Throws<DllNotFoundException>(() => OnAfterInstall(state));
        }
        finally
        {
          Console.SetOut(console);
        }
        return log.ToString();
      }
    }

    [SetUp]
    public void SetUp()
    {
      oldValue = Setting(null);
      Store(s => s.CreateAuthLiteKey(id, new AuthLiteKey { Username = user, Domain = Environment.MachineName }, AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain));
    }

    [TearDown]
    public void TearDown()
    {
      Store(s => { s.RemoveAuthLiteKey(id); s.RemoveHash(user, Environment.MachineName); });
      Setting(oldValue);
      using (RegistryKey hashes = Registry.LocalMachine.OpenSubKey(RegistryDataStore.HASH_PATH, true))
      using (RegistryKey domain = hashes.OpenSubKey(Environment.MachineName))
      {
        // RemoveHash leaves the domain key behind.
        if (domain != null && domain.SubKeyCount == 0) { hashes.DeleteSubKey(Environment.MachineName); }
      }
    }

    [Test]
    public void LocalUserWithoutHashTurnsProtectionOnAndItIsNeverLowered()
    {
      string log = new Host().Run("Verbose=true", "LogToConsole=true");
      Assert.AreEqual("true", Setting(null, false));
      StringAssert.Contains(string.Format("No hash for local user: {0}\\{1}", Environment.MachineName, user), log);

      Store(s => s.CreateHash(new AuthLiteHash { Username = user, Domain = Environment.MachineName, PasswordHash = "00" }));
      new Host().Run();
      Assert.AreEqual("true", Setting(null, false));

      // "false" is only due when no other local user in the shared store lacks a hash.
      Store(s => Assume.That(s.ListAuthLiteKeys().Select(k => s.RetrieveAuthLiteKey(k, AuthLiteKey.Fields.Key)).All(k =>
        !Environment.MachineName.Equals(k.Domain, StringComparison.OrdinalIgnoreCase) || s.RetrieveHash(k.Username, k.Domain) != null)));
      Setting(null);
      new Host().Run();
      Assert.AreEqual("false", Setting(null, false));
    }

    /// <summary>
    ///   Mono's registry keeps each open key's own copy of its values, so every step opens the keys anew.
    /// </summary>
    private static void Store(Action<RegistryDataStore> action)
    {
      using (RegistryDataStore store = new RegistryDataStore()) { action(store); }
    }

    /// <summary>
    ///   Returns the setting and, when asked, replaces it with <paramref name="value"/> (null removes it).
    /// </summary>
    private static object Setting(object value, bool replace = true)
    {
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryDataStore.SETTINGS_PATH))
      {
        object old = key.GetValue(SETTING);
        if (replace && value == null) { key.DeleteValue(SETTING, false); }
        else if (replace) { key.SetValue(SETTING, value); }
        return old;
      }
    }
  }
}
