/*
 * Holds numbered start-to-end channel ranges and a fixed static table of eight of them, each shown
 * as its index and two-digit bounds.
 */
using System;

namespace LanveNia {
    public class ObderelWirelessChannel{
        public int Index = 0;
        public int StartChannel = 0;
        public int EndChannel = 0;

        public ObderelWirelessChannel(int i, int s, int e){
            Index = i;
            StartChannel = s;
            EndChannel = e;
        }
        public override string ToString(){
            // D2 pads each bound to two digits, so entry (6, 3, 9) prints "6: CH 03 ~ 09".
            return string.Format("{0}: CH {1:D2} ~ {2:D2}", Index, StartChannel, EndChannel);
        }

        /// <summary>
        /// Each entry's Index equals its array position, so stcChannelList[i].Index is i for every
        /// entry.
        /// </summary>
        public static ObderelWirelessChannel[] stcChannelList = new ObderelWirelessChannel[]
        {
            new ObderelWirelessChannel(0, 1, 11),
            new ObderelWirelessChannel(1, 1, 13),
            new ObderelWirelessChannel(2, 10, 11),
            new ObderelWirelessChannel(3, 10, 13),
            new ObderelWirelessChannel(4, 14, 14),
            new ObderelWirelessChannel(5, 1, 14),
            new ObderelWirelessChannel(6, 3, 9),
            new ObderelWirelessChannel(7, 5, 13)
        };
    };
}
