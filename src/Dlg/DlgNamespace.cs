namespace Agilent.CalTest.Modules.MxgCalibration.Dlg
{
}
