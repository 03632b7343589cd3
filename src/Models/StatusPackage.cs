/*
 * Holds one decoded status frame: the three settings as display strings, four measurements scaled
 * from tenths, the relay flag and two error fields.
 */
namespace Talrizo.RCM.Models
{
    public class StatusPackage
    {
        public string RatedRcLimitSelection { get; set; }
        public string FrequencyRangeSelection { get; set; }
        public string IntegrationTimeSelection { get; set; }
        public double SupplyVoltage { get; set; }
        public double Temperature { get; set; }
        public double RmsValue { get; set; }
        public double RmsRelayValue { get; set; }

        public bool RmsRelayTriggered { get; set; }

        public UserErrorEnum UserError { get; set; }

        public bool InternalError { get; set; }
    }

    /// <summary>
    /// Status byte 17 is cast straight to this enum, so a value outside 0 to 3 becomes an unnamed
    /// member instead of failing.
    /// </summary>
    public enum UserErrorEnum
    {
        NoError = 0,
        UserSupplyError = 1,
        UserRelayError = 2,
        UserTemperatureError = 3
    }
}
