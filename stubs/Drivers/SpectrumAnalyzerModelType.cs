// Stand-in for the Agilent.Etms measurement drivers' spectrum analyzer model families.
namespace Agilent.Etms.MeasurementDrivers
{
    public enum SpecAnalyzerModelType { Unknown, NA, PSA, MXA, EXA, PXA, ESA }
}
