/*
 * Clears every environment variable whose name starts, ignoring case, with one of the listed
 * runtime prefixes, then sets PSModulePath to the Windows PowerShell modules folder under the
 * system directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class EvnolioProcessEnvironment
{
    private static readonly string[] BlockedPrefixes =
    {
        "COR_",
        "CORECLR_",
        "COMPLUS_",
        "APPDOMAIN_MANAGER_",
        "DOTNET_STARTUP_HOOKS"
    };

    public static void Harden()
    {
        var names = new List<string>();

        foreach (var key in Environment.GetEnvironmentVariables().Keys)
        {
            names.Add(Convert.ToString(key) ?? string.Empty);
        }

        foreach (var name in names)
        {
            foreach (var prefix in BlockedPrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Environment.SetEnvironmentVariable(name, null);
                    // The variable is already removed, so the remaining prefixes are not checked.
                    break;
                }
            }
        }

        // PSModulePath is replaced outright rather than appended to, so any earlier value is
        // dropped.
        Environment.SetEnvironmentVariable(
            "PSModulePath",
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "Modules"));
    }
}
