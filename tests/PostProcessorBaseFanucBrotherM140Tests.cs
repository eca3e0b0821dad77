/*
 * Tests run the Brother M140 post through Generate with an in-memory machine file and toolpath,
 * then check the printed lines by index. Run is the shared entry, and Machine and TurnPlusY are
 * shared fixtures. Block 0 is always the first OPERATION_BEGIN, and each later index follows one
 * toolpath line. The nested post clears each operation's context, so tests can check output when
 * that context is null.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalsaNia.Cam.NC.PostProcessors.Bases.Fanuc.Brother.Tests
{
  /// <summary>
  /// Each test runs the post through the host's entry and reads the printed blocks, one a toolpath line.
  /// </summary>
  public class PostProcessorBaseFanucBrotherM140Tests
  {
    /// <summary>
    /// Gives main origin 54 and a Brother origin 55 for A at -90; the origin test checks this swap.
    /// </summary>
    private const string Machine = "[ISO]\nmain_origin=54\n[BROTHER_SPECIFIC]\nturn_origin_A-90=55";
    /// <summary>
    /// A spindle-part operation at A=0 whose frame X points along +Y; the trailing newline lets
    /// tests append move lines.
    /// </summary>
    private const string TurnPlusY = "OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A=0 FRAME_X=0,1,0\n";

    /// <summary>
    /// A post that clears the context the host gives each operation.
    /// </summary>
    private class PostWithoutOperationContext : PostProcessorBaseFanucBrotherM140
    {
      public override void LoadDelegateDatabaseEvent()
      {
        // Sets the context to null on every OPERATION_BEGIN; the RPM test uses this to check that
        // no flag is printed without a context.
        AddDelegateDatabaseEvent("OPERATION_BEGIN", _ => { CurrentOperation.Context = null; return true; });
        base.LoadDelegateDatabaseEvent();
      }
    }

    /// <summary>
    /// Uses the default machine and a fresh post unless the caller passes others.
    /// </summary>
    private static string[] Run(string inToolpath, string inMachine = Machine, PostProcessorBaseFanucBrotherM140 inPost = null)
    {
      var output = new StringWriter();
      (inPost ?? new PostProcessorBaseFanucBrotherM140()).Generate(new StringReader(inMachine), new StringReader(inToolpath), output);
      // Splitting on Environment.NewLine gives one entry per printed line, so an index matches a
      // toolpath line.
      return output.ToString().Split(Environment.NewLine);
    }

    [Theory]
    [InlineData("", "LEFT", "41")]
    [InlineData("", "RIGHT", "42")]
    [InlineData("IS_SPINDLE_PART=1 AXIS_A=0", "LEFT", "141")]
    [InlineData("IS_SPINDLE_PART=1 AXIS_A=0 FRAME_X=0,1,0", "LEFT", "142")]
    [InlineData("IS_SPINDLE_PART=1 AXIS_A=0 FRAME_X=0,1,0", "RIGHT", "141")]
    public void CutterCompensation(string inOperation, string inSide, string inCode)
    {
      // Block 1 is the move that follows the operation block at index 0.
      var blocks = Run($"OPERATION_BEGIN {inOperation}\nGOTO,FEEDRATE GOTO_X=0 GOTO_Y=0 GOTO_Z=0 G_CUTCOM={inSide}");
      Assert.Contains($"G_CUTCOM={inCode}", blocks[1]);
    }

    /// <summary>
    /// Each case traces the point (10,0,5). A +Y frame prints Y=10 with axis code 2 and plane 19,
    /// and a -Y frame at A=360 prints Y=-10. No frame, or frame (1,0,1), leaves the point unchanged
    /// with code 1 and plane 18. At A=90 the point becomes (0,5,-10).
    /// </summary>
    [Theory]
    [InlineData("AXIS_A=0 FRAME_X=0,1,0", "2", "19", "GOTO_X=0 GOTO_Y=10 GOTO_Z=5")]
    [InlineData("AXIS_A=360 FRAME_X=0,-1,0", "2", "19", "GOTO_X=0 GOTO_Y=-10 GOTO_Z=5")]
    [InlineData("AXIS_A=0", "1", "18", "GOTO_X=10 GOTO_Y=0 GOTO_Z=5")]
    [InlineData("AXIS_A=0 FRAME_X=1,0,1", "1", "18", "GOTO_X=10 GOTO_Y=0 GOTO_Z=5")]
    [InlineData("AXIS_A=90", "3", "19", "GOTO_X=0 GOTO_Y=5 GOTO_Z=-10")]
    public void TurningSetUp(string inOperation, string inAxisCode, string inPlane, string inPoint)
    {
      var blocks = Run($"OPERATION_BEGIN IS_SPINDLE_PART=1 {inOperation}\nGOTO,FEEDRATE GOTO_X=10 GOTO_Y=0 GOTO_Z=5");
      Assert.Contains($"BROTHER_TURN_CCS_AXIS={inAxisCode}", blocks[0]);
      Assert.Contains($"G_WORK_PLANE={inPlane}", blocks[1]);
      Assert.Contains(inPoint, blocks[1]);
    }

    [Fact]
    public void LinearMovesPrintTheAxesThatMoveInTheTurningFrame()
    {
      var blocks = Run(TurnPlusY +
        "GOTO,FEEDRATE GOTO_X=10 GOTO_Y=0 GOTO_Z=5\n" +
        "GOTO,FEEDRATE GOTO_X=10 GOTO_Y=0 GOTO_Z=5\n" +
        "GOTO,AXIS,FRAME,FEEDRATE GOTO_X=20 GOTO_Y=0 GOTO_Z=5 AXIS_X_FRAME=20\n" +
        "GOTO,AXIS,FRAME,FEEDRATE GOTO_X=20 GOTO_Y=0 GOTO_Z=5 AXIS_Z_FRAME=5\n" +
        "GOTO,AXIS,PART,FEEDRATE GOTO_X=30 GOTO_Y=0 GOTO_Z=5 AXIS_X_PART=30 AXIS_Y_PART=0 AXIS_Z_PART=5\n" +
        "GOTO,AXIS,FRAME,FEEDRATE GOTO_X=40 GOTO_Y=0 GOTO_Z=5 AXIS_X_FRAME=40 HOME_X=0");
      // Only the first move is flagged; block 2 repeats the same point and is not.
      Assert.Contains("IS_MOVE_TO_PLANE=1", blocks[1]);
      Assert.DoesNotContain("IS_MOVE_TO_PLANE", blocks[2]);
      // Toolpath X=20 prints as Y in the turning frame, and only the axis that moved is printed.
      Assert.Equal("GOTO,AXIS,FRAME,FEEDRATE GOTO_Y=20 IS_MOVE_TO_PLANE=1", blocks[3]);
      Assert.Equal("GOTO,AXIS,FRAME,FEEDRATE GOTO_Z=5 IS_MOVE_TO_PLANE=1", blocks[4]);
      // Part coordinates turn the same way, so X=30 becomes PART_GOTO_Y=30.
      Assert.Contains("PART_GOTO_X=0 PART_GOTO_Y=30 PART_GOTO_Z=5", blocks[5]);
      Assert.Equal("GOTO,AXIS,FRAME,FEEDRATE HOME_X=0", blocks[6]);
    }

    [Fact]
    public void ArcsAreTurnedOnASpindlePartOnly()
    {
      var blocks = Run(TurnPlusY +
        "ARC,FEEDRATE GOTO_X=10 GOTO_Y=0 GOTO_Z=5 X_CENTER=5 Y_CENTER=0 Z_CENTER=5\n" +
        "OPERATION_BEGIN IS_SPINDLE_PART= AXIS_A=0 FRAME_X=0,1,0\n" +
        "ARC,FEEDRATE GOTO_X=20 GOTO_Y=0 GOTO_Z=5 X_CENTER=15 Y_CENTER=0 Z_CENTER=5");
      Assert.Contains("GOTO_X=0 GOTO_Y=10 GOTO_Z=5 X_CENTER=0 Y_CENTER=5 Z_CENTER=5", blocks[1]);
      // An empty IS_SPINDLE_PART gives no axis code, and the arc below it keeps the toolpath
      // frame.
      Assert.DoesNotContain("BROTHER_TURN_CCS_AXIS", blocks[2]);
      // The arc prints just GOTO_X and X_CENTER, the only values that changed from the previous
      // arc.
      Assert.Equal("ARC,FEEDRATE GOTO_X=20 X_CENTER=15", blocks[3]);
    }

    [Fact]
    public void RpmStartIsFlaggedOnceAnOperation()
    {
      const string move = "GOTO,FEEDRATE GOTO_X=10 GOTO_Y=0 GOTO_Z=5 GOTO_A=0\n";
      var blocks = Run(
        "OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A=0\n" + move + move + move +
        "OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A=0\n" + move +
        "OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A=0 IS_CCS_TO_START=1\n" + move +
        "OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A=10 IS_CCS_TO_START=\n" + move);
      var flagged = Enumerable.Range(0, blocks.Length).Where(i => blocks[i].Contains("IS_BROTHER_RPM_TO_START=1"));
      // The flag lands on block 2 in the first operation and block 5 in the second. It is absent
      // from the IS_CCS_TO_START=1 operation and from the A=10 one.
      Assert.Equal(new[] { 2, 5 }, flagged);
      var withoutContext = Run("OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A=0\n" + move + move, inPost: new PostWithoutOperationContext());
      Assert.DoesNotContain("IS_BROTHER_RPM_TO_START", withoutContext[2]);
    }

    [Theory]
    [InlineData(Machine, "-90", "ORIGIN=55")]
    [InlineData("[ISO]\nmain_origin=54", "-90", "ORIGIN=54")]
    [InlineData(Machine, "0", "ORIGIN=1")]
    public void OriginSwapsAtAMinus90UntilOperationEnd(string inMachine, string inAxisA, string inOrigin)
    {
      var blocks = Run($"OPERATION_BEGIN IS_SPINDLE_PART=1 AXIS_A={inAxisA} ORIGIN=1\nOPERATION_END\nOPERATION_BEGIN", inMachine);
      Assert.Contains(inOrigin, blocks[0]);
      // Block 2 is the OPERATION_BEGIN after OPERATION_END; it prints ORIGIN=1 again only when the
      // origin was swapped.
      Assert.Equal(inOrigin != "ORIGIN=1", blocks[2].Contains("ORIGIN=1"));
    }
  }
}
