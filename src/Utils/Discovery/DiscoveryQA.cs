/*
 * A callback type that receives the list of discovered DiscoveryInfo entries.
 */
using System.Collections.Generic;

namespace Tallenia.Utils.Discovery
{
    internal delegate void DiscoveryAction(List<DiscoveryInfo> founds);
}
