// Stand-in for the CAM system's post-processor kernel: a named post data item.
using System;
using System.Globalization;

namespace ZalsaNia.Cam.NC.PostProcessors.Kernel.DB
{
  /// <summary>
  /// Holds a number or a text; setting one clears the other.
  /// </summary>
  public class PPData
  {
    private double value = double.NaN;
    private string text;
    private double oldValue = double.NaN;
    /// <summary>
    /// What it last printed; null when forgotten.
    /// </summary>
    private string generated;

    public PPData(string inName)
    {
      Name = inName;
    }

    public string Name { get; }

    /// <summary>
    /// The raw text the toolpath gave it.
    /// </summary>
    public string DatabaseText { get; set; }

    /// <summary>
    /// Added to Value when printed.
    /// </summary>
    public double FiveAxisOffsetValue { get; set; }

    public double Value
    {
      get => value;
      set
      {
        this.value = value;
        text = null;
      }
    }

    public string Text
    {
      get => text;
      set
      {
        text = value;
        this.value = double.NaN;
      }
    }

    public bool IsDataVoid() => text == null && double.IsNaN(value);

    public void DataVoid()
    {
      Text = null;
      generated = null;
    }

    /// <summary>
    /// True when Value is what it was before the current toolpath line; two NaN are equal.
    /// </summary>
    public bool IsSameOldAndNew() => value.Equals(oldValue);

    public void Generate()
    {
      generated = Printed;
    }

    public void GeneratedDataVoid()
    {
      generated = null;
    }

    internal bool IsToPrint => !IsDataVoid() && Printed != generated;

    /// <summary>
    /// Its Text, or Value plus the offset with at most 4 decimals and never -0.
    /// </summary>
    internal string Printed
    {
      get
      {
        if (text != null)
          return text;
        var number = Math.Round(value + FiveAxisOffsetValue, 4);
        return (number == 0 ? 0 : number).ToString("0.####", CultureInfo.InvariantCulture);
      }
    }

    internal void KeepOld()
    {
      oldValue = value;
    }
  }
}
