using System;
using System.Collections.Generic;
using System.Linq;
using Licensing;

namespace App.Redaction
{
    /// <summary>
    /// 点数标记的一个组：组名与编码。组名去掉首尾空白后比较，不分大小写。
    /// 组表存在设置 tally_groups 里，是 [{"name":…,"code":…}, …] 形式的 JSON。
    /// </summary>
    public sealed class GroupEntry
    {
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";

        public static string TrimName(string name) => (name ?? "").Trim();
        public static string TrimCode(string code) => (code ?? "").Trim();

        /// <summary>新建一个组；组名去空白后为空时返回 null。</summary>
        public static GroupEntry CreateEntry(string name, string code)
        {
            string n = TrimName(name);
            if (n.Length == 0) return null;
            return new GroupEntry { Name = n, Code = TrimCode(code) };
        }

        /// <summary>按组名找组（去空白、不分大小写）；找不到返回 null。</summary>
        public static GroupEntry FindByName(List<GroupEntry> groups, string name)
        {
            string n = TrimName(name);
            if (groups == null || n.Length == 0) return null;
            return groups.FirstOrDefault(g => g != null && string.Equals(TrimName(g.Name), n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>把 <paramref name="incoming"/> 里 <paramref name="target"/> 还没有的组（按组名）加到末尾；返回加入的个数。</summary>
        public static int MergeInto(List<GroupEntry> target, List<GroupEntry> incoming)
        {
            if (target == null || incoming == null) return 0;
            int added = 0;
            foreach (var g in incoming)
            {
                var e = g == null ? null : CreateEntry(g.Name, g.Code);
                if (e == null || FindByName(target, e.Name) != null) continue;
                target.Add(e);
                added++;
            }
            return added;
        }

        /// <summary>组表的 JSON 形式（对象列表，键 name、code），供模板等写出。</summary>
        public static List<object> ToSerializable(List<GroupEntry> groups)
        {
            var list = new List<object>();
            if (groups == null) return list;
            foreach (var g in groups)
            {
                if (g == null) continue;
                list.Add(new Dictionary<string, object> { ["name"] = TrimName(g.Name), ["code"] = TrimCode(g.Code) });
            }
            return list;
        }

        public static string Serialize(List<GroupEntry> groups)
        {
            return JsonCodec.SerializeFormatted(ToSerializable(groups), false);
        }

        /// <summary>
        /// 读组表。空串、坏 JSON 得到空表；组名为空的项与重名（不分大小写）的后一项跳过。
        /// </summary>
        public static List<GroupEntry> Deserialize(string json)
        {
            var list = new List<GroupEntry>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            List<object> items;
            try { items = JsonCodec.Parse(json) as List<object>; }
            catch (JsonCodec.FormatErr) { return list; }
            if (items == null) return list;
            foreach (var item in items.OfType<Dictionary<string, object>>())
            {
                var e = CreateEntry(JsonCodec.GetValue(item, "name") as string, JsonCodec.GetValue(item, "code") as string);
                if (e != null && FindByName(list, e.Name) == null) list.Add(e);
            }
            return list;
        }
    }

    /// <summary>组管理窗口里的一次改名：旧组名 → 新组名与新编码。</summary>
    public sealed class GroupRename
    {
        public string OldName { get; set; } = "";
        public string NewName { get; set; } = "";
        public string NewCode { get; set; } = "";
    }
}
