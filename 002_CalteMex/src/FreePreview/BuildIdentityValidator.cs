/*
 * Checks at startup that the running assembly carries the build metadata of the Free edition,
 * returning false with a user-facing message at the first mismatch. Metadata attributes are
 * collected into a dictionary, then the edition, the presence of a configuration, the distribution
 * id and the configuration name are checked in that order.
 */
using CalteMex.Distribution;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FreePreview;

internal static class BuildIdentityValidator
{
    private const string EditionMetadataKey = "CalteMex.Build.Edition";
    private const string ConfigurationMetadataKey = "CalteMex.Build.Configuration";
    private const string DistributionMetadataKey = "CalteMex.Build.Distribution";

    /// <summary>
    /// Uses the entry assembly, or this class's own assembly when GetEntryAssembly returns null.
    /// </summary>
    public static bool TryValidateBuildIdentity(out string message) =>
        TryValidateBuildIdentity(Assembly.GetEntryAssembly() ?? typeof(BuildIdentityValidator).Assembly, out message);

    internal static bool TryValidateBuildIdentity(Assembly assembly, out string message)
    {
        message = string.Empty;
        // Attributes with blank keys are dropped. Repeated keys keep the last attribute's value,
        // and a null value is stored as empty, so later lookups never see null.
        IReadOnlyDictionary<string, string> metadata = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => !string.IsNullOrWhiteSpace(attribute.Key))
            .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value ?? string.Empty, StringComparer.Ordinal);
        // Edition must be exactly "Free"; a missing key and a different value produce the same
        // message.
        if (!metadata.TryGetValue(EditionMetadataKey, out string? edition) || !string.Equals(edition, "Free", StringComparison.Ordinal))
        {
            message = "The compiled CalteMex edition identity does not match the assembly build metadata. The application will close before opening collection data.";
            return false;
        }

        if (!metadata.TryGetValue(ConfigurationMetadataKey, out string? configuration) || string.IsNullOrWhiteSpace(configuration))
        {
            message = "The CalteMex build configuration metadata is missing. The application will close before opening collection data.";
            return false;
        }

        if (!metadata.TryGetValue(DistributionMetadataKey, out string? distribution) || !string.Equals(distribution, CalteMexDistribution.DistributionId, StringComparison.Ordinal))
        {
            message = "The compiled CalteMex distribution identity does not match the assembly build metadata. The application will close before opening collection data.";
            return false;
        }

        // Only these two exact, case-sensitive names pass; any other non-blank configuration, such
        // as "Debug", fails here.
        bool expectedConfiguration = configuration == "Release-Free" || configuration == "Release";
        if (!expectedConfiguration)
        {
            message = $"CalteMex {"Free"} was packaged from unexpected configuration " +
                $"'{configuration}'. The application will close before opening collection data.";
            return false;
        }

        return true;
    }
}
