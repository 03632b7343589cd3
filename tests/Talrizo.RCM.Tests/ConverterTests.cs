/*
 * Checks the static conversions between device setting indexes and their display texts. Each known
 * index survives a round trip through its text, and a few indexes give fixed texts. Unknown or
 * inexactly written input throws NotImplementedException, except that unknown FFT measurement
 * indexes fall back to a text.
 */
using System;
using Talrizo.RCM.Models;
using Xunit;

namespace Talrizo.RCM.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void EachSettingMapsItsIndexesToTextsAndBack()
        {
            // The loop bounds are the known index counts: four frequency ranges, five rated
            // limits, three integration times and three FFT measurements; one past each of the
            // first three is rejected in the next test.
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(i, RCMCommunicatorConverter.FrequencyRangeValueToIndex(RCMCommunicatorConverter.FrequencyRangeIndexToValue(i)));
            }
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(i, RCMCommunicatorConverter.RatedRcLimitValueToIndex(RCMCommunicatorConverter.RatedRcLimitIndexToValue(i)));
            }
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(i, RCMCommunicatorConverter.IntegrationTimeValueToIndex(RCMCommunicatorConverter.IntegrationTimeIndexToValue(i)));
                Assert.Equal(i, RCMCommunicatorConverter.FftMeasurementValueToIndex(RCMCommunicatorConverter.FftMeasurementIndexToValue(i)));
            }
            Assert.Equal("20 kHz", RCMCommunicatorConverter.FrequencyRangeIndexToValue(2));
            Assert.Equal("1000 mA", RCMCommunicatorConverter.RatedRcLimitIndexToValue(4));
            Assert.Equal("400 ms", RCMCommunicatorConverter.IntegrationTimeIndexToValue(1));
            // The relay filter value is a flag: index 1 gives true, 0 gives false, and 2 throws
            // below.
            Assert.True(RCMCommunicatorConverter.RelayRmsFilterValue(1));
            Assert.False(RCMCommunicatorConverter.RelayRmsFilterValue(0));
        }

        [Fact]
        public void OnlyExactTextsAndKnownIndexesAreAccepted()
        {
            // Matching is exact, so a missing space or a changed letter case throws just as null
            // does.
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.FrequencyRangeValueToIndex("20kHz"));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.RatedRcLimitValueToIndex("30 MA"));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.IntegrationTimeValueToIndex(null));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.FrequencyRangeIndexToValue(4));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.RatedRcLimitIndexToValue(5));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.IntegrationTimeIndexToValue(3));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.RelayRmsFilterValue(2));
        }

        [Fact]
        public void UnknownFftMeasurementIndexFallsBackButUnknownTextThrows()
        {
            // Index 7 is no known FFT measurement yet still yields a text, while a text differing
            // only in letter case from "Relay Filtered" throws.
            Assert.Equal("Analog Full BW", RCMCommunicatorConverter.FftMeasurementIndexToValue(7));
            Assert.Throws<NotImplementedException>(() => RCMCommunicatorConverter.FftMeasurementValueToIndex("Relay filtered"));
        }
    }
}
