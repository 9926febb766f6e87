using System.Collections.Generic;
using Common;
using Bravolia.Audit;

namespace OutputGroups
{
    /// <summary>
    /// VVAULTAUDITOutputGroups.exe -p "&lt;inf&gt;\Group.ves"<br />
    /// この機械のユーザ（SID）⇒所属グループ名（カンマ区切り）の一覧を書く。エージェントの ReloadGroupMap が起動する
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var param = new ConsoleParamList();
            param.AddAll(args);
            var map = new UserGroupMap();
            foreach (KeyValuePair<string, List<string>> user in new ImprovmentWinAccountController().getUserBelongGroups())
                map.UGMap.Add(new[] { user.Key, string.Join(",", user.Value) });
            new XMLIO<UserGroupMap>(param.Get("-p").Value).Write(map);
            return 0;
        }
    }
}
