/*
 * Registers the Japanese (ja-JP) texts for the export dialogs, with one RegSTR call per English
 * string carrying a tuple of culture tag and Japanese translation. Register holds nothing itself;
 * the Localizer passed in takes every entry. The 23 English texts and their order match the other
 * language files.
 */
namespace ByRhinoView.Export.Localization;

internal static class StringsJa
{
    public static void Register(Localizer L)
    {
        L.RegSTR("byRhinoView Session Export",
            ("ja-JP", "byRhinoView セッションエクスポート"));
        L.RegSTR("byRhinoView HTML Package Export",
            ("ja-JP", "byRhinoView HTML パッケージエクスポート"));
        L.RegSTR("Mesh quality:",
            ("ja-JP", "メッシュ品質:"));
        L.RegSTR("Max texture size:",
            ("ja-JP", "最大テクスチャサイズ:"));
        L.RegSTR("Fast — coarser meshes, smallest file",
            ("ja-JP", "高速 — 粗いメッシュ、最小のファイル"));
        L.RegSTR("Document — same as Rhino's render mesh setting",
            ("ja-JP", "ドキュメント — Rhino のレンダリングメッシュ設定と同じ"));
        L.RegSTR("Quality — finest meshes, largest file",
            ("ja-JP", "品質 — 最も精細なメッシュ、最大のファイル"));
        L.RegSTR("Include curves as lines",
            ("ja-JP", "曲線を線として含める"));
        L.RegSTR("Include textures",
            ("ja-JP", "テクスチャを含める"));
        // "Brep" is left in Latin script inside the Japanese text, as is "GPU" in the vertex
        // compression entry below.
        L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)",
            ("ja-JP", "Brep トポロジーからエッジを保存 (ビューアで高速かつ正確)"));
        L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)",
            ("ja-JP", "オブジェクトを少ないメッシュに結合 (表示が大幅に高速化、オブジェクト単位の選択は制限)"));
        L.RegSTR("Compress vertex data (halves size and GPU memory)",
            ("ja-JP", "頂点データを圧縮 (サイズと GPU メモリが半分)"));
        // The English sentence is split over two entries, and the Japanese halves follow the same
        // two clauses, the first ending in a comma so the pair reads as one sentence.
        L.RegSTR("Objects without a stored render mesh are meshed on export,",
            ("ja-JP", "レンダリングメッシュが保存されていないオブジェクトはエクスポート時にメッシュ化され、"));
        L.RegSTR("so they appear shaded in the viewer.",
            ("ja-JP", "ビューアでシェーディング表示されます。"));
        L.RegSTR("Password:",
            ("ja-JP", "パスワード:"));
        L.RegSTR("Leave empty for no password. The password is not stored anywhere —",
            ("ja-JP", "空欄の場合はパスワードなし。パスワードはどこにも保存されないため —"));
        L.RegSTR("if it is lost, the package cannot be opened.",
            ("ja-JP", "紛失するとパッケージを開けなくなります。"));
        L.RegSTR("Hide the File menu in the package",
            ("ja-JP", "パッケージのファイルメニューを非表示にする"));
        L.RegSTR("Check for a newer byRhinoView viewer",
            ("ja-JP", "新しい byRhinoView ビューアを確認"));
        // Japanese word order moves the download verb into the second half, so these two
        // translations match the English only when read as a pair.
        L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",
            ("ja-JP", "HTML パッケージにはビューアが埋め込まれます。更新は確認後に"));
        L.RegSTR("asking, so the packages you create stay current.",
            ("ja-JP", "ダウンロードされるため、作成したパッケージは最新に保たれます。"));
        // Kept identical to the English so that every English text has a ja-JP entry.
        L.RegSTR("OK",
            ("ja-JP", "OK"));
        L.RegSTR("Cancel",
            ("ja-JP", "キャンセル"));
    }
}
