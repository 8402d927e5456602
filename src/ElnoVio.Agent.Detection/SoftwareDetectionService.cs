/*
 * Runs each injected software detector, merges their findings into one list and logs per-detector
 * and total counts; a detector that throws is logged and skipped. Find repeats the full scan on
 * every call.
 */
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Detection;

public sealed class SoftwareDetectionService
{
    private readonly IEnumerable<ISoftwareDetector> _detectors;
    private readonly ILogger<SoftwareDetectionService> _logger;

    public SoftwareDetectionService(IEnumerable<ISoftwareDetector> detectors,
        ILogger<SoftwareDetectionService> logger)
    {
        _detectors = detectors;
        _logger = logger;
    }

    public IReadOnlyList<DetectedSoftware> DetectAll()
    {
        var results = new List<DetectedSoftware>();

        foreach (var detector in _detectors)
        {
            try
            {
                // If Detect throws, nothing from that detector is added, since AddRange runs only
                // after it returns.
                var found = detector.Detect();
                results.AddRange(found);
                _logger.LogDebug("{Detector} found {Count} installations", detector.SoftwareName, found.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Detector {Name} threw an exception", detector.SoftwareName);
            }
        }

        _logger.LogInformation("Total detected software: {Count}", results.Count);
        return results;
    }

    /// <summary>
    /// Returns the first match in detector order, ignoring case on both name and version, or null
    /// when none match.
    /// </summary>
    public DetectedSoftware? Find(string name, string version)
        => DetectAll().FirstOrDefault(s =>
            s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            s.Version.Equals(version, StringComparison.OrdinalIgnoreCase));
}
