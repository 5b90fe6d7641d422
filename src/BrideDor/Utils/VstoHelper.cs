/*
 * Turns a local or UNC file path into a file URL and appends the vstolocal suffix, which gives the
 * Manifest value for an Office add-in registry key.
 */
using System.IO;
using System.Text;

namespace BrideDor.Utils
{
	internal static class VstoHelper
	{
		public static string BuildManifestPath(string vstoFilePath)
		{
			// Should look like this: "file:///C:/path/vsto.vsto|vstolocal"
			return FilePathToFileUrl(vstoFilePath) + "|vstolocal";
		}

		private static string FilePathToFileUrl(string filePath)
		{
			StringBuilder uri = new StringBuilder();
			foreach (char c in filePath)
			{
				if (c == '&')
				{
					uri.Append(string.Format("%{0:X2}", (int)c));
				}
				else if (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
				{
					uri.Append('/');
				}
				else
				{
					uri.Append(c);
				}
			}
			// A path that starts with two separators, such as \\server\share\a.vsto, becomes
			// //server/share/a.vsto and gets only "file:" in front.
			if (uri.Length >= 2 && uri[0] == '/' && uri[1] == '/') // UNC path
				uri.Insert(0, "file:");
			else
				uri.Insert(0, "file:///");

			return uri.ToString();
		}
	}
}
