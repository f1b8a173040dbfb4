/*
 * Checks that each UploadUtility setting throws ArgumentOutOfRangeException for a value outside
 * its range. Also checks that WebServiceConfiguration keeps the addresses from its first
 * CreateInstance call.
 */
using System;
using pellenix.system.webservice.service;
using pellenix.system.webservice.tunnel;
using Xunit;

namespace pellenix.system.webservice.tests
{
    /// <summary>
    /// Settings out of range, and the process-wide service addresses.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void EachSettingRejectsAnOutOfRangeValue()
        {
            UploadUtility utility = new UploadUtility();

            // Each setting gets one value just past a limit: zero for the sizes and counts, 1.5
            // for the percentage, 1001 for the frequency and -1 for the multiplier.
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.MaxUploadCount = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.MaxUploadSize = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.MaxFileSize = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.SpeedTestSizePercentage = 1.5);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.SpeedTestMinimumSize = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.SpeedTestMaximumSize = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.ProgressReportingFrequency = 1001);
            Assert.Throws<ArgumentOutOfRangeException>(() => utility.ProgressReportingMultiplier = -1);
        }

        [Fact]
        public void TheFirstCreateInstanceWins()
        {
            WebServiceConfiguration.CreateInstance("http://127.0.0.1:1/upload", "http://127.0.0.1:1/queue");
            // The second call names port 2; the asserts show it is ignored. Because the
            // configuration is process-wide, this holds only if nothing earlier in the test
            // process called CreateInstance.
            WebServiceConfiguration.CreateInstance("http://127.0.0.1:2/upload", "http://127.0.0.1:2/queue");

            Assert.Equal("http://127.0.0.1:1/upload", WebServiceConfiguration.UploadServiceAddress);
            Assert.Equal("http://127.0.0.1:1/queue", WebServiceConfiguration.QueueServiceAddress);
        }
    }
}
