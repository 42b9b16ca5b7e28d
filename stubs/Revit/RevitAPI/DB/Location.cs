// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB;

public class XYZ
{
    public static readonly XYZ Zero = new(0, 0, 0);

    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>Where the project sits in the shared coordinates; lengths in feet, the angle in radians.</summary>
public class ProjectPosition
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    {
        EastWest = eastWest;
        NorthSouth = northSouth;
        Elevation = elevation;
        Angle = angle;
    }

    public double EastWest { get; set; }
    public double NorthSouth { get; set; }
    public double Elevation { get; set; }
    public double Angle { get; set; }
}

public class ProjectLocation
{
    private readonly Document _document;
    private ProjectPosition _position = new(0, 0, 0, 0);

    internal ProjectLocation(Document document) { _document = document; }

    public ProjectPosition GetProjectPosition(XYZ point) =>
        new(_position.EastWest, _position.NorthSouth, _position.Elevation, _position.Angle);

    public void SetProjectPosition(XYZ point, ProjectPosition position)
    {
        var old = _position;
        _document.Changing(() => _position = old);
        _position = new ProjectPosition(position.EastWest, position.NorthSouth, position.Elevation, position.Angle);
    }
}
