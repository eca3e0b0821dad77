// Stand-in for the CAM system's post-processor kernel: the operation and frame items.
using System.Collections.Generic;
using System.Globalization;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.G;

namespace ZalsaNia.Cam.NC.PostProcessors.Kernel.DB.Items
{
  public class PPOperation
  {
    public bool CompensationInverted { get; set; }
    public bool ArcsInverted { get; set; }
    public PPContext Context { get; set; }
  }

  public class PPFrame
  {
    public PPGeoFrame Frame { get; set; }
  }

  /// <summary>
  /// The NAME=VALUE words of one toolpath line.
  /// </summary>
  public class PPContext
  {
    private readonly Dictionary<string, string> words;

    internal PPContext(Dictionary<string, string> inWords)
    {
      words = inWords;
    }

    /// <summary>
    /// Null when the line doesn't give it.
    /// </summary>
    internal string GetDataText(string inName) => words.GetValueOrDefault(inName);

    /// <summary>
    /// NaN when the line doesn't give it or gives no number.
    /// </summary>
    public double GetDataValue(string inName)
    {
      return double.TryParse(GetDataText(inName), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
    }
  }
}
