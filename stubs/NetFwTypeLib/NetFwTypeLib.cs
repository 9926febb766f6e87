// Stand-in for NetFwTypeLib, the COM interop assembly of Windows Firewall (FirewallAPI.dll): the interfaces and
// enum members that the project uses. There is no firewall object behind them: Mono cannot create a COM object
// from a ProgID (HNetCfg.FwPolicy2, HNetCfg.FWRule), so the code that asks for one ends in its own error path.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1 }

    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0 }

    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_ANY = 256 }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        string Grouping { get; set; }
        string RemoteAddresses { get; set; }
        bool Enabled { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        int Profiles { get; set; }
        int Protocol { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    public interface INetFwProducts
    {
    }
}
