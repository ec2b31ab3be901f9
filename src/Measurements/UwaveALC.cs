using System;
using System.Windows.Forms;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.CommonCoreServices;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Performs uWave Level (ALC) Calibration
    /// </summary>
    [CalTestAlgorithmAttribute(422, "uWave ALC Calibration", OperationTypeEnum.AdjustInstrument, OperationRecoverTypeEnum.LastItem)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class UwaveALC : CalAlc
    {
        #region Constructors
        public UwaveALC(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public UwaveALC()
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Fills the level array with the level values for PIN diode calibration.
        /// </summary>
        protected override void FillLevelArray()
        {
            int startVRef = 64500;  // analog max voltage
            double midVPower = mMidVPowerArray[mFreqIndex];
            int intMidVPower = (int)Math.Floor(midVPower);
            double fractional;
            double start, end;
            int min_hp_val;
            int inc;
            int loop;
            double refdac_mid = mMidVRefDac[mFreqIndex];

            if (mFreq_MHz > 2000.0)
                min_hp_val = 13000;
            else
                min_hp_val = 6000;

            // find minimum valid drop down refered to nominal diode
            mAlcLevels.Clear();

            // The grid is aligned to refdac_mid minus the fractional part of mid power, 910 counts
            // per unit. For example, refdac_mid 40000 and midVPower 3.25 give start 39772.5 and
            // end 40682.5.
            fractional = midVPower - intMidVPower;
            start = refdac_mid - fractional * 910;
            end = start + 910;
            // Only steps down to the first grid point at or below min_hp_val, which is 12472 in
            // the example. If start is already there, loop stays at (int)start.
            for (loop = (int)start; loop > min_hp_val; loop -= 910)
            {
            }
            inc = loop;

            // Steps are coarse (1820) below the mid window, fine (910) within 3640 counts of it,
            // then coarse up to startVRef.
            for (; loop < Convert.ToInt32(start - 3640); loop += 1820)
            {
                mAlcLevels.Add(loop);  // subtract range from minimum valid value
            }

            for (; loop < Convert.ToInt32(end + 3640); loop += 910)
            {
                mAlcLevels.Add(loop);  // subract range from minimum valid value
            }

            for (; loop < startVRef; loop += 1820)
            {
                mAlcLevels.Add(loop);  // subtract range from minimum valid value
            }
        }
        #endregion
    }
}
