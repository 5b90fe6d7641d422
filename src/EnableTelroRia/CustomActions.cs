/*
 * Checks whether Word or Outlook is running before the add-in is enabled, and warns the user in a
 * message box if either one is.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace EnableTelroRia
{
    public class CustomActions
	{
		public static bool CloseOfficeAppsPrompt()
		{
			if (MicrosoftWordRunning() || MicrosoftOutlookRunning())
			{
				MessageBox.Show(
					"You must shut Microsoft Word and Outlook before you can continue with your installation. If you don't then you may need to re-start your computer to complete the installation.",
					"Close Word and Outlook",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information,
					MessageBoxDefaultButton.Button1,
					MessageBoxOptions.ServiceNotification);

				// False makes EnablePRITENO skip every later step, including the registry,
				// re-enable and certificate steps.
				return false;
			}

			return true;
		}

		private static bool MicrosoftWordRunning()
		{
			foreach (var process in Process.GetProcesses())
			{
				// The name is lower-cased and matched by prefix, and the first match ends the
				// scan.
				if (process.ProcessName.ToLower().StartsWith("winword"))
				{
					return true;
				}
			}

			return false;
		}

		private static bool MicrosoftOutlookRunning()
		{
			foreach (var process in Process.GetProcesses())
			{
				if (process.ProcessName.ToLower().StartsWith("outlook"))
				{
					return true;
				}
			}

			return false;
		}
	}
}
