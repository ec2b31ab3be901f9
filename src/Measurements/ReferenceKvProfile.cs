/*
 * Profiles the reference loop's tuning gain, Kv in Hz/V, across its lock range. UserSetup resets
 * the unit, builds the MUAT tune-voltage measurement and configures the reference loop latches
 * with NF at 40. UserRun finds the lowest locking reference frequency, then steps up 10 Hz at a
 * time, deriving Kv from neighbouring tune-voltage readings until ReferenceUnlocked reports loss
 * of lock. Results are only logged and graphed. Every frequency change is sent as DIAG:REF:NF with
 * nf = 40 × f / 1e8.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.MeasurementHelpers;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithm(900, "Reference Kv Profile", OperationTypeEnum.SingleOperation)]
    [DesignerCategory("Code")]
    public class ReferenceKvProfile : MxgAdjustmentBase
    {
        #region Data Members

        /// <summary>
        /// Reused for every tune-voltage reading; it is built in UserSetup, so UserRun and
        /// FindLowerLockFrequency depend on setup having run.
        /// </summary>
        private AbusMeas mMuatTuneVolt;
        #endregion Data Members

        public ReferenceKvProfile(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public ReferenceKvProfile()
        {
        }

        protected override void UserSetup()
        {
            //Perform Pre Algorithm Code
            base.UserSetup();
            CalibrationBegin();

            Dut.Reset();

            // initialize abus measurement object for CW mode muat tune voltage measurement
            mMuatTuneVolt = new AbusMeas(mDut, "RF: MUAT_TUNE_VOLT", 0.0, 500, 20, 256);

            // setup reference loop...
            Dut.WriteDevice("DIAG:REF:NF 40");
            Dut.InternalFrequencyReference = false;
            Dut.OperationComplete();

            Dut.WriteLatch("RF: REF_DIVIDER", 3);
            Dut.WriteLatch("RF: REF_CTL", 2);
            Dut.WriteLatch("RF: REF_PLL_CONTROL", 0x2b);
            Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 0x9b);
        }

        protected override void UserCleanup()
        {
            // NF 40 corresponds to 1e8 Hz, undoing the frequency stepping done by UserRun before
            // the reset.
            Dut.WriteDevice("DIAG:REF:NF 40");
            Dut.Reset();

            CalibrationEnd();

            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = PrimaryOutcome.Nil;

            double prevRefFreq;
            double refFreq;
            double measuredMuatTuneVoltage;

            double nf;
            double nextRefFreq;
            double prevMuatTuneVoltage;
            double tuneVoltage;
            bool unlock = false;

            // now setup graph stuff...
            IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
            graphProperties.Name = "Reference Kv Graph";
            graphProperties.Title = "Reference MUAT Kv vs Frequency";
            graphProperties.YAxisLabel = "MUAT Kv (Hz/V)";
            graphProperties.XAxisLabel = "Ref Frequency (MHz)";
            graphProperties.XAxisMinAutoScale = true;
            graphProperties.XAxisMaxAutoScale = true;
            graphProperties.YAxisMaxAutoScale = true;
            graphProperties.YAxisMinAutoScale = true;
            graphProperties.CurveColorAutoMode = false;
            graphProperties.SymbolTypeAutoMode = false;

            IXYCurveProperties curveProperties = GraphingService.GetCurveProperties();
            curveProperties.Color = System.Drawing.Color.Green;
            curveProperties.SymbolType = SymbolType.Square;
            curveProperties.Label = "MUAT Tuning Voltage";

            GraphingService.PlotCurveOnGraph(graphProperties, curveProperties);

            IXYGraphProperties graphProperties2 = GraphingService.GetGraphProperties();

            graphProperties2.Name = "Reference MUAT Tuning Graph";
            graphProperties2.Title = "Reference MUAT Tune vs Frequency";
            graphProperties2.YAxisLabel = "MUAT Tune Voltage (V)";
            graphProperties2.YAxisMin = -15;
            graphProperties2.YAxisMax = 15;
            graphProperties2.XAxisLabel = "Ref Frequency (MHz)";
            graphProperties2.XAxisMinAutoScale = true;
            graphProperties2.XAxisMaxAutoScale = true;
            graphProperties2.YAxisMaxAutoScale = false;
            graphProperties2.YAxisMinAutoScale = false;
            graphProperties2.CurveColorAutoMode = false;
            graphProperties2.SymbolTypeAutoMode = false;

            IXYCurveProperties curveProperties2 = GraphingService.GetCurveProperties();
            curveProperties2.Color = System.Drawing.Color.Green;
            curveProperties2.SymbolType = SymbolType.Square;
            curveProperties2.Label = "MUAT Tuning Voltage";


            GraphingService.PlotCurveOnGraph(graphProperties2, curveProperties2);




            refFreq = FindLowerLockFrequency();
            // The previous point is synthetic: 10 Hz below, with a voltage set 1 V lower further
            // down, so k1 would be 10 Hz/V; the first row therefore uses k2.
            prevRefFreq = refFreq - 10.0;

            nextRefFreq = refFreq;
            
            // Example: refFreq 99,999,000 Hz gives nf 39.9996, written with ten decimals
            // left-aligned in twelve columns.
            nf = 40.0 * refFreq / 1.0e8;
            string refCommand = string.Format("{0}{1,-12:f10}", "DIAG:REF:NF ", nf);
            Dut.WriteDevice(refCommand);

            measuredMuatTuneVoltage = mMuatTuneVolt.MakeMeas();

            prevMuatTuneVoltage = measuredMuatTuneVoltage - 1.0;

            tuneVoltage = measuredMuatTuneVoltage;
            
            int frequencyIteration = 0;
          

            string result = string.Format( "\n{0,15}{1,15}{2,15}", "Reference Freq", "Tune Voltage", "Kv");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, result);

            // Each pass measures at nextRefFreq but reports the row for refFreq, one step behind,
            // so both neighbouring intervals are known.
            do 
            {
                nextRefFreq += 10.0;                // freq step is 10 Hz
                frequencyIteration++;
                nf = 40.0 * nextRefFreq / 1.0e8;
                refCommand = string.Format("{0}{1,-12:f10}", "DIAG:REF:NF ", nf);
                Dut.WriteDevice(refCommand);
                measuredMuatTuneVoltage = mMuatTuneVolt.MakeMeas(); // read muat tune volt
                unlock = ReferenceUnlocked();
                
                // Backward (k1) and forward (k2) differences around refFreq. Example: 1.00, 1.02
                // and 1.05 V at 10 Hz spacing give k1 500, k2 ≈ 333 and k3 ≈ 417.
                double k1 = (refFreq - prevRefFreq) / (tuneVoltage - prevMuatTuneVoltage); // kv = freq/V = Hz/V
                double k2 = (nextRefFreq - refFreq) / (measuredMuatTuneVoltage - tuneVoltage); // kv = freq/V = Hz/V
                double k3 = (k1 + k2) / 2.0;                    // average kv values
                double kv;                                      // kv to be written in the cal array
                
                if( frequencyIteration == 1 )                 // 1st row
                {
                    kv = k2;                                     // second row
                }
                else
                {
                    // Once unlocked, the newest reading comes from an unlocked loop, so only k1 is
                    // used; the loop then ends after logging this row.
                    if( unlock )                                // upper lock freq
                    {
                        kv = k1;                                 // penultimate row
                    }
                    else
                    {
                        kv = k3;                                 // regular row; average
                    }
                }
                result = string.Format("{0,15:g11}{1,15:g11}{2,15:g11}", refFreq, tuneVoltage, kv);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, result);
                
                GraphingService.AddPointToCurve(graphProperties, curveProperties, refFreq/1.0e6, kv);
                GraphingService.AddPointToCurve(graphProperties2, curveProperties2, refFreq / 1.0e6, tuneVoltage);
              
                prevRefFreq = refFreq;
                refFreq     = nextRefFreq;
                prevMuatTuneVoltage = tuneVoltage;
                tuneVoltage = measuredMuatTuneVoltage;
            
               if (AbortRequested)
                    break;
            } while (!unlock);

            // No limit is checked, so any run that is not aborted passes.
            if (AbortRequested) Status = PrimaryOutcome.UserAbort;
            else Status = PrimaryOutcome.Pass;
            
            return Status;
        }

        /// <summary>
        /// Estimates the lower edge from cal RF: REF MISC index 2 and the current tune voltage,
        /// rounds it to 10 Hz, then searches in 10 Hz steps. From an unlocked start it climbs to
        /// the first locked frequency and adds 10 Hz. From a locked start it descends to the first
        /// unlocked one and adds 20 Hz, ending one step above the lowest locked point. An abort
        /// stops the search where it is.
        /// </summary>
        private double FindLowerLockFrequency()
        {
            double muatVtoHz = Dut.ReadCal("RF: REF MISC", 2);
            double measuredMuatTuneVoltage = mMuatTuneVolt.MakeMeas();
            // Example: -1.5 V and a factor of 100 Hz/V give 1e8 - 10 × 100 = 99,999,000 Hz.
            double nextRefFreq = 1.0e8 - (measuredMuatTuneVoltage + 11.5) * muatVtoHz;
            nextRefFreq = Math.Round(nextRefFreq / 1.0e1) * 1.0e1;  // adjust f to granularity of 10 Hz

            double nf = 40.0 * nextRefFreq / 1.0e8;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "Searching for lower lock frequency:  " + nextRefFreq + " Hz");
            string refCommand = string.Format("{0}{1,-12:f10}", "DIAG:REF:NF ", nf);
            Dut.WriteDevice(refCommand);
            
            if (ReferenceUnlocked())
            {
                do
                {
                    nextRefFreq += 10.0;                // freq step is 10 Hz
                    nf = 40.0 * nextRefFreq / 1.0e8;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "Searching for lower lock frequency:  " + nextRefFreq + " Hz");
                    refCommand = string.Format("{0}{1,-12:f10}", "DIAG:REF:NF ", nf);
                    Dut.WriteDevice(refCommand);
                } while (ReferenceUnlocked() && !AbortRequested);
                nextRefFreq += 10.0;
            }
            else
            {
                do
                {
                    nextRefFreq -= 10.0;                // freq step is 10 Hz
                    nf = 40.0 * nextRefFreq / 1.0e8;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "Searching for lower lock frequency:  " + nextRefFreq + " Hz");
                    refCommand = string.Format("{0}{1,-12:f10}", "DIAG:REF:NF ", nf);
                    Dut.WriteDevice(refCommand);
                } while (!ReferenceUnlocked() && !AbortRequested);
                nextRefFreq += 20.0;                    // 2 x 10, to take a couple of steps up since our approach is from below
            }

            nf = 40.0 * nextRefFreq / 1.0e8;
            refCommand = string.Format("{0}{1,-12:f10}", "DIAG:REF:NF ", nf);
            Dut.WriteDevice(refCommand);
            return nextRefFreq;
        }

        /// <summary>
        /// Waits 500 ms, clears the error queue, waits again, then reads errors until 0 is
        /// returned, reporting true as soon as error 512 appears. Each call takes at least one
        /// second; errors queued after a 512 stay until the next call clears them.
        /// </summary>
        private bool ReferenceUnlocked()
        {
            const int TIMEOUT = 500;                 // milliseconds
            MiscUtils.sleep(TIMEOUT);
            Dut.ClearErrorQueue();
            MiscUtils.sleep(TIMEOUT);
            int errorNumber;
            do
            {
                errorNumber = Dut.GetErrorNumber();
                if (errorNumber == 512) return true;          // found no lock error
            } while (errorNumber != 0);                 // if no error, queue is empty, so break
            return false;
        }
    }
}
