/*
 * Blocks inbound traffic from detected attack addresses by adding Windows Firewall rules through
 * the COM firewall API, and removes or checks those rules by name. AttackDetectionFirewall lazily
 * gets one policy object and, from it, a list copy of all rules. Add and Remove change both the
 * live policy and that list, while Exists reads only the list, so rules changed elsewhere after
 * the first read are not seen. FirewallHelper creates the COM objects by ProgID, and
 * FirewallExtensions wraps rule creation, enumeration and removal by name.
 */
using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravolia.Audit.Firewall
{
    public class AttackDetectionFirewall
    {
        public static readonly string FirewallGrouping = "VVAULT AUDIT Attack Block";

        public static readonly string FirewallNamePrefix = "VVAULT AUDIT Attack Block {0}";

        public static readonly string FirewallDescription = "VVAULT AUDIT で攻撃検知した {0} からの接続を遮断します。（{1}）";

        /// <summary>
        /// ファイアウォールのポリシ情報
        /// </summary>
        public Lazy<INetFwPolicy2> Policy
        {
            get;
            private set;
        }

        /// <summary>
        /// キャッシュ化したルール
        /// </summary>
        public IReadOnlyList<INetFwRule> RulesCache { get { return InternalRulesCache.Value; } }

        /// <summary>
        /// キャッシュ化したルールの更新用
        /// </summary>
        private Lazy<List<INetFwRule>> InternalRulesCache
        {
            get;
            set;
        }

        /// <summary>
        /// New operator
        /// </summary>
        public AttackDetectionFirewall()
        {
            // Each Lazy runs its factory once, even on concurrent first access, so the COM policy
            // is created on first use and not in the constructor.
            Policy = new Lazy<INetFwPolicy2>(() => FirewallHelper.GetPolicy(), isThreadSafe:true);
            // The cache is a List copy of the rules taken at first access; later changes reach it
            // only through Add and Remove in this class.
            InternalRulesCache = new Lazy<List<INetFwRule>>(() => Policy.Value.Rules.Find().ToList(), isThreadSafe: true);
        }

        /// <summary>
        /// 攻撃検知したＩＰから、ファイアウォールの機能で、
        /// 攻撃してくるＩＰの遮断を行おうとする。
        /// </summary>
        /// <remarks>
        /// Firewallにルールを追加しますが、
        /// すでに保存しているルール情報は
        /// 再読み込みしません。
        /// </remarks>
        /// <param name="source">検知したデータ</param>
        public void Add(AttackDetectionBean source)
        {
            var rule = FirewallHelper.CreateRule();
            rule.Grouping    = FirewallGrouping;
            rule.Name        = string.Format(FirewallNamePrefix, source.IpAddress);
            rule.Description = string.Format(FirewallDescription, source.address, DateTime.Now);
            rule.RemoteAddresses  = source.IpAddress;

            rule.Enabled     = true;
            rule.Direction   = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;

            // 制約
            rule.Action      = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
            // int.MaxValue sets every profile bit, so the block applies whatever network profile
            // is active.
            rule.Profiles    = int.MaxValue;
            // Any protocol, so all traffic from the remote address is blocked, not just TCP or
            // UDP.
            rule.Protocol    = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY;

            // The rule takes effect once it is added to the policy; the cache is then updated so
            // Exists reports it without re-reading the firewall.
            Policy.Value.Rules.Add(rule);

            // キャッシュにも反映する
            InternalRulesCache.Value.Add(rule);
        }

        /// <summary>
        /// 指定したデータについて、防止解除します
        /// </summary>
        /// <param name="source">ソース</param>
        public void Remove(AttackDetectionBean source)
        {
            string name = CreateRuleName(source);

            // The COM rules are removed first, while the cache still holds them; running RemoveAll
            // before this step would leave Where with nothing to remove from the firewall.
            RulesCache.Where(x => x.Name == name)
                .Remove(Policy.Value);

            InternalRulesCache.Value.RemoveAll(x => x.Name == name);
        }

        /// <summary>
        /// 指定したデータがブロック中かを判定します
        /// </summary>
        /// <param name="source">指定データ</param>
        /// <returns>指定データがブロック中ならば true</returns>
        public bool Exists(AttackDetectionBean source)
        {
            string name = CreateRuleName(source);

            // A rule with the right name that is disabled counts as not blocking.
            return RulesCache.Any(x => x.Name == name && x.Enabled);
        }

        /// <summary>
        /// ループバックアドレス発信元の場合ファイアウォール設定しない
        /// </summary>
        public bool CanAdd(AttackDetectionBean source)
        {
            if (source.IpAddress == "127.0.0.1") return false;
            if (source.IpAddress == "::1") return false;
            return true;
        }

        /// <summary>
        /// 攻撃を防ぐファイアウォールルール名を
        /// 生成します。
        /// </summary>
        /// <see cref="AttackDetectionFirewall.FirewallNamePrefix"/>
        /// <param name="source">検知したデータ</param>
        /// <returns>生成した名前情報</returns>
        private string CreateRuleName(AttackDetectionBean source)
        {
            return string.Format(FirewallNamePrefix, source.IpAddress);
        }
        
    }

    public static class FirewallHelper
    {
        public static INetFwPolicy2 GetPolicy()
        {
            // If the ProgID is not registered, GetTypeFromProgID returns null and CreateInstance
            // throws.
            Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            return (INetFwPolicy2)Activator.CreateInstance(type);
        }

        public static INetFwRule CreateRule()
        {
            // Each call makes a new rule object, which has no effect until it is added to a
            // policy's Rules.
            Type type = Type.GetTypeFromProgID("HNetCfg.FWRule");
            return (INetFwRule)Activator.CreateInstance(type);
        }

        public static INetFwProducts GetProducts()
        {
            Type type = Type.GetTypeFromProgID("HNetCfg.FwProducts");
            return (INetFwProducts)Activator.CreateInstance(type);
        }
    }

    public static class FirewallExtensions
    {
        /// <summary>
        /// The action configures the new rule before it is added, so its properties are already set
        /// when the firewall registers it.
        /// </summary>
        public static void Add(this INetFwRules rules, Action<INetFwRule> action)
        {
            var rule = FirewallHelper.CreateRule();
            action.Invoke(rule);
            rules.Add(rule);
        }

        public static IEnumerable<INetFwRule> Find(this INetFwRules rules)
        {
            // OfType enumerates the COM collection and keeps only the items castable to
            // INetFwRule.
            return rules.OfType<INetFwRule>();
        }

        public static void Remove(this IEnumerable<INetFwRule> rules, INetFwPolicy2 policy = null)
        {
            // Without a policy argument, a new policy object is created on each call. The sequence
            // is enumerated lazily inside the loop, so a Where over a list must not change that
            // list until the loop ends.
            var current = policy ?? FirewallHelper.GetPolicy();
            foreach (var rule in rules)
            {
                current.Rules.Remove(rule.Name);
            }
        }
    }
}
