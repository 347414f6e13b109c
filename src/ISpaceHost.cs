using UnityEngine;

/// <summary>
/// パネル（焚き火の儀式・ゆうべの軌跡・住人との対話）が空間クライアントに求める窓口。
/// 接続先・ログイン状態・いまいるワールドとプレイヤーの位置を読み、
/// パネルの開閉・フィード・吹き出しを頼む。
/// </summary>
public interface ISpaceHost
{
    /// <summary>サーバーの URL。</summary>
    string ServerUrl { get; }
    /// <summary>Bearer トークン。未ログインなら null か空。</summary>
    string AuthToken { get; }
    /// <summary>いまいるワールドの id。</summary>
    string WorldId { get; }
    /// <summary>プレイヤーの位置。まだ居なければ null。</summary>
    Vector3? PlayerPosition { get; }
    /// <summary>開いているパネル名（"ritual" / "trail" / "resident" など）。無ければ null。</summary>
    string OpenedPanel { get; }
    /// <summary>パネルを描く領域（画面の右側）。</summary>
    Rect PanelArea { get; }

    /// <summary>パネルを開く。null で閉じる。</summary>
    void OpenPanel(string name);
    /// <summary>フィードに一行足す。</summary>
    void Log(string line);
    /// <summary>相棒の吹き出しを出す。</summary>
    void SayCompanion(string text);
    /// <summary>エージェントに話させる。そのエージェントがこのワールドに居なければ false。</summary>
    bool SayNpc(string agentId, string text);
    /// <summary>このワールドのエージェントの位置。居なければ null。</summary>
    Vector3? AgentPosition(string agentId);
    /// <summary>指定ワールドへの門の位置。このワールドに無ければ null。</summary>
    Vector3? PortalTo(string worldId);
}
