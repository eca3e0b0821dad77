/*
 * Holds the state shared by the operation-begin, point, arc and origin handlers, plus two PPData
 * items registered in LoadNewPPData and voided or set by those handlers.
 */
using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB;
using ZalsaNia.Cam.NC.PostProcessors.Kernel.G;

namespace ZalsaNia.Cam.NC.PostProcessors.Bases.Fanuc.Brother
{
  public partial class PostProcessorBaseFanucBrotherM140
  {
    #region DATA
    private PPGeoTransform brotherTurnTransfo = null;
    private PPGeoPoint brotherP0 = null;
    private PPGeoVector brotherCaxis = null;
    private PPGeoVector brotherYvector = null;
    private int brotherTurnWorkplane;
    private bool brotherTurnIsCcsActive;
    private double brotherTurnOriginAminus90;
    private double brotherMemoOrigin;
    #endregion DATA

    #region PPDATA 

    protected PPData IS_BROTHER_RPM_TO_START;
    protected PPData BROTHER_TURN_CCS_AXIS;
    #endregion PPDATA 
  }
}
