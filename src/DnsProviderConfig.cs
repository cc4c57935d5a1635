/*
 * Plain data holder for one DNS provider: a display name, a DoH URL template and its server list.
 */
using System.Collections.Generic;

namespace SurfsharkGuardianNative
{
    internal sealed class DnsProviderConfig
    {
        public string Name { get; set; }
        public string DohTemplate { get; set; }
        public List<string> Servers { get; set; }
    }
}
