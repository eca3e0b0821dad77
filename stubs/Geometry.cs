// Stand-in for the CAM system's post-processor kernel: its geometry, handed on to MathNet.Spatial.
using System;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;

namespace ZalsaNia.Cam.NC.PostProcessors.Kernel.G
{
  public static class PPGeo
  {
    public const double LinearPrecision = 0.001;
    private const double AngularPrecision = 1e-6;

    /// <summary>
    /// Degrees, with no modulo 360: callers normalise first.
    /// </summary>
    public static bool IsAngleEqual(double inAngle1, double inAngle2) => Math.Abs(inAngle1 - inAngle2) < AngularPrecision;
  }

  public class PPGeoPoint
  {
    private Point3D point;

    public PPGeoPoint(double inX, double inY, double inZ)
    {
      point = new Point3D(inX, inY, inZ);
    }

    public double X => point.X;
    public double Y => point.Y;
    public double Z => point.Z;

    public void Transform(PPGeoTransform inTransform)
    {
      point = inTransform.Matrix.Transform(point);
    }
  }

  public class PPGeoVector
  {
    private const double ParallelPrecision = 1e-9;

    public PPGeoVector(double inX, double inY, double inZ)
    {
      Unit = UnitVector3D.Create(inX, inY, inZ);
    }

    internal UnitVector3D Unit { get; }

    /// <summary>
    /// In either direction.
    /// </summary>
    public bool IsParallelTo(PPGeoVector inVector) => Unit.IsParallelTo(inVector.Unit, ParallelPrecision);

    public bool IsParallelSameDirectionTo(PPGeoVector inVector) => IsParallelTo(inVector) && Unit.DotProduct(inVector.Unit) > 0;
  }

  /// <summary>
  /// Its matrix turns coordinates in the frame into absolute ones.
  /// </summary>
  public class PPGeoFrame
  {
    internal CoordinateSystem Matrix { get; private set; } = new CoordinateSystem();

    /// <summary>
    /// The absolute frame.
    /// </summary>
    public PPGeoFrame()
    {
    }

    /// <summary>
    /// A frame whose X runs along the vector, its Y and Z completing it.
    /// </summary>
    internal PPGeoFrame(PPGeoVector inXVector)
    {
      var x = inXVector.Unit;
      var y = x.Orthogonal;
      Matrix = new CoordinateSystem(Point3D.Origin, x, y, x.CrossProduct(y));
    }

    public PPGeoVector XVector => new PPGeoVector(Matrix.XAxis.X, Matrix.XAxis.Y, Matrix.XAxis.Z);

    public void RotateAroundAbsoluteAxis(PPGeoPoint inPoint, PPGeoVector inAxis, double inDegrees)
    {
      Matrix = PPGeoTransform.Rotation(inPoint, inAxis, inDegrees).Transform(Matrix);
    }
  }

  public class PPGeoTransform
  {
    private const double IdentityPrecision = 1e-9;

    internal CoordinateSystem Matrix { get; private set; } = new CoordinateSystem();

    public void SetIdentity()
    {
      Matrix = new CoordinateSystem();
    }

    /// <summary>
    /// Turns points by the angle about the axis through the point.
    /// </summary>
    public void SetRotation(PPGeoPoint inPoint, PPGeoVector inAxis, double inDegrees)
    {
      Matrix = Rotation(inPoint, inAxis, inDegrees);
    }

    /// <summary>
    /// Turns a point's coordinates in frame inFrom into its coordinates in frame inTo.
    /// </summary>
    public void SetTransform(PPGeoFrame inFrom, PPGeoFrame inTo)
    {
      Matrix = inTo.Matrix.Invert().Transform(inFrom.Matrix);
    }

    public PPGeoTransform GetRotationTransform()
    {
      return new PPGeoTransform { Matrix = new CoordinateSystem(Point3D.Origin, Matrix.XAxis, Matrix.YAxis, Matrix.ZAxis) };
    }

    public bool IsIdentity() => Matrix.Equals(new CoordinateSystem(), IdentityPrecision);

    internal static CoordinateSystem Rotation(PPGeoPoint inPoint, PPGeoVector inAxis, double inDegrees)
    {
      var offset = new Vector3D(inPoint.X, inPoint.Y, inPoint.Z);
      return CoordinateSystem.Translation(offset)
        .Transform(CoordinateSystem.Rotation(Angle.FromDegrees(inDegrees), inAxis.Unit))
        .Transform(CoordinateSystem.Translation(offset.Negate()));
    }
  }
}
