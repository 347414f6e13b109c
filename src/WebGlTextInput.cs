/*
 * Wraps GUILayout text fields so that each one carries a control name, which callers can then
 * focus or compare with GUI.GetNameOfFocusedControl.
 */
using UnityEngine;

/// <summary>
/// パネルの文字入力欄。WebGL ではブラウザの入力要素を重ねて日本語入力を通すが、
/// このデスクトップ版では名前付きの IMGUI 入力欄そのものを使う。
/// Submitted・Close・SetValue はブラウザ側の入力要素のためのもので、ここでは何もしない
/// （Enter は呼ぶ側が IMGUI のキーイベントで拾う）。
/// </summary>
public static class WebGlTextInput
{
    /// <summary>複数行の入力欄。</summary>
    public static string Area(string name, string value, int maxLength, params GUILayoutOption[] options)
    {
        GUI.SetNextControlName(name);
        // A null value is shown as empty text. The edited text is returned, so the caller must
        // store it for the change to persist.
        return GUILayout.TextArea(value ?? "", maxLength, options);
    }

    /// <summary>一行の入力欄。</summary>
    public static string Field(string name, string value, int maxLength, params GUILayoutOption[] options)
    {
        GUI.SetNextControlName(name);
        return GUILayout.TextField(value ?? "", maxLength, options);
    }

    /// <summary>ブラウザの入力要素で送信されたか。デスクトップでは常に false。</summary>
    public static bool Submitted(string name) => false;

    /// <summary>ブラウザの入力要素を閉じる。デスクトップでは何もしない。</summary>
    public static void Close(string name) { }

    /// <summary>ブラウザの入力要素の値を書き換える。デスクトップでは何もしない。</summary>
    public static void SetValue(string name, string value) { }
}
