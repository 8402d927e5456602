/*
 * Contract for a component that reports installed copies of one software product.
 */
using System.Collections.Generic;

namespace ElnoVio.Agent.Detection;

public interface ISoftwareDetector
{
    string SoftwareName { get; }
    IReadOnlyList<DetectedSoftware> Detect();
}
