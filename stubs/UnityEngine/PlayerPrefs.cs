// エンジン（Unity）の代役: PlayerPrefs（JSON ファイルに保存する設定値）
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// 文字列・整数・小数の設定値。FilePath の JSON から必要になったときに読み、Save で書く。
    /// FilePath を変えると手元の値を捨て、次に読むときその新しいファイルから読む。
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly object _lock = new object();
        /// <summary>
        /// Values are kept in the JSON file at this path, with relative paths resolved against the
        /// working directory, and they reach disk only when Save is called. Unity instead keeps
        /// PlayerPrefs in platform storage such as the Windows registry, and it also writes them
        /// when the application quits.
        /// </summary>
        static string _path = "playerprefs.json";
        static Dictionary<string, object> _values;

        public static string FilePath
        {
            get { lock (_lock) return _path; }
            set { lock (_lock) { _path = value; _values = null; } }
        }

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static bool HasKey(string key) { lock (_lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (_lock) Values.Remove(key); }
        public static void DeleteAll() { lock (_lock) Values.Clear(); }

        /// <summary>ファイルへ書く（{"strings":{},"ints":{},"floats":{}}）。</summary>
        public static void Save()
        {
            lock (_lock)
            {
                var strings = new SortedDictionary<string, string>();
                var ints = new SortedDictionary<string, int>();
                var floats = new SortedDictionary<string, float>();
                foreach (var kv in Values)
                {
                    if (kv.Value is string s) strings[kv.Key] = s;
                    else if (kv.Value is int i) ints[kv.Key] = i;
                    else if (kv.Value is float f) floats[kv.Key] = f;
                }
                var json = JsonSerializer.Serialize(new { strings, ints, floats },
                    new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, json);
            }
        }

        static T Get<T>(string key, T def)
        {
            lock (_lock) return Values.TryGetValue(key, out var v) && v is T t ? t : def;
        }

        static void Set(string key, object value) { lock (_lock) Values[key] = value; }

        static Dictionary<string, object> Values => _values ??= Load();

        static Dictionary<string, object> Load()
        {
            var d = new Dictionary<string, object>();
            try
            {
                if (!File.Exists(_path)) return d;
                using (var doc = JsonDocument.Parse(File.ReadAllText(_path)))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("strings", out var s)) foreach (var p in s.EnumerateObject()) d[p.Name] = p.Value.GetString();
                    if (root.TryGetProperty("ints", out var i)) foreach (var p in i.EnumerateObject()) d[p.Name] = p.Value.GetInt32();
                    if (root.TryGetProperty("floats", out var f)) foreach (var p in f.EnumerateObject()) d[p.Name] = p.Value.GetSingle();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerPrefs: {_path} を読めませんでした: {e.Message}");
            }
            return d;
        }
    }
}
