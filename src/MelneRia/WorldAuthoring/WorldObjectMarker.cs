/*
 * Tags a GameObject as a placed world object and holds its type ID, an optional category and a
 * flag for whether export includes it; each object can carry at most one.
 */
using UnityEngine;

namespace MelneRia.WorldAuthoring
{
    /// <summary>
    /// ワールド配置オブジェクトの種別マーカー。
    /// エクスポート(WorldLayoutExporter)は、このコンポーネントが付いた物体を WorldLayout.objects に書き出す。
    /// フォーマット: config/schemas/world-layout/v1.schema.json
    /// </summary>
    [DisallowMultipleComponent]
    public class WorldObjectMarker : MonoBehaviour
    {
        [Tooltip("サーバの objectLibrary キー等に対応させる種別ID")]
        public string typeId = "";
        [Tooltip("分類(任意): building / prop / nature など")]
        public string category = "";
        [Tooltip("エクスポート対象に含める")]
        public bool export = true;
    }
}
