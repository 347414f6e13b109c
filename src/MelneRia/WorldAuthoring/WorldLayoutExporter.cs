/*
 * Finds every WorldObjectMarker, skips markers with export off or outside the active scene, and
 * returns a JSON object with one entry per remaining marker, as indented text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelneRia.WorldAuthoring
{
    /// <summary>
    /// ワークスペースの配置を WorldLayout の objects に書き出す。
    /// 対象はアクティブシーンの WorldObjectMarker（export がオン）だけで、
    /// 加算ロードした環境シーンの物体は含めない。
    /// 各物体はサーバーの配置物と同じ形（id / object_type / category / position / rotation[rad] / scale）。
    /// </summary>
    public static class WorldLayoutExporter
    {
        public static string Export()
        {
            var objects = new JArray();
            var active = SceneManager.GetActiveScene();
            foreach (var marker in Object.FindObjectsOfType<WorldObjectMarker>())
            {
                // Comparing against the active scene is what leaves out markers in additively
                // loaded scenes, even when their export flag is on.
                if (!marker.export || marker.gameObject.scene != active) continue;
                var t = marker.transform;
                // eulerAngles lie in [0, 360), so a yaw of -90 is written as 270° ≈ 4.712 rad
                // rather than a negative value.
                var rot = t.eulerAngles * Mathf.Deg2Rad;
                objects.Add(new JObject
                {
                    ["id"] = marker.gameObject.name,
                    ["object_type"] = marker.typeId,
                    ["category"] = marker.category,
                    ["position"] = Xyz(t.position),
                    ["rotation"] = Xyz(rot),
                    ["scale"] = Xyz(t.lossyScale),
                });
            }
            return new JObject { ["objects"] = objects }.ToString(Formatting.Indented);
        }

        static JObject Xyz(Vector3 v) => new JObject { ["x"] = v.x, ["y"] = v.y, ["z"] = v.z };
    }
}
