/*
 * Adapts a Fanuc post-processor to turning on a spindle part. At operation begin, the A-axis angle
 * and the current frame's X vector pick a CCS axis code, a work plane (18 or 19) and a rotation
 * transform, all kept in shared fields. Point and arc events then run GOTO points and arc centers
 * through that transform and store the difference as five-axis offsets, and they may flag an RPM
 * start. Cutter compensation codes follow the inversion flag set at operation begin. An A angle of
 * 270 swaps ORIGIN for a configured value for the length of the operation.
 */
using System;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB.Items;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.G;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.SX;

namespace ZalsaNia.Cam.NC.PostProcessors.Bases.Fanuc.Brother
{
  public partial class PostProcessorBaseFanucBrotherM140 : PostProcessorBaseFanuc
  {
    public override void LoadNewPPData()
    {
      base.LoadNewPPData();
      // Registered here so they exist before any event voids or sets them.
      IS_BROTHER_RPM_TO_START = AddPPData("IS_BROTHER_RPM_TO_START");
      BROTHER_TURN_CCS_AXIS = AddPPData("BROTHER_TURN_CCS_AXIS");
    }

    public override void LoadParameters()
    {
      base.LoadParameters();
      brotherTurnOriginAminus90 = GetParameterValue("BROTHER_SPECIFIC", "turn_origin_A-90");
      // When the Brother-specific value is absent (NaN), the ISO main origin is used instead.
      if (double.IsNaN(brotherTurnOriginAminus90))
        brotherTurnOriginAminus90 = GetParameterValue("ISO", "main_origin");
    }

    public override void InitializeGenerate()
    {
      base.InitializeGenerate();
      // These fields start as null, so this must run before any operation-begin or point event
      // reads them.
      brotherTurnTransfo = new PPGeoTransform();
      brotherP0 = new PPGeoPoint(0, 0, 0);
      brotherCaxis = new PPGeoVector(0, 0, 1);
      brotherYvector = new PPGeoVector(0, 1, 0);
      brotherTurnWorkplane = 18;
    }

    #region DELEGATE_DATABASEDATA
    public override void LoadDelegateDatabaseData()
    {
      base.LoadDelegateDatabaseData();
      // G_CUTCOM is recomputed whenever its database value changes.
      AddDelegateDatabaseValueChange("G_CUTCOM", BrotherGCutcomCalculate);
    }

    /// <summary>
    /// LEFT maps to 41 and RIGHT to 42, swapped when compensation is inverted, and raised by 100 on
    /// a spindle part. For example, LEFT with inversion on a spindle part gives 142. Any other text
    /// leaves the value as it is.
    /// </summary>
    private void BrotherGCutcomCalculate(PPData inPpData)
    {
      bool isSpindlePart = !IS_SPINDLE_PART.IsDataVoid();
      switch (inPpData.DatabaseText)
      {
        case "LEFT":
          if (CurrentOperation.CompensationInverted)
            inPpData.Value = isSpindlePart ? 142.0 : 42.0;
          else
            inPpData.Value = isSpindlePart ? 141.0 : 41.0;
          break;
        case "RIGHT":
          if (CurrentOperation.CompensationInverted)
            inPpData.Value = isSpindlePart ? 141.0 : 41.0;
          else
            inPpData.Value = isSpindlePart ? 142.0 : 42.0;
          break;
      }
    }
    #endregion DELEGATE_DATABASEDATA

