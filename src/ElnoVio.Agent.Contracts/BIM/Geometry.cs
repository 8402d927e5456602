namespace ElnoVio.Agent.Contracts.BIM;

/// <summary>A point in model coordinates.</summary>
public sealed record Point3D(double X, double Y, double Z);

/// <summary>A displacement in model coordinates.</summary>
public sealed record Vector3D(double X, double Y, double Z);

/// <summary>A BIM element as a host reports it.</summary>
public sealed record ElementDto
{
    public required string Id { get; init; }
    public string? ElementType { get; init; }
    public string? Profile { get; init; }
    public string? Material { get; init; }
    public string? Class { get; init; }
}

/// <summary>A beam to create between two points.</summary>
public sealed record BeamDto(Point3D Start, Point3D End, string Profile, string Material);

/// <summary>A plate to create from its contour.</summary>
public sealed record PlateDto(IReadOnlyList<Point3D> Contour, double Thickness, string Material);
