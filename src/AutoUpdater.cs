/*
 * Uses Velopack to keep an installed build current: before the splash screen it lets Velopack
 * handle its special startup runs, and after the first scene loads it starts a background check
 * that downloads any newer release without applying it or restarting. Errors in either step are
 * only logged as warnings.
 */
using System.Threading.Tasks;
using Velopack;

/// <summary>
/// 自動更新。起動時に配布元を見に行き、新版があればバックグラウンドで
/// ダウンロードしておき、次回起動時に適用する（アプリは自動で再起動しない）。
/// </summary>
public static class AutoUpdater
{
    const string FeedUrl = "https://updates.example/app/releases/";

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSplashScreen)]
    static void Bootstrap()
    {
        try {
            // Velopack はインストール直後などの「特殊起動」を先に処理させる必要がある
            VelopackApp.Build().Run();
        } catch (System.Exception ex) {
            UnityEngine.Debug.LogWarning("[AutoUpdater] VelopackApp.Run 失敗: " + ex.Message);
        }
    }

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void KickUpdateCheck()
    {
        // The task is discarded; CheckAsync catches its own exceptions, so none escape unobserved.
        _ = CheckAsync();
    }

    static async Task CheckAsync()
    {
        try {
            var mgr = new UpdateManager(FeedUrl);
            if(!mgr.IsInstalled) return; // Unity エディタ実行時は対象外
            UpdateInfo info = await mgr.CheckForUpdatesAsync();
            if(info == null) return; // 更新なし
            await mgr.DownloadUpdatesAsync(info);
            UnityEngine.Debug.Log("[AutoUpdater] 新バージョンをDL済み。次回起動時に自動適用されます。");
        } catch (System.Exception ex) {
            UnityEngine.Debug.LogWarning("[AutoUpdater] 更新確認に失敗: " + ex.Message);
        }
    }
}
