// Stand-in for the CAM system's Fanuc post-processor base and for the kernel's run of a post: the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB.Items;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.G;

namespace ZalsaNia.Cam.NC.PostProcessors.Bases.Fanuc
{
  public class PostProcessorBaseFanuc
  {
    #region DATA
    /// <summary>
    /// The machine parameters, by section.
    /// </summary>
    private readonly Dictionary<string, PPContext> parameters = new();
    /// <summary>
    /// Keyed by kind and name, e.g. "BEFORE DEFINE_OPERATION_BEGIN".
    /// </summary>
    private readonly Dictionary<string, List<Func<string, bool>>> delegates = new();
    private PPContext line;
    #endregion DATA

    #region PPDATA
    protected PPData ORIGIN, IS_SPINDLE_PART, G_WORK_PLANE, IS_WORK_PLANE_XY, IS_WORK_PLANE_YZ, IS_WORK_PLANE_ZX, G_CUTCOM;
    protected PPData GOTO_X, GOTO_Y, GOTO_Z, GOTO_A, X_CENTER, Y_CENTER, Z_CENTER, PART_GOTO_X, PART_GOTO_Y, PART_GOTO_Z;
    protected PPData HOME_X, HOME_Y, HOME_Z, IS_MOVE_TO_PLANE, IS_CCS_TO_START;
    #endregion PPDATA

    /// <summary>
    /// In the order made, which is the order printed.
    /// </summary>
    protected OrderedDictionary<string, PPData> PPDataList { get; } = new();
    protected PPOperation CurrentOperation { get; private set; }
    /// <summary>
    /// Null when the operation gives no frame.
    /// </summary>
    protected PPFrame CurrentFrame { get; private set; }

    #region LOAD
    public virtual void LoadNewPPData()
    {
      ORIGIN = AddPPData("ORIGIN");
      IS_SPINDLE_PART = AddPPData("IS_SPINDLE_PART");
      G_WORK_PLANE = AddPPData("G_WORK_PLANE");
      IS_WORK_PLANE_XY = AddPPData("IS_WORK_PLANE_XY");
      IS_WORK_PLANE_YZ = AddPPData("IS_WORK_PLANE_YZ");
      IS_WORK_PLANE_ZX = AddPPData("IS_WORK_PLANE_ZX");
      G_CUTCOM = AddPPData("G_CUTCOM");
      GOTO_X = AddPPData("GOTO_X");
      GOTO_Y = AddPPData("GOTO_Y");
      GOTO_Z = AddPPData("GOTO_Z");
      GOTO_A = AddPPData("GOTO_A");
      X_CENTER = AddPPData("X_CENTER");
      Y_CENTER = AddPPData("Y_CENTER");
      Z_CENTER = AddPPData("Z_CENTER");
      PART_GOTO_X = AddPPData("PART_GOTO_X");
      PART_GOTO_Y = AddPPData("PART_GOTO_Y");
      PART_GOTO_Z = AddPPData("PART_GOTO_Z");
      HOME_X = AddPPData("HOME_X");
      HOME_Y = AddPPData("HOME_Y");
      HOME_Z = AddPPData("HOME_Z");
      IS_MOVE_TO_PLANE = AddPPData("IS_MOVE_TO_PLANE");
      IS_CCS_TO_START = AddPPData("IS_CCS_TO_START");
    }

    public virtual void LoadParameters()
    {
    }

    public virtual void InitializeGenerate()
    {
    }

    public virtual void LoadDelegateDatabaseData()
    {
    }

    public virtual void LoadDelegateDatabaseEvent()
    {
    }

    public virtual void LoadDelegateEvent()
    {
    }

    protected PPData AddPPData(string inName)
    {
      var data = new PPData(inName);
      PPDataList.Add(inName, data);
      return data;
    }

    /// <summary>
    /// NaN when the machine file lacks it.
    /// </summary>
    protected double GetParameterValue(string inSection, string inName)
    {
      return parameters.TryGetValue(inSection, out var section) ? section.GetDataValue(inName) : double.NaN;
    }

    protected void AddDelegateDatabaseValueChange(string inName, Action<PPData> inDelegate)
    {
      AddDelegate("VALUE " + inName, name =>
      {
        inDelegate(PPDataList[name]);
        return true;
      });
    }

