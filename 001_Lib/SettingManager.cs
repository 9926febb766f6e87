/*
 * Keeps a process-wide store of one loaded XMLFile per type, along with the path it came from.
 * loadSettingFile must run first for a type, because it registers both the object and the path
 * that getSetting and saveSettingFile look up. Entries are keyed by the type argument as written
 * at the call, so getSetting<Base>() does not find a setting loaded with loadSettingFile<Derived>.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common
{
    /// <summary>
    /// 設定ファイル（XML）を型ごとに1つずつ保持する。
    /// getSettingは共有の設定オブジェクトそのものを返し、呼び出し側が変更してsaveSettingFileで保存する
    /// </summary>
    public class SettingManager
    {
        private static readonly SettingManager instance = new SettingManager();

        private readonly object sync = new object();
        private readonly Dictionary<Type, XMLFile> settings = new Dictionary<Type, XMLFile>();
        private readonly Dictionary<Type, string> paths = new Dictionary<Type, string>();

        private SettingManager()
        {
        }

        public static SettingManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// ファイルを読み込み（無ければ既定値）、以後getSettingが返す設定とする。saveSettingFileの保存先もこのファイルになる
        /// </summary>
        public T loadSettingFile<T>(string path) where T : XMLFile, new()
        {
            // The file is read outside the lock. A missing file gives a new T with its defaults,
            // which is not written to disk until saveSettingFile.
            T setting = File.Exists(path) ? new XMLIO<T>(path).Read() : new T();
            lock (sync)
            {
                settings[typeof(T)] = setting;
                paths[typeof(T)] = path;
            }
            return setting;
        }

        public T getSetting<T>() where T : XMLFile
        {
            lock (sync)
            {
                XMLFile setting;
                if (!settings.TryGetValue(typeof(T), out setting))
                    throw new InvalidOperationException(typeof(T).Name + "の設定ファイルが読み込まれていません");
                return (T)setting;
            }
        }

        /// <summary>
        /// loadSettingFileで読み込んだファイルへ書き込み、以後getSettingが返す設定とする
        /// </summary>
        public void saveSettingFile<T>(T setting) where T : XMLFile
        {
            lock (sync)
            {
                string path;
                if (!paths.TryGetValue(typeof(T), out path))
                    throw new InvalidOperationException(typeof(T).Name + "の設定ファイルが読み込まれていません");
                // Writing happens under the lock, so two saves of the same type do not interleave;
                // if Write throws, the stored object is left as it was.
                new XMLIO<T>(path).Write(setting);
                settings[typeof(T)] = setting;
            }
        }
    }
}
