/*
 * Translates between the small indexes the device uses for its settings and the display strings
 * the UI shows, with one IndexToValue and ValueToIndex pair per setting. RCMCommunicator calls the
 * IndexToValue side while decoding received frames and the ValueToIndex side before building save
 * frames. Each pair must therefore list the same strings in the same order. Lookups are exact
 * matches, and an unknown index or string throws NotImplementedException, with one fallback noted
 * below.
 */
using System;

namespace Talrizo.RCM.Models
{
    public static class RCMCommunicatorConverter
    {

        /// <summary>
        /// Index 0 to 3 follows the order of the strings; for example, a status byte of 2 becomes
        /// "20 kHz", and FrequencyRangeValueToIndex("20 kHz") gives 2 back.
        /// </summary>
        public static string FrequencyRangeIndexToValue(int input)
        {
            switch (input)
            {
                case 0:
                    {
                        return "100 Hz";
                    }
                case 1:
                    {
                        return "2 kHz";
                    }
                case 2:
                    {
                        return "20 kHz";
                    }
                case 3:
                    {
                        return "100 kHz";
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }

        }

        /// <summary>
        /// Matching is case- and space-sensitive, so "20kHz" or "20 KHz" throws instead of mapping
        /// to 2.
        /// </summary>
        public static int FrequencyRangeValueToIndex(string input)
        {
            switch (input)
            {
                case "100 Hz":
                    {
                        return 0;
                    }
                case "2 kHz":
                    {
                        return 1;
                    }
                case "20 kHz":
                    {
                        return 2;
                    }
                case "100 kHz":
                    {
                        return 3;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }
        }

        public static string FftMeasurementIndexToValue(int input)
        {
            switch (input)
            {
                case 0:
                    {
                        return "Analog Full BW";
                    }
                case 1:
                    {
                        return "Analog w. selected frequency range";

                    }
                case 2:
                    {
                        return "Relay Filtered";
                    }
                // Unlike the other IndexToValue methods, an unknown index does not throw here but
                // falls back to the index 0 text.
                default:
                    {
                        return "Analog Full BW";
                    }
            }
        }

        /// <summary>
        /// The fallback above works in one direction only: just these three exact strings map back,
        /// and anything else throws.
        /// </summary>
        public static int FftMeasurementValueToIndex(string input)
        {
            switch (input)
            {
                case "Analog Full BW":
                    {
                        return 0;
                    }
                case "Analog w. selected frequency range":
                    {
                        return 1;

                    }
                case "Relay Filtered":
                    {
                        return 2;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }
        }

        /// <summary>
        /// Reads byte 5 of a status frame; indexes 0 to 4 cover 30 mA to 1000 mA, and a value of 5
        /// or more throws inside the serial receive handler that called it.
        /// </summary>
        public static string RatedRcLimitIndexToValue(int input)
        {
            switch (input)
            {
                case 0:
                    {
                        return "30 mA";
                    }
                case 1:
                    {
                        return "100 mA";
                    }
                case 2:
                    {
                        return "300 mA";
                    }
                case 3:
                    {
                        return "500 mA";
                    }
                case 4:
                    {
                        return "1000 mA";
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }

        }

        /// <summary>
        /// The result becomes the last of the four value bytes of save package 1.
        /// </summary>
        public static int RatedRcLimitValueToIndex(string input)
        {
            switch (input)
            {
                case "30 mA":
                    {
                        return 0;
                    }
                case "100 mA":
                    {
                        return 1;
                    }
                case "300 mA":
                    {
                        return 2;
                    }
                case "500 mA":
                    {
                        return 3;
                    }
                case "1000 mA":
                    {
                        return 4;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }
        }

        /// <summary>
        /// Index order matches the ascending times; byte 7 of a received status frame goes through
        /// here.
        /// </summary>
        public static string IntegrationTimeIndexToValue(int input)
        {
            switch (input)
            {
                case 0:
                    {
                        return "100 ms";
                    }
                case 1:
                    {
                        return "400 ms";
                    }
                case 2:
                    {
                        return "1000 ms";
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }

        }

        /// <summary>
        /// Inverse of IntegrationTimeIndexToValue; its result is placed in the last value byte of
        /// save package 5.
        /// </summary>
        public static int IntegrationTimeValueToIndex(string input)
        {
            switch (input)
            {
                case "100 ms":
                    {
                        return 0;
                    }
                case "400 ms":
                    {
                        return 1;
                    }
                case "1000 ms":
                    {
                        return 2;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }
        }

        /// <summary>
        /// Maps 0 to false and 1 to true, and any other byte throws. It decodes both the relay flag
        /// at status byte 16 and the byte at index 8 of a package 62 reply.
        /// </summary>
        public static bool RelayRmsFilterValue(int input)
        {
            switch (input)
            {
                case 0:
                    {
                        return false;
                    }
                case 1:
                    {
                        return true;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }
        }

    }
}
