// Stand-in for the CAM system's post-processor kernel: its angle helpers.
using System;

namespace ZalsaNia.Cam.NC.PostProcessors.Kernel.SX
{
  public static class UtilMath
  {
    /// <summary>
    /// The angle in degrees brought into [inMin, inMax).
    /// </summary>
    public static double AngleMinToMax(double inAngle, double inMin, double inMax)
    {
      var range = inMax - inMin;
      return inAngle - range * Math.Floor((inAngle - inMin) / range);
    }

    public static double Angle0To360(double inAngle) => AngleMinToMax(inAngle, 0, 360);
  }
}
