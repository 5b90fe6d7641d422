/*
 * Gives the executing assembly's three-part version, and the slash a URL needs before appending,
 * with null treated as empty.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace EvleLio
{
    public static class CommonUtils
    {
        public static string GetCurrentAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        public static string GetUrlSeparator(string url)
        {
            return (url ?? "").EndsWith("/") ? "" : "/";
        }
    }
}
