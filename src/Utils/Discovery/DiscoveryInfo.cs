/*
 * Holds one discovered server's name, address and port and gives it value equality over
 * ComputerName, IP and Port, so two entries for the same endpoint compare equal and hash alike;
 * IconResourceSource takes no part in either.
 */
using System;

namespace Tallenia.Utils.Discovery
{
    class DiscoveryInfo
    {
        public string IconResourceSource { get; set; }
        public string ComputerName { get; set; }
        public string IP { get; set; }
        public ushort Port { get; set; }

        public string IpAndPort
        {
            get
            {
                // Falls back to the computer name when IP is null, empty or whitespace, e.g. name
                // "nas" with port 445 gives "nas:445".
                if (string.IsNullOrWhiteSpace(IP))
                {
                    return ComputerName + ":" + Port.ToString();
                }
                return IP + ":" + Port.ToString();
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            DiscoveryInfo info = obj as DiscoveryInfo;
            if (info == null)
                return false;
            if (string.Equals(info.ComputerName, this.ComputerName) && string.Equals(info.IP, this.IP) && info.Port.Equals(this.Port))
                return true;
            else
                return false;
        }


        public override int GetHashCode()
        {
            // Adds each non-null field's hash to a seed, so objects equal under Equals produce the
            // same hash.
            var hash = 17;
            if (ComputerName != null)
            {
                hash += ComputerName.GetHashCode();
            }
            if (IP != null)
            {
                hash += IP.GetHashCode();
            }
            hash += Port;
            return hash;
        }

    }
}
