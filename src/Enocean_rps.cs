/*
 * Decodes a received switch telegram into its RORG, sender ID and signal strength. When the RORG
 * equals EnOcean_app.SWITCH_RORG, it then maps the data byte to input, state and action numbers.
 * Results go back through ref parameters, and the return value tells whether the switch fields
 * were filled.
 */
using System;

namespace IxneTo
{
    /*****************************************
    *
    *   RPS
    *
    *******************************************/
    class EnOcean_rps
    {
        /// <summary>
        /// rawData needs at least 6 bytes and rawOptionalData at least 6. rorg, sourceId and rssi
        /// are written even when false is returned, while input, state and action keep their old
        /// values for any other RORG.
        /// </summary>
        public static Boolean EnOceanAppRPSProcess(byte[] rawData, byte[] rawOptionalData, 
            ref int rssi, ref uint sourceId, ref int rorg, ref int input, 
            ref int state, ref int action)
        {
            rorg = rawData[0];
            sourceId = Util.SwapBytes32(BitConverter.ToUInt32(rawData, 2));
            // The byte is negated into a signed level, so 0x4D (77) becomes -77.
            rssi = -rawOptionalData[5];

            if (rorg == EnOcean_app.SWITCH_RORG)
            {
                Console.WriteLine("Input value=" + rawData[1].ToString("X"));

                // Bit 0x40 selects input 1, bit 0x20 clears state and bit 0x10 sets action, so
                // 0x50 gives input 1, state 1, action 1. A value with any other bit set goes to
                // default, which leaves action unchanged.
                switch (rawData[1])
                {
                    case 0x00:
                        input = 0;
                        state = 1;
                        action = 0;
                        break;

                    case 0x10:
                        input = 0;
                        state = 1;
                        action = 1;
                        break;

                    case 0x20:
                        input = 0;
                        state = 0;
                        action = 0;
                        break;

                    case 0x30:
                        input = 0;
                        state = 0;
                        action = 1;
                        break;

                    case 0x40:
                        input = 1;
                        state = 1;
                        action = 0;
                        break;

                    case 0x50:
                        input = 1;
                        state = 1;
                        action = 1;
                        break;

                    case 0x60:
                        input = 1;
                        state = 0;
                        action = 0;
                        break;

                    case 0x70:
                        input = 1;
                        state = 0;
                        action = 1;
                        break;

                    default:
                        input = -1;
                        state = -1;
                        return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

    };


}
