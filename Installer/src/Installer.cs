/*
 * Registers a COM-visible assembly after installation commits and unregisters it on uninstall,
 * loading it by full display name each time. After either step it deletes the cached Enum subkeys
 * of two component categories under the current user's registry.
 */
using System;
using System.ComponentModel;

using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.Win32;

namespace VADSD {


  [RunInstaller(true)]
  public class Installer : System.Configuration.Install.Installer {
    public override void Uninstall(System.Collections.IDictionary savedState) {
      base.Uninstall(savedState);

      RegistrationServices regService = new RegistrationServices();
      regService.UnregisterAssembly(VisualADSDetectorAssembly);

      InvalidateExplorerBarsList();
    }

    public static void Main() {
    }

    /// <summary>
    /// Loading by full strong name requires the exact version and token to be resolvable, otherwise
    /// Load throws.
    /// </summary>
    private Assembly VisualADSDetectorAssembly {
      get {
        return AppDomain.CurrentDomain.Load(
          "Visual ADS Detector, Version=1.0.0, Culture=neutral, "
          + "PublicKeyToken=643A02E5EB1E5328, Custom=null"
        );
      }
    }

    /// <summary>
    /// Registration waits for OnCommitted, so it runs only after the whole install has succeeded.
    /// </summary>
    protected override void OnCommitted(System.Collections.IDictionary savedState) {
      base.OnCommitted(savedState);

      RegistrationServices regService = new RegistrationServices();

      regService.RegisterAssembly(
        VisualADSDetectorAssembly, AssemblyRegistrationFlags.None
      );
      
      InvalidateExplorerBarsList();
    }

    protected void InvalidateExplorerBarsList() {
      // If either key is absent, OpenSubKey returns null and the resulting exception is swallowed
      // here, so uninstall and commit never fail on this cleanup.
      try {
        RegistryKey explorerBarCats = Registry.CurrentUser.OpenSubKey(
          "Software\\Microsoft\\Windows\\CurrentVersion"
          + "\\Explorer\\Discardable\\PostSetup\\Component Categories",
          true
        );
      
        // Passing false makes DeleteSubKey tolerate a missing Enum subkey.
        explorerBarCats.OpenSubKey(
          "{00021493-0000-0000-C000-000000000046}", true
        ).DeleteSubKey("Enum", false);
        explorerBarCats.OpenSubKey(
          "{00021494-0000-0000-C000-000000000046}", true
        ).DeleteSubKey("Enum", false);
      } catch(Exception) {}
    }
  }
}
