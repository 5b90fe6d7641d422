/*
 * Enables the TelroRia Word and Outlook add-ins for the current user, either silently with /s or
 * through a form. EnablePRITENO runs the steps in order: it stops if Word or Outlook is running,
 * then clears compatibleFrameworks from matching VSTO solution metadata, then writes the add-in
 * registry entries unless a Configure.exe install is found. Only after that does it clear Office's
 * disabled-items lists for versions 11.0 to 17.0 and add an embedded certificate to the current
 * user's Trusted Publishers store. Per-key registry writes go through TryAndSuppress, so a key
 * that fails is printed and skipped and the rest still run.
 */
using BrideDor.Utils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using EvleLio;

namespace EnableTelroRia
{
    internal static class Program
    {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
        private static void Main(string[] args)
        {
			// Only an exact first argument of /s skips the form. Exceptions from EnablePRITENO are
			// swallowed, but the Word/Outlook warning box can still appear.
			if (args.Any() && args[0] == "/s")
			{
				try
				{
					EnablePRITENO();
				}
				catch
				{
					// can't seem to enable add-in, exit silently
				}
			}
			else
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new frmEnablePRITENO());
			}
        }

        public static void ReEnable(string version)
        {
            // The false argument makes each delete do nothing when the key is absent, so every
            // version from the loop can be passed in.
            Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Office\" + version + @"\Word\Resiliency\DisabledItems", false);
            Registry.CurrentUser.DeleteSubKey(@"Software\WOW6432Node\Microsoft\Office\" + version + @"\Word\Resiliency\DisabledItems", false);
            Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Office\" + version + @"\Outlook\Resiliency\DisabledItems", false);
            Registry.CurrentUser.DeleteSubKey(@"Software\WOW6432Node\Microsoft\Office\" + version + @"\Outlook\Resiliency\DisabledItems", false);
        }

		/// <summary>
		/// Prints the exception to the console and returns normally, so callers never see the
		/// failure of any single action.
		/// </summary>
		private static void TryAndSuppress(Action act)
		{
			try
			{
				act();
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}

		private static void ClearMetadata()
		{
			using (var metaData = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\VSTO\SolutionMetadata", true))
			{
				if (metaData == null)
					return;

				// Only value names that contain TelroRia are used. The data of each such value
				// names a subkey of SolutionMetadata.
				foreach (var valueName in metaData.GetValueNames().Where(n => n.Contains("TelroRia")))
				{
					TryAndSuppress(() =>
					{
						var subkey = metaData.GetValue(valueName).ToString();

						using (var solutionKey = metaData.OpenSubKey(subkey, true))
						{
							// The null check skips a reference to a subkey that doesn't exist.
							// DeleteValue still throws when compatibleFrameworks is missing, and
							// TryAndSuppress absorbs that.
							solutionKey?.DeleteValue("compatibleFrameworks");
						}
					});
				}
			}
		}

		/// <summary>
		/// Creates or opens the Addins key under rootKey and passes it on. The IOException for
		/// missing files and the null-key exception are both logged and skipped.
		/// </summary>
		private static void WriteAddInRegistryEntry(string regPath, RegistryKey rootKey, string vstoFileName)
		{
			TryAndSuppress(() =>
			{
				using (var addinsKey = rootKey.CreateSubKey(regPath))
				{
					if (addinsKey != null)
					{
						SetAddinLoadBehavior(addinsKey, vstoFileName);
					}
					else
					{
						throw new Exception($"Unable to create registry key - [{rootKey.Name}\\{regPath}]");
					}
				}
			});
		}

		private static void WriteRegistryStringValue(RegistryKey rootKey, string regPath, string valueName,
			string value)
		{
			TryAndSuppress(() =>
			{
				using (var key = rootKey.CreateSubKey(regPath))
				{
					if (key != null)
					{
						key.SetValue(valueName, value);
					}
					else
					{
						throw new Exception($"Unable to create registry key - [{rootKey.Name}\\{regPath}]");
					}
				}
			});
		}

        /// <summary>
        /// Returns false only if one of the HKLM deletions throws, for example when access is
        /// denied. Failures inside the write helpers are suppressed, so it still returns true.
        /// </summary>
        public static bool SetupRegistryKeys()
        {
            try
            {
	            // Clear the old keys that are in HKEY_LOCAL_MACHINE
	            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Office\Word\Addins\TelroRia", false);
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Office\Outlook\Addins\TelroRia", false);
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\Wow6432Node\Microsoft\Office\Word\Addins\TelroRia", false);
	            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Wow6432Node\Microsoft\Office\Outlook\Addins\TelroRia", false);

				// Write the Word and Outlook entries (32 and 64 bit)
				WriteAddInRegistryEntry(@"SOFTWARE\Microsoft\Office\Word\Addins", Registry.CurrentUser, "PRITENOWordAddin.vsto");
	            // HKCU gets both the native and the WOW6432Node paths, and each Office app gets
	            // its own manifest file name.
	            WriteAddInRegistryEntry(@"SOFTWARE\Microsoft\Office\Outlook\Addins", Registry.CurrentUser, "PRITENOOutlookAddin.vsto");
				WriteAddInRegistryEntry(@"SOFTWARE\WOW6432Node\Microsoft\Office\Word\Addins", Registry.CurrentUser, "PRITENOWordAddin.vsto");
	            WriteAddInRegistryEntry(@"SOFTWARE\WOW6432Node\Microsoft\Office\Outlook\Addins", Registry.CurrentUser, "PRITENOOutlookAddin.vsto");

                // Turn on .NET security (32/ 64 bit)		
                WriteRegistryStringValue(Registry.LocalMachine, @"SOFTWARE\MICROSOFT\.NETFramework\Security\TrustManager\PromptingLevel", @"MyComputer", "Enabled");

				// A 32-bit process writing to HKLM can be redirected to the 32-bit view, so on
				// 64-bit Windows the value is written again through the explicit 64-bit view.
				if (Environment.Is64BitOperatingSystem)
				{
					using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
						WriteRegistryStringValue(baseKey, @"SOFTWARE\MICROSOFT\.NETFramework\Security\TrustManager\PromptingLevel", @"MyComputer", "Enabled");
				}

                return true;
            }
            catch
            {
                return false;
            }
        }

		private static void SetAddinLoadBehavior(RegistryKey registryKey, string vstoFileName)
		{
			// Word and Outlook both point at the same install directory,
			// %LOCALAPPDATA%\TelroRia\TelroRia, and differ only in the .vsto file.
			using (var keyPRITENO = registryKey.CreateSubKey("TelroRia"))
			{
				if (keyPRITENO != null)
				{
					var installDir = Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
						@"TelroRia\TelroRia");

					// Both checks throw before any value is written, so an existing TelroRia key is
					// created but left without entries when the files are missing.
					if (!Directory.Exists(installDir))
						throw new IOException($"[{installDir}] - installation directory does not exists");

					string manifestFile = Path.Combine(installDir, vstoFileName);

					if (!File.Exists(manifestFile)) throw new IOException($"[{installDir}] - manifest file does not exists");

					keyPRITENO.SetValue("ApplicationName", @"TelroRia for Microsoft Office", RegistryValueKind.String);
					keyPRITENO.SetValue("Description", @"TelroRia for Microsoft Office", RegistryValueKind.String);
					keyPRITENO.SetValue("FriendlyName", @"TelroRia for Microsoft Office", RegistryValueKind.String);
					keyPRITENO.SetValue("InstallPath", installDir, RegistryValueKind.String);
					keyPRITENO.SetValue("Manifest", VstoHelper.BuildManifestPath(manifestFile), RegistryValueKind.String);
					// In Office's add-in registry scheme, a LoadBehavior of 3 means the add-in is
					// loaded and loads at startup.
					keyPRITENO.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);

					// only need the WarmUp as a shortcut for a slow-running addin
					if (keyPRITENO.Name.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						// The check uses the full key path, so both Outlook paths match and
						// neither Word path does.
						keyPRITENO.SetValue("WarmUp", 1, RegistryValueKind.DWord);
					}
				}
			}
		}

        /// <summary>
        /// Looks for a WordName value under the version's Word key in HKCU and then in HKLM, each
        /// in the native and the WOW6432Node path. The first hit wins, and any exception counts as
        /// not installed.
        /// </summary>
        private static bool WordVersionInstalled(string version)
        {
            try
            {
                return HasValue(@"Software\Microsoft\Office\" + version + @"\Word\", "WordName", false)
                    || HasValue(@"Software\WOW6432Node\Microsoft\Office\" + version + @"\Word\", "WordName", false)
                    || HasValue(@"Software\Microsoft\Office\" + version + @"\Word\", "WordName", true)
                    || HasValue(@"Software\WOW6432Node\Microsoft\Office\" + version + @"\Word\", "WordName", true);
            }
            catch
            {
                return false;                
            }
        }

        private static bool HasValue(string subKeyPath, string valueName, bool localMachine)
        {
            // The key is opened read-only, and a missing key or a missing value both give false.
            var key = (localMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(subKeyPath);
            return key != null && key.GetValue(valueName) != null;
        }

        public static void EnablePRITENO()
        {
			if (CustomActions.CloseOfficeAppsPrompt())
			{
				ClearMetadata();
				// When Configure.exe exists, the registry setup is skipped but the re-enable and
				// certificate steps still run. Otherwise they run only if SetupRegistryKeys
				// returns true.
				if (IsSquirrelInstallation() || SetupRegistryKeys())
				{
					// v runs from 11 to 17, giving keys from 11.0 to 17.0, for example
					// Software\Microsoft\Office\16.0\Word\Resiliency\DisabledItems.
					for (int v = 11; v <= 17; v++)
					{
						ReEnable(v + ".0");
					}
					InstallCertificate();
				}
			}
        }

        private static void InstallCertificate()
        {
            try
            {
                byte[] cerBytes;
                // If the embedded resource is absent, the stream is null and CopyTo throws, and
                // the outer catch ignores that.
                using (var cerStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EnableTelroRia.lornelin.cer"))
                using (var memoryStream = new MemoryStream())
                {
                    cerStream.CopyTo(memoryStream);
                    cerBytes = memoryStream.ToArray();
                }

                var cert = new X509Certificate2(cerBytes);
                var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);

                try
                {
                    // The store is closed in the finally block even if Open or Add throws, and the
                    // outer catch then swallows the error.
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }
                finally
                {
                    store.Close();
                }
            }
            catch
            {
                // meh, give it a go
            }
        }

        private static bool IsSquirrelInstallation()
        {
            // Resolves to %LOCALAPPDATA%\TelroRiaOfficeAddIn\Configure.exe, and its presence marks
            // the other install layout.
            var configurePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelroRiaOfficeAddIn", "Configure.exe");

            return File.Exists(configurePath);
        }
    }
}
