using Tallenia.DAO.Model;

namespace Tallenia
{
    /// <summary>
    /// One host found by discovery; IsTimeOut defaults to false and is never set by the discovery
    /// classes here.
    /// </summary>
    public class DiscoveryInfo
    {
        public string IP { get; set; }
        public int Port { get; set; }
        public string ComputerName { get; set; }
        public ServerType ServerType { get; set; }
        public string IconResouceSource { get; set; }
        public bool IsTimeOut { get; set; } = false;
    }
}