    #region DELEGATE_EVENT_DATABASE
    public override void LoadDelegateDatabaseEvent()
    {
      base.LoadDelegateDatabaseEvent();
      // Operation begin resets the turning state, so every point and arc handler registered below
      // sees the transform for the current operation.
      AddDelegateDatabaseEvent("OPERATION_BEGIN", BrotherDatabaseOperationBegin);

      // Every linear and axis-move variant, with either feed mode, goes to BrotherTurnPoint. Arcs
      // and helices go to BrotherTurnArc.
      AddDelegateDatabaseEvent("GOTO,FEED_PER_REVOLUTION", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,FEEDRATE", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,FEED_PER_REVOLUTION", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,FEEDRATE", BrotherTurnPoint);
      AddDelegateDatabaseEvent("LINE,FEED_PER_REVOLUTION", BrotherTurnPoint);
      AddDelegateDatabaseEvent("LINE,FEEDRATE", BrotherTurnPoint);

      AddDelegateDatabaseEvent("HELIX,FEEDRATE", BrotherTurnArc);
      AddDelegateDatabaseEvent("HELIX,FEED_PER_REVOLUTION", BrotherTurnArc);
      AddDelegateDatabaseEvent("ARC,FEEDRATE", BrotherTurnArc);
      AddDelegateDatabaseEvent("ARC,FEED_PER_REVOLUTION", BrotherTurnArc);

      AddDelegateDatabaseEvent("GOTO,AXIS,FRAME,FEED_PER_REVOLUTION", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,FRAME,FEEDRATE", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,PART,FEED_PER_REVOLUTION", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,PART,FEEDRATE", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,MACHINE,FEED_PER_REVOLUTION", BrotherTurnPoint);
      AddDelegateDatabaseEvent("GOTO,AXIS,MACHINE,FEEDRATE", BrotherTurnPoint);
    }

    private bool BrotherDatabaseOperationBegin(string inPpEventName)
    {
      // Resets the offsets, the transform and the flags for each operation, so a non-spindle part
      // keeps an identity transform and zero offsets.
      brotherTurnIsCcsActive = false;
      IS_BROTHER_RPM_TO_START.DataVoid();
      brotherTurnTransfo.SetIdentity();
      GOTO_X.FiveAxisOffsetValue = 0.0;
      GOTO_Y.FiveAxisOffsetValue = 0.0;
      GOTO_Z.FiveAxisOffsetValue = 0.0;
      X_CENTER.FiveAxisOffsetValue = 0.0;
      Y_CENTER.FiveAxisOffsetValue = 0.0;
      Z_CENTER.FiveAxisOffsetValue = 0.0;
      BROTHER_TURN_CCS_AXIS.DataVoid();
      if (!IS_SPINDLE_PART.IsDataVoid() && CurrentOperation.Context != null)
      {

        // Normalized to -180..180 so that a context angle such as 360 also passes the zero test.
        var angleA = UtilMath.AngleMinToMax(CurrentOperation.Context.GetDataValue("AXIS_A"), -180, 180);
        if (PPGeo.IsAngleEqual(angleA, 0))
        {
          var turn_Z_angle = 0.0;
          var currentFrame = CurrentFrame;
          if (currentFrame != null)
          {
            var xvector = currentFrame.Frame.XVector;
            // An X vector along +Y gives +90 degrees about Z. Because the same-direction case is
            // tested first, the parallel test then catches -Y and gives -90.
            if (xvector.IsParallelSameDirectionTo(brotherYvector))
              turn_Z_angle = 90.0;
            else if (xvector.IsParallelTo(brotherYvector))
              turn_Z_angle = -90.0;
          }

          if (PPGeo.IsAngleEqual(turn_Z_angle, 0))
          {
            // Code 1 keeps the identity transform and the ZX plane (18).
            BROTHER_TURN_CCS_AXIS.Text = "1";
            brotherTurnWorkplane = 18;
          }
          else
          {
            // Code 2 uses the YZ plane and a ±90 degree rotation about Z. It also sets the arc and
            // compensation inversion flags, and BrotherGCutcomCalculate reads the latter.
            BROTHER_TURN_CCS_AXIS.Text = "2";
            brotherTurnWorkplane = 19;
            brotherTurnTransfo.SetRotation(brotherP0, brotherCaxis, turn_Z_angle);

            CurrentOperation.ArcsInverted = true; // add invert ARC
            CurrentOperation.CompensationInverted = true; // add invert CUTCOM
          }
        }
        else
        {
          // Code 3, used for any nonzero A: the frame is turned -90 degrees about Z, then by A
          // about -Y, and the transform maps the default frame onto it.
          BROTHER_TURN_CCS_AXIS.Text = "3";
          brotherTurnWorkplane = 19;
          var ccs = new PPGeoFrame();
          ccs.RotateAroundAbsoluteAxis(brotherP0, brotherCaxis, -90);
          ccs.RotateAroundAbsoluteAxis(brotherP0, new PPGeoVector(0, -1, 0), angleA);
          brotherTurnTransfo.SetTransform(new PPGeoFrame(), ccs);

          CurrentOperation.ArcsInverted = true; // add invert ARC
          CurrentOperation.CompensationInverted = true; // add invert CUTCOM
        }
      }

      return true;
    }

    private bool BrotherTurnPoint(string inPpEventName)
    {
      // Only spindle parts are changed. The work plane and RPM check come before the point
      // transform.
      if (!IS_SPINDLE_PART.IsDataVoid())
      {
        BrotherTurnSetWorkplane();
        BrotherTurnCheckRpmToStart();
        BrotherTurnTransformPoint();
        // Cleared on each event and set to 1 again only when some axis is found to move.
        IS_MOVE_TO_PLANE.DataVoid();
        string eventType = DatabaseText("EVENT"); // "GOTO,AXIS,FRAME," "GOTO,AXIS,PART," "GOTO,AXIS,MACHINE,"
        if (eventType.StartsWith("GOTO,AXIS,FRAME"))
        {
          // An axis counts as moving when its frame coordinate is present and that axis is not
          // being homed.
          bool moveX = !double.IsNaN(DatabaseValue("AXIS_X_FRAME")) && HOME_X.IsDataVoid();
          bool moveY = !double.IsNaN(DatabaseValue("AXIS_Y_FRAME")) && HOME_Y.IsDataVoid();
          bool moveZ = !double.IsNaN(DatabaseValue("AXIS_Z_FRAME")) && HOME_Z.IsDataVoid();
          BrotherTurnPoint("GOTO_", moveX, moveY, moveZ);
        }
        else if (eventType.StartsWith("GOTO,AXIS,PART"))
        {
          BrotherTurnTransformPointInPart();
          bool moveX = !double.IsNaN(DatabaseValue("AXIS_X_PART")) && HOME_X.IsDataVoid();
          bool moveY = !double.IsNaN(DatabaseValue("AXIS_Y_PART")) && HOME_Y.IsDataVoid();
          bool moveZ = !double.IsNaN(DatabaseValue("AXIS_Z_PART")) && HOME_Z.IsDataVoid();
          BrotherTurnPoint("PART_GOTO_", moveX, moveY, moveZ);
        }
        else if (!GOTO_X.IsSameOldAndNew() || !GOTO_Y.IsSameOldAndNew() || !GOTO_Z.IsSameOldAndNew())
        {
          IS_MOVE_TO_PLANE.Value = 1;
        }
      }

      return true;
    }

    private bool BrotherTurnArc(string inPpEventName)
    {
      if (!IS_SPINDLE_PART.IsDataVoid())
      {
        BrotherTurnSetWorkplane();
        BrotherTurnCheckRpmToStart();
        BrotherTurnTransformPoint();
        BrotherTurnTransformCenter();
      }

      return true;
    }

    /// <summary>
    /// Stores only the delta, so GOTO values keep the untransformed coordinate. For example, a
    /// transformed X of 10 with GOTO_X at 4 gives an offset of 6.
    /// </summary>
    private void BrotherTurnTransformPoint()
    {
      var point = new PPGeoPoint(
         DatabaseValue("GOTO_X"), DatabaseValue("GOTO_Y"), DatabaseValue("GOTO_Z"));
      point.Transform(brotherTurnTransfo);
      GOTO_X.FiveAxisOffsetValue = point.X - GOTO_X.Value;
      GOTO_Y.FiveAxisOffsetValue = point.Y - GOTO_Y.Value;
      GOTO_Z.FiveAxisOffsetValue = point.Z - GOTO_Z.Value;
    }

    /// <summary>
    /// In the part-coordinate variant, the transformed point is written directly into PART_GOTO
    /// rather than kept as an offset.
    /// </summary>
    private void BrotherTurnTransformPointInPart()
    {
      var point = new PPGeoPoint(
         DatabaseValue("GOTO_X"), DatabaseValue("GOTO_Y"), DatabaseValue("GOTO_Z"));
      point.Transform(brotherTurnTransfo);
      PART_GOTO_X.Value = point.X;
      PART_GOTO_Y.Value = point.Y;
      PART_GOTO_Z.Value = point.Z;
    }

    private void BrotherTurnTransformCenter()
    {
      var point = new PPGeoPoint(
         DatabaseValue("X_CENTER"), DatabaseValue("Y_CENTER"), DatabaseValue("Z_CENTER"));
      point.Transform(brotherTurnTransfo);
      X_CENTER.FiveAxisOffsetValue = point.X - X_CENTER.Value;
      Y_CENTER.FiveAxisOffsetValue = point.Y - Y_CENTER.Value;
      Z_CENTER.FiveAxisOffsetValue = point.Z - Z_CENTER.Value;
    }

    /// <summary>
    /// Applies the plane chosen at operation begin. Any value other than 18 or 19 leaves the plane
    /// data untouched.
    /// </summary>
    private void BrotherTurnSetWorkplane()
    {
      // 18 => ZX ; 19 => YZ
      switch (brotherTurnWorkplane)
      {
        case 18:
          G_WORK_PLANE.Value = 18;
          IS_WORK_PLANE_XY.DataVoid();
          IS_WORK_PLANE_YZ.DataVoid();
          IS_WORK_PLANE_ZX.Value = 1;
          break;

        case 19:
          G_WORK_PLANE.Value = 19;
          IS_WORK_PLANE_XY.DataVoid();
          IS_WORK_PLANE_YZ.Value = 1;
          IS_WORK_PLANE_ZX.DataVoid();
          break;
      }
    }

    /// <summary>
    /// Once the flag is set, the next event clears it and marks CCS active, which stops further
    /// checks in this operation. The flag is raised only while A is unchanged and equal to the
    /// context's A.
    /// </summary>
    private void BrotherTurnCheckRpmToStart()
    {
      if (!IS_BROTHER_RPM_TO_START.IsDataVoid())
      {
        IS_BROTHER_RPM_TO_START.DataVoid();
        brotherTurnIsCcsActive = true;
      }
      if (!IS_CCS_TO_START.IsDataVoid())
        brotherTurnIsCcsActive = true;
      if (brotherTurnIsCcsActive)
        return;

      if (!GOTO_A.IsSameOldAndNew())
        return;
      if (CurrentOperation.Context != null && PPGeo.IsAngleEqual(GOTO_A.Value, CurrentOperation.Context.GetDataValue("AXIS_A")))
        IS_BROTHER_RPM_TO_START.Value = 1;
    }

    private void BrotherTurnPoint(string inPrefix, bool inMoveX, bool inMoveY, bool inMoveZ)
    {
      bool moveX = inMoveX;
      bool moveY = inMoveY;
      bool moveZ = inMoveZ;
      // Remaps the requested axes through the rotation, so the flags describe axes after the
      // transform.
      BrotherTurnUpdateMovements(brotherTurnTransfo, ref moveX, ref moveY, ref moveZ);
      if (moveX)
        PPDataList[inPrefix + "X"].GeneratedDataVoid(); // remove old movements
      else
        PPDataList[inPrefix + "X"].Generate();
      if (moveY)
        PPDataList[inPrefix + "Y"].GeneratedDataVoid(); // remove old movements
      else
        PPDataList[inPrefix + "Y"].Generate();
      if (moveZ)
        PPDataList[inPrefix + "Z"].GeneratedDataVoid(); // remove old movements
      else
        PPDataList[inPrefix + "Z"].Generate();
      if (moveX || moveY || moveZ)
        IS_MOVE_TO_PLANE.Value = 1;
    }

    /// <summary>
    /// When some but not all axes move, each requested axis is probed through the rotation part to
    /// find which output axes it reaches. With a 90 degree turn about Z, (factor,0,0) becomes
    /// (0,factor,0), so an X-only move becomes Y-only. When all flags are equal, or the rotation is
    /// identity, the flags are left unchanged.
    /// </summary>
    private static void BrotherTurnUpdateMovements(PPGeoTransform inTransform, ref bool ioMoveX, ref bool ioMoveY, ref bool ioMoveZ)
    {
      if (ioMoveX == ioMoveY && ioMoveX == ioMoveZ)
        return;
      var transfo = inTransform.GetRotationTransform();
      if (transfo.IsIdentity())
        return;
      bool moveX = false;
      bool moveY = false;
      bool moveZ = false;
      // The probe is 100 times the precision, so a rotated component can clearly exceed the
      // precision threshold.
      double factor = 100 * PPGeo.LinearPrecision;
      // move in x
      if (ioMoveX)
      {
        var pt = new PPGeoPoint(factor, 0, 0);
        pt.Transform(transfo);
        if (Math.Abs(pt.X) > PPGeo.LinearPrecision)
          moveX = true;
        if (Math.Abs(pt.Y) > PPGeo.LinearPrecision)
          moveY = true;
        if (Math.Abs(pt.Z) > PPGeo.LinearPrecision)
          moveZ = true;
      }
      if (ioMoveY)
      {
        var pt = new PPGeoPoint(0, factor, 0);
        pt.Transform(transfo);
        if (Math.Abs(pt.X) > PPGeo.LinearPrecision)
          moveX = true;
        if (Math.Abs(pt.Y) > PPGeo.LinearPrecision)
          moveY = true;
        if (Math.Abs(pt.Z) > PPGeo.LinearPrecision)
          moveZ = true;
      }
      if (ioMoveZ)
      {
        var pt = new PPGeoPoint(0, 0, factor);
        pt.Transform(transfo);
        if (Math.Abs(pt.X) > PPGeo.LinearPrecision)
          moveX = true;
        if (Math.Abs(pt.Y) > PPGeo.LinearPrecision)
          moveY = true;
        if (Math.Abs(pt.Z) > PPGeo.LinearPrecision)
          moveZ = true;
      }
      ioMoveX = moveX;
      ioMoveY = moveY;
      ioMoveZ = moveZ;
    }

    #endregion DELEGATE_EVENT_DATABASE

    #region DELEGATE_EVENT
    public override void LoadDelegateEvent()
    {
      base.LoadDelegateEvent();
      // The swap is made before operation begin runs and restored after operation end, so ORIGIN
      // covers the whole operation.
      AddDelegateEventBeforeExecute("DEFINE_OPERATION_BEGIN", BrotherOperationBegin);
      AddDelegateEventAfterExecute("DEFINE_OPERATION_END", BrotherOperationEndAfter);
    }

    private bool BrotherOperationBegin(string inPpEventName)
    {
      // NaN means there is nothing to restore at operation end.
      brotherMemoOrigin = double.NaN;
      if (!IS_SPINDLE_PART.IsDataVoid() && CurrentOperation.Context != null)
      {

        // Normalized to 0..360, so a context angle of -90 also matches 270.
        var angleA = UtilMath.Angle0To360(CurrentOperation.Context.GetDataValue("AXIS_A"));
        if (PPGeo.IsAngleEqual(angleA, 270))
        {
          brotherMemoOrigin = ORIGIN.Value;
          ORIGIN.Value = brotherTurnOriginAminus90;
        }
      }

      return true;
    }

    private bool BrotherOperationEndAfter(string inPpEventName)
    {
      if (!double.IsNaN(brotherMemoOrigin))
      {
        ORIGIN.Value = brotherMemoOrigin;
      }
      return true;
    }
    #endregion DELEGATE_EVENT
  }
}
