/*
 * Declares an enumeration of four I/Q calibration type values: DC, user, full and auto.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public enum CalIqTypeEnum { CALIQTYPE_DC, CALIQTYPE_USER, CALIQTYPE_FULL, CALIQTYPE_AUTO }
}
