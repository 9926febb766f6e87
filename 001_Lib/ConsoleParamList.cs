/*
 * Parses command-line words into a dictionary keyed by the exact key word, prefix included.
 * Example: the words -p, v, --hash, _debug, x, y give -p="v", --hash=null and _debug="x". The word
 * y is dropped because it neither is a key nor follows one.
 */
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// コマンドライン引数。「-」か「_」で始まる語がキーで、続く語がキーでなければその値になる（例：-p 値 --hash _debug）
    /// </summary>
    public class ConsoleParamList
    {
        public class ConsoleParam
        {
            /// <summary>値（値の無いキーはnull）</summary>
            public string Value { get; private set; }

            internal ConsoleParam(string value)
            {
                Value = value;
            }
        }

        private readonly Dictionary<string, ConsoleParam> list = new Dictionary<string, ConsoleParam>();

        public void AddAll(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!isKey(args[i])) continue;
                string key = args[i];
                string value = null;
                // ++i consumes the value word so the loop does not examine it again. A word
                // starting with "-", such as "-1", always counts as a key and never as a value.
                if (i + 1 < args.Length && !isKey(args[i + 1])) value = args[++i];
                // A repeated key overwrites the earlier entry, so the last occurrence wins.
                list[key] = new ConsoleParam(value);
            }
        }

        private static bool isKey(string arg)
        {
            return arg.StartsWith("-") || arg.StartsWith("_");
        }

        public bool isExist(string key)
        {
            return list.ContainsKey(key);
        }

        /// <summary>キーが無ければKeyNotFoundException</summary>
        public ConsoleParam Get(string key)
        {
            return list[key];
        }

        /// <summary>キーが無ければ値がdefaultValueのものを返す</summary>
        public ConsoleParam GetOrDefault(string key, string defaultValue)
        {
            ConsoleParam param;
            // The default value is wrapped in a new object on each call and is not stored.
            return list.TryGetValue(key, out param) ? param : new ConsoleParam(defaultValue);
        }
    }
}
