// Stand-in for the Agilent.Etms X-series spectrum analyzer driver: speaks SCPI to the analyzer behind an IDirectIO.
using System;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        protected readonly IDirectIO mIO;

        public XsaSpectrumAnalyzer(IDirectIO io)
        {
            mIO = io ?? throw new ArgumentNullException(nameof(io), "The bench has no instrument for this driver");
        }
    }
}
