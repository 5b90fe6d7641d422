/*
 * Checks Program.EnablePRITENO against a user profile rebuilt before each test: a normal silent
 * run, a run while Word is running, a run beside a Squirrel install, a run with no install folder,
 * and a run through the form's button. PrepareUser wipes and reseeds the registry, the
 * TrustedPublisher store and the LocalApplicationData folders, so every test calls it first. It
 * only works if the tests run one at a time. The last two tests check the URL helpers on their
 * own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using BrideDor.Utils;
using EvleLio;
using Microsoft.Win32;
using Xunit;

// The tests share one registry, certificate store and LocalApplicationData.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnableTelroRia.Tests
{
	public class EnableTelroRiaTests
	{
		private const string Office = @"Software\Microsoft\Office\";
		private const string Metadata = @"Software\Microsoft\VSTO\SolutionMetadata";
		private const string WordDisabled = Office + @"14.0\Word\Resiliency\DisabledItems";
		private const string OutlookDisabled = Office + @"16.0\Outlook\Resiliency\DisabledItems";
		private static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		private static readonly string InstallDir = Path.Combine(LocalData, "TelroRia", "TelroRia");
		private static readonly string[] AddinKeys =
		{
			@"SOFTWARE\Microsoft\Office\Word\Addins\TelroRia",
			@"SOFTWARE\Microsoft\Office\Outlook\Addins\TelroRia",
			@"SOFTWARE\WOW6432Node\Microsoft\Office\Word\Addins\TelroRia",
			@"SOFTWARE\WOW6432Node\Microsoft\Office\Outlook\Addins\TelroRia",
		};

		// A user with TelroRia's VSTO metadata and disabled items for two Office versions, and
		// when installed, the add-in's two manifests; no certificate and no PromptingLevel.
		private static void PrepareUser(bool installed)
		{
			// Deletes all of HKCU\Software; false means a key that is already missing throws
			// nothing.
			Registry.CurrentUser.DeleteSubKeyTree("Software", false);
			// Removing .NETFramework under HKLM leaves no PromptingLevel, so the silent-run test
			// can see it being written.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MICROSOFT\.NETFramework", false);
			foreach (var dir in new[] { "TelroRia", "TelroRiaOfficeAddIn" }.Select(d => Path.Combine(LocalData, d)))
				if (Directory.Exists(dir)) Directory.Delete(dir, true);
			var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			// Empties TrustedPublisher so the certificate check can only pass if the run adds the
			// certificate.
			store.RemoveRange(new X509Certificate2Collection(store.Certificates));
			store.Close();

			var metadata = Registry.CurrentUser.CreateSubKey(Metadata);
			// Links the Word manifest URL to a solution id; the test expects the run to remove the
			// compatibleFrameworks value under that id.
			metadata.SetValue("file:///C:/TelroRia/PRITENOWordAddin.vsto", "{solution}");
			metadata.CreateSubKey("{solution}").SetValue("compatibleFrameworks", "<frameworks />");
			// Disabled items are seeded for Word 14.0 and Outlook 16.0, so clearing has to cover
			// more than one Office version.
			Registry.CurrentUser.CreateSubKey(WordDisabled).SetValue("item", 1);
			Registry.CurrentUser.CreateSubKey(OutlookDisabled).SetValue("item", 1);
			if (installed)
			{
				Directory.CreateDirectory(InstallDir);
				File.WriteAllText(Path.Combine(InstallDir, "PRITENOWordAddin.vsto"), "");
				File.WriteAllText(Path.Combine(InstallDir, "PRITENOOutlookAddin.vsto"), "");
			}
		}

		private static RegistryKey Key(string path) => Registry.CurrentUser.OpenSubKey(path);

		private static void AssertDisabledItemsCleared()
		{
			Assert.Null(Key(WordDisabled));
			Assert.Null(Key(OutlookDisabled));
		}

		[Fact]
		public void SilentRunEnablesTheAddIn()
		{
			PrepareUser(true);

			Program.EnablePRITENO();

			Assert.Null(Key(Metadata + @"\{solution}").GetValue("compatibleFrameworks"));
			AssertDisabledItemsCleared();
			foreach (var path in AddinKeys)
			{
				var key = Key(path);
				var outlook = path.Contains("Outlook");
				Assert.Equal("TelroRia for Microsoft Office", key.GetValue("FriendlyName"));
				Assert.Equal(Path.Combine(LocalData, @"TelroRia\TelroRia"), key.GetValue("InstallPath"));
				// Manifest must be a file URL ending in the matching PRITENO manifest name plus
				// |vstolocal.
				Assert.Matches(@"^file:///.*/PRITENO" + (outlook ? "Outlook" : "Word") + @"Addin\.vsto\|vstolocal$", (string)key.GetValue("Manifest"));
				Assert.Equal(3, key.GetValue("LoadBehavior"));
				// Only the Outlook keys get WarmUp = 1; on the Word keys it must stay absent.
				Assert.Equal(outlook ? (object)1 : null, key.GetValue("WarmUp"));
			}
			Assert.Equal("Enabled", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\.NETFramework\Security\TrustManager\PromptingLevel").GetValue("MyComputer"));
			var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Subject == "CN=lornelin");
			store.Close();
		}

		[Fact]
		public void RunningWordShowsTheMessageAndWritesNothing()
		{
			PrepareUser(true);
			var winword = Path.Combine(LocalData, "winword");
			// A copy of /bin/sleep named winword acts as a running Word; the argument "60" keeps
			// it alive for 60 seconds.
			File.Copy("/bin/sleep", winword, true);
			var word = Process.Start(winword, "60");
			var closed = 0;
			// This Windows Forms timer ticks only while a message loop is pumping, such as the
			// loop of the message form. Each tick closes and counts every open form.
			var timer = new Timer { Interval = 500 };
			timer.Tick += (sender, e) =>
			{
				foreach (var form in Application.OpenForms.Cast<Form>().ToList())
				{
					form.Close();
					closed++;
				}
			};
			timer.Start();
			try
			{
				Program.EnablePRITENO();
			}
			finally
			{
				timer.Stop();
				word.Kill();
			}

			// Exactly one form must have appeared, and the metadata, disabled items and add-in key
			// must all be left as they were.
			Assert.Equal(1, closed);
			Assert.NotNull(Key(Metadata + @"\{solution}").GetValue("compatibleFrameworks"));
			Assert.NotNull(Key(WordDisabled));
			Assert.Null(Key(AddinKeys[0]));
		}

		[Fact]
		public void SquirrelInstallWritesNoAddInKeyButClearsDisabledItems()
		{
			PrepareUser(true);
			// An existing Configure.exe here stands for a Squirrel install, so the run skips the
			// add-in keys but still clears the disabled items.
			Directory.CreateDirectory(Path.Combine(LocalData, "TelroRiaOfficeAddIn"));
			File.WriteAllText(Path.Combine(LocalData, "TelroRiaOfficeAddIn", "Configure.exe"), "");

			Program.EnablePRITENO();

			Assert.All(AddinKeys, path => Assert.Null(Key(path)));
			AssertDisabledItemsCleared();
		}

		[Fact]
		public void MissingInstallFolderLeavesTheAddInKeysEmpty()
		{
			PrepareUser(false);

			Program.EnablePRITENO();

			// Without the install folder the keys are still created, but with no values.
			Assert.All(AddinKeys, path => Assert.Empty(Key(path).GetValueNames()));
			AssertDisabledItemsCleared();
		}

		[Fact]
		public void EnableButtonEnablesTheAddInAndClosesTheWindow()
		{
			PrepareUser(true);
			var form = new frmEnablePRITENO();
			form.Show();

			// Single throws unless the form holds exactly one button.
			form.Controls.OfType<Button>().Single().PerformClick();

			Assert.Equal(3, Key(AddinKeys[0]).GetValue("LoadBehavior"));
			// Closing a form opened with Show disposes it.
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void BuildManifestPathEncodesAmpersandsAndKeepsUncHosts()
		{
			// & becomes %26, and a leading "dir/" gets three slashes, while "//server" keeps its
			// host.
			Assert.Equal("file:///dir/R%26D.vsto|vstolocal", VstoHelper.BuildManifestPath("dir/R&D.vsto"));
			Assert.Equal("file://server/share/a.vsto|vstolocal", VstoHelper.BuildManifestPath("//server/share/a.vsto"));
		}

		[Fact]
		public void CommonUtilsGivesUrlSeparatorAndItsOwnVersion()
		{
			// The separator is "" only when the URL already ends in "/", and "/" otherwise,
			// including for null.
			Assert.Equal("/", CommonUtils.GetUrlSeparator(null));
			Assert.Equal("", CommonUtils.GetUrlSeparator("https://host/"));
			Assert.Equal("/", CommonUtils.GetUrlSeparator("https://host"));
			Assert.Equal(typeof(CommonUtils).Assembly.GetName().Version.ToString(3), CommonUtils.GetCurrentAssemblyVersion());
		}
	}
}
