/*
 * Returns a setting from a EVNOLIO_ environment variable or its PARKSAFE_ counterpart, after
 * checking that each name carries its required prefix. The canonical value wins. A blank legacy
 * value is ignored. An empty string comes back when neither variable holds non-whitespace text.
 */
using System;

public static class EvnolioConfigurationAliases
{
    public static string Resolve(string canonicalName, string legacyName)
    {
        if (string.IsNullOrWhiteSpace(canonicalName)
            || !canonicalName.StartsWith("EVNOLIO_", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Der kanonische Variablenname muss mit EVNOLIO_ beginnen.",
                nameof(canonicalName));
        }

        if (string.IsNullOrWhiteSpace(legacyName)
            || !legacyName.StartsWith("PARKSAFE_", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Der Legacy-Variablenname muss mit PARKSAFE_ beginnen.",
                nameof(legacyName));
        }

        // An unset variable becomes empty, so unset and whitespace-only values are treated alike.
        var canonicalValue = Environment.GetEnvironmentVariable(canonicalName) ?? string.Empty;
        var legacyValue = Environment.GetEnvironmentVariable(legacyName) ?? string.Empty;
        var hasCanonical = !string.IsNullOrWhiteSpace(canonicalValue);
        var hasLegacy = !string.IsNullOrWhiteSpace(legacyValue);

        // Both set to the same text, for example "1", passes; text that differs even only in case,
        // such as "On" and "on", throws.
        if (hasCanonical && hasLegacy
            && !string.Equals(canonicalValue, legacyValue, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Widerspruechliche Konfiguration: " + canonicalName + " und " +
                legacyName + " sind beide gesetzt.");
        }

        if (hasCanonical)
        {
            return canonicalValue;
        }

        if (hasLegacy)
        {
            return legacyValue;
        }

        return string.Empty;
    }
}
