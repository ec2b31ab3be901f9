/*
 * Gives calibration measurement modules a shared base. Each constructor reads the
 * CalTestAlgorithmAttribute of the concrete subclass so that OperationNumber can report it.
 * UserAssemble binds the required "DUT" submodule that every instrument call goes through, so it
 * must run before Dut, CalibrationBegin or the calibration array methods are used.
 * CalibrationBegin and CalibrationEnd are meant as a pair around a run: they write the log header
 * and footer, switch the instrument error queue and check instrument errors. Configuration and
 * sequence services come from the component's service provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.Framework;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.SS;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Provide a common base for MxgCalibration measurements.
    /// </summary>
    public abstract class MxgAdjustmentBase : TmrMeasurementModule
    {
        /// <summary>
        /// Frequency limits in MHz shared by derived measurements; 3.2e3 is 3200 MHz.
        /// </summary>
        public const double MINRFCALFREQMHZ    = 3;
        public const double STARTHETBANDMHZ    = 5;
        public const double MWLOWHIGHBANDCROSSMHZ = 3.2e3 ;
        private CalTestAlgorithmAttribute mCalTestAttribute = null;
        public bool rebootFlag = false;
        /// <summary>Required designer constructor that takes a parent container.</summary>
        public MxgAdjustmentBase(System.ComponentModel.IContainer container): base(container)
        {
            // GetType() gives the concrete subclass, so each derived measurement reports its own
            // attribute. The inherit flag also finds one declared on a base class. With no
            // attribute, mCalTestAttribute stays null.
            object[] attributes = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
            if (attributes.Length > 0)
            {
                this.mCalTestAttribute = (CalTestAlgorithmAttribute)attributes[0];
            }
        }

        /// <summary>Required default constructor.</summary>
        public MxgAdjustmentBase()
        {
            object[] attributes = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
            if (attributes.Length > 0)
            {
                this.mCalTestAttribute = (CalTestAlgorithmAttribute)attributes[0];
            }
        }

        /// <summary>
        /// The framework binds this field to the "DUT" device resource, and UserAssemble assigns it
        /// from the submodule service.
        /// </summary>
        [ResourceAttribute(ResourceKind.MTDevice, "DUT")]
        protected IMxgAdjustment mDut;
        protected DiagnosticFlagsEnum mInteractiveFlag;

        /// <summary>
        /// Returns the DUT.
        /// This property is added so that the unittest can get to it.
        /// </summary>
        internal IMxgAdjustment Dut
        {
            get { return mDut; }
        }
        /// <summary>
        /// Returns the OperationNumber of the TestSet.
        /// This property is added so that the unittest can get to it.
        /// </summary>
        public override int OperationNumber
        {
            // Requires the concrete class to carry a CalTestAlgorithmAttribute, since
            // mCalTestAttribute is null otherwise and dereferencing it throws.
            get { return this.mCalTestAttribute.OperationNumber; }
        }
        private IConfigurationService mConfigurationService = null;
        protected IConfigurationService ConfigurationService
        {
            get 
            {
                // Only a non-null lookup is cached. If the service is unavailable, every access
                // queries GetService again and returns null.
                if (mConfigurationService == null)
                {
                    mConfigurationService = (IConfigurationService)this.GetService(typeof(IConfigurationService));
                }
                return (mConfigurationService);
            }
        }

        #region Set up and Cleanup ==============================================
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // With required set to true, the framework is asked to insist on a submodule named
            // "DUT" that implements IMxgAdjustment. Until this runs, mDut is null.
            this.mDut = (IMxgAdjustment)base.SubmoduleService.GetSubmodule(this, "DUT", typeof(IMxgAdjustment), /*required=*/true);

        }

        /// <summary>
        /// Pre-run initialization.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            if (ConfigurationService != null)
            { // See if we are using a house standard connected to SA.
                // If the flag is absent, IsHouseStdConnectedToSA keeps its current value.
                // Convert.ToBoolean accepts "True" or "False" in any case and throws
                // FormatException on anything else.
                string h = ConfigurationService.GetFlag("Use House Std for SA");
                if (h != null)
                    IsHouseStdConnectedToSA = Convert.ToBoolean(h);
            }
        }

        /// <summary>
        /// Run preparation which is common to all calibrations.
        /// </summary>
        protected void CalibrationBegin()
        {
            Status = default(PrimaryOutcome);
            MxgCalUtils.writeLogfileHeader(this);
            // CalibrationEnd sets the queue back to PRIMARY, so a run that calls Begin without End
            // leaves the instrument on the alternate queue.
            mDut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");
            MxgCalUtils.checkInstErrors(this.Dut);
        }
        /// <summary>
        /// Run cleanup which is common to all calibrations.
        /// </summary>
        protected void CalibrationEnd()
        {
            MxgCalUtils.checkInstErrors(this.Dut);
            MxgCalUtils.writeLogfileFooter(this, Status);
            mDut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");
        }
        #endregion Set up and Cleanup ==============================================

        /// <summary>
        /// Both overrides pass their arguments unchanged to the base implementation.
        /// </summary>
        protected override void UpdateIndexedResult(string arrayName, Int32 calArrayIndex, double value, string valueUnits, double uL, double lL)
        {
            base.UpdateIndexedResult(arrayName, calArrayIndex, value, valueUnits, uL, lL);
        }
        protected override void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
            base.UpdateFrequencyIndexedResult(arrayName, frequency_MHz, value, valueUnits, uL, lL);
        }

        // Get an OK or Abort
        protected int displayMessage(string message)
        {
            bool automation = false;
            if (ConfigurationService != null)
            {
                string f = ConfigurationService.GetFlag("FullAutomation");
                if (f != null)
                {
                    // Case and surrounding spaces are ignored, so " on " also turns on automation,
                    // while any other value leaves the dialog enabled.
                    if (f.ToUpper().Trim() == "ON")
                        automation = true;
                }
            }
            if (!automation)
            {
                // Stays 0 when no sequence service is available. Otherwise it holds whatever
                // PopupDialogBox returns for the "Cont" and "Abort" buttons. Under full automation
                // the method returns 1 without showing a dialog.
                int popupResult = 0;
                ISequenceService sequenceServices = (ISequenceService)(this.GetService(typeof(ISequenceService)));
                if (sequenceServices != null)
                    popupResult = sequenceServices.PopupDialogBox(message, "Cont", "Abort", "", "", "");
                return popupResult;
            }
            else
            {
                return 1;
            }
        }

        #region Calibration Arrays ===================================================================

        /// <summary>
        /// Several array methods cast mDut to ISourceAdjustment and throw InvalidCastException if
        /// the DUT does not implement it. SetCalArraySize and PersistCalArrays call IMxgAdjustment
        /// members directly instead.
        /// </summary>
        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            ((ISourceAdjustment)mDut).WriteCalArray(calArrayName, array);
        }
        protected override List<double> GetCalArray(string calArrayName)
        {
            return ((ISourceAdjustment)mDut).GetCalArray(calArrayName);
        }
        protected override void SetCalArraySize(string calArrayName, Int32 size)
        {
            mDut.SetCalArraySize(calArrayName, size);
        }
        protected override Int32 GetCalArraySize(string calArrayName)
        {
            return ((ISourceAdjustment)mDut).GetCalArraySize(calArrayName);
        }
        /// <summary>
        /// The framework chooses when to persist (FlushCal) and when to apply (RefreshCals). This
        /// class only forwards each call to the DUT.
        /// </summary>
        protected override void PersistCalArrays()
        {
            mDut.FlushCal();
        }
        protected override void ApplyCalArrays()
        {
            ((ISourceAdjustment)mDut).RefreshCals();
        }
        #endregion // CalArrays ======================================================================
    }

}
