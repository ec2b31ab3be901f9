/*
 * Defines the integer codes that identify each alignment routine and diagnostic, sorted into
 * nested enums by group. Each group code in AdjustmentGroupsEnum is a multiple of 100 that marks
 * the range its members use, so the hundreds digit of a routine's code matches its group.
 */
namespace Agilent.CalTest.Modules.MxgCalibration
{
    /// <summary>
    /// Abstract and holding only nested enums, so it cannot be instantiated and serves only as a
    /// container.
    /// </summary>
    internal abstract class MxgCalibrationEnums
    {
        public enum MoabAlignmentsEnum : int
        {
            CalAbus = 100,
            /// <summary>
            /// The Uwave entries sit in the 400 range that AdjustmentGroupsEnum gives to
            /// MwAlignments, though they are declared here beside the 1xx routines.
            /// </summary>
            UwaveCalAbus = 400,

            CalRefVcoTankDac = 101,
            CalRefIntStd = 102,
            CalRefVcoKv = 103,

            CalSynthOfsPretune = 110,
            CalSynthOfsAtten = 111,
            CalSynthOfsKv = 112,
            CalSynthSumPretune = 113,
            CalSynthSumAtten = 114,
            CalSynthSumKv = 115,
            CalSynthFracnKv = 116,
            CalSynthBandcross = 117,

            CalAlcLinearity = 120,
            UwaveLinearity = 420,
            UwaveMultPrelevel = 402,

            CalAlcAbsolutePower = 121,
            UwaveLowBandAbsolutePower = 421,

            UwaveHighBandAbsolutePower = 425,

            CalAlc = 122,
            UwaveALC = 422,

            CalAttenuator = 123,
            UwaveAtten = 423,

            CalOpenLoop = 124,
            UwaveOpenLoop = 424,

            CalOpAmpBandPower = 125,
            CalOpAmpBandAtten = 126,

            CalAm = 130,
            CalFm = 131,
            CalLfOutput = 132,
            CalExtModInputs = 133,
            CalFmUsingBesselNulls = 134,

            /// <summary>
            /// Backup stands apart from the 1xx runs at 147 but stays inside the 100 group.
            /// </summary>
            Backup = 147,
        }
        public enum CarronadeAlignmentsEnum : int
        {
            CalAbus = 200,
            CalIqPrelevel = 201,
            CalIqVblo = 202,
            CalIq = 203,
            CalIqChannelFlatness = 204,
            CalIqSkew = 205,
            CalIqFactoryRestore = 206,
            CalIqChannelFlatnessPM = 207,

            CalIqChannelFlatness2 = 210,
            CalIqChannelFlatnessCoarse = 211,
            CalIqSkew2 = 212,
            CalIqChannelFlatnessFine = 213,
            CalIqChannelFlatnessRF = 214,
            CalIqChannelFlatnessPM2 = 215,
            CalIqChannelFlatnessSA = 216,
            /// <summary>
            /// The value 250 breaks the 200–216 run yet keeps the hundreds digit 2 of this group.
            /// </summary>
            CalIqChannelFlatnessUserPM = 250
        }

        public enum MiscAlignmentsEnum : int
        {
            PowerVerifyA = 301,
            PowerVerifyB = 302,
            PowerSensorZeroA = 303,
            PowerSensorZeroB = 304,
            PowerSensorCalA = 305,
            PowerSensorCalB = 306,
            UserFlatnessA = 307,
            UserFlatnessB = 308,
        }

        public enum AdjustmentGroupsEnum : int
        {
            /// <summary>
            /// For example, CalIq = 203 has hundreds digit 2 (203 / 100 = 2 in integer division),
            /// which matches CarronadeAlignments = 200, and PowerVerifyA = 301 gives 3, which
            /// matches MiscAlignments = 300.
            /// </summary>
            MoabAlignments = 100,
            CarronadeAlignments = 200,
            MiscAlignments = 300,
            MwAlignments = 400,
            DiagRoutines = 900
        }

        public enum DiagnosticsEnum : int
        {
            /// <summary>
            /// Diagnostic codes begin at 900, the same value as DiagRoutines.
            /// </summary>
            ReferenceKvProfile = 900,
            AlcEvalUsingAbus = 901,
            AlcEvalUsingPsa = 902,
            AlcEvalUsingPm = 903,
            HardPowerUpPresetLoop = 904,
            SoftPowerUpPresetLoop = 905
        }
    }
}