    protected void AddDelegateDatabaseEvent(string inEvent, Func<string, bool> inDelegate) => AddDelegate("DATABASE " + inEvent, inDelegate);

    protected void AddDelegateEventBeforeExecute(string inEvent, Func<string, bool> inDelegate) => AddDelegate("BEFORE " + inEvent, inDelegate);

    protected void AddDelegateEventAfterExecute(string inEvent, Func<string, bool> inDelegate) => AddDelegate("AFTER " + inEvent, inDelegate);

    private void AddDelegate(string inKey, Func<string, bool> inDelegate)
    {
      if (!delegates.TryGetValue(inKey, out var list))
        delegates[inKey] = list = new List<Func<string, bool>>();
      list.Add(inDelegate);
    }
    #endregion LOAD

    #region CURRENT LINE
    /// <summary>
    /// Null when the current toolpath line doesn't give it; "EVENT" is the line's event.
    /// </summary>
    protected string DatabaseText(string inName) => line.GetDataText(inName);

    /// <summary>
    /// NaN when the current toolpath line doesn't give it or gives no number.
    /// </summary>
    protected double DatabaseValue(string inName) => line.GetDataValue(inName);
    #endregion CURRENT LINE

    #region GENERATE
    /// <summary>
    /// Loads the post, then runs it on each toolpath line and writes one block a line.
    /// </summary>
    public void Generate(TextReader inMachine, TextReader inToolpath, TextWriter ioOutput)
    {
      var section = new Dictionary<string, string>();
      string text;
      while ((text = inMachine.ReadLine()) != null)
      {
        text = text.Trim();
        if (text.StartsWith('[') && text.EndsWith(']'))
          parameters[text[1..^1]] = new PPContext(section = new Dictionary<string, string>());
        else if (text.Split('=', 2) is [var name, var value])
          section[name.Trim()] = value.Trim();
      }

      LoadNewPPData();
      LoadParameters();
      LoadDelegateDatabaseData();
      LoadDelegateDatabaseEvent();
      LoadDelegateEvent();
      InitializeGenerate();
      while ((text = inToolpath.ReadLine()) != null)
      {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length > 0 && !tokens[0].StartsWith('#'))
          GenerateLine(tokens, ioOutput);
      }
    }

    private void GenerateLine(string[] inTokens, TextWriter ioOutput)
    {
      var eventName = inTokens[0];
      var words = new Dictionary<string, string> { ["EVENT"] = eventName };
      foreach (var word in inTokens.Skip(1).Select(x => x.Split('=', 2)))
        words[word[0]] = word[1];
      line = new PPContext(words);
      if (eventName == "OPERATION_BEGIN")
      {
        CurrentOperation = new PPOperation { Context = line };
        var frameX = words.GetValueOrDefault("FRAME_X")?.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        CurrentFrame = frameX == null ? null : new PPFrame { Frame = new PPGeoFrame(new PPGeoVector(frameX[0], frameX[1], frameX[2])) };
      }

      foreach (var data in PPDataList.Values)
        data.KeepOld();
      var given = words.Keys.Where(PPDataList.ContainsKey).ToList();
      foreach (var name in given)
      {
        var data = PPDataList[name];
        var value = line.GetDataValue(name);
        data.DatabaseText = words[name];
        if (words[name].Length == 0)
          data.DataVoid();
        else if (double.IsNaN(value))
          data.Text = words[name];
        else
          data.Value = value;
      }
      foreach (var name in given)
        RunDelegates("VALUE " + name, name);

      RunDelegates("DATABASE " + eventName, eventName);
      var postEvent = "DEFINE_" + eventName;
      RunDelegates("BEFORE " + postEvent, postEvent);
      var block = new StringBuilder(eventName);
      foreach (var data in PPDataList.Values.Where(x => x.IsToPrint))
      {
        block.Append(' ').Append(data.Name).Append('=').Append(data.Printed);
        data.Generate();
      }
      ioOutput.WriteLine(block);
      RunDelegates("AFTER " + postEvent, postEvent);
    }

    private void RunDelegates(string inKey, string inName)
    {
      foreach (var execute in delegates.GetValueOrDefault(inKey) ?? new List<Func<string, bool>>())
        execute(inName);
    }
    #endregion GENERATE
  }
}
