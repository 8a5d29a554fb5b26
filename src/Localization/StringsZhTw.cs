/*
 * Registers the Traditional Chinese texts for the export window, with one zh-TW translation per
 * RegSTR call. It covers the same twenty-three English texts, in the same order, as the other
 * language files.
 */
namespace ByRhinoView.Export.Localization
{
    // Traditional Chinese strings for the export window.
    internal static class StringsZhTw
    {
        /// <summary>
        /// Makes one call per text on the given Localizer and keeps no state. The zh-TW literal
        /// matches Lang.zh_TW. These entries are kept apart from the zh-CN ones, which differ in
        /// wording as well as script, for example 彩現 for render here.
        /// </summary>
        public static void Register(Localizer L)
        {
            L.RegSTR("byRhinoView Session Export",                                         ("zh-TW", "byRhinoView 工作階段匯出"));
            L.RegSTR("byRhinoView HTML Package Export",                                    ("zh-TW", "byRhinoView HTML 封裝匯出"));
            L.RegSTR("Mesh quality:",                                                      ("zh-TW", "網格品質:"));
            L.RegSTR("Max texture size:",                                                  ("zh-TW", "最大貼圖尺寸:"));
            L.RegSTR("Fast — coarser meshes, smallest file",                               ("zh-TW", "快速 — 較粗糙的網格，檔案最小"));
            L.RegSTR("Document — same as Rhino's render mesh setting",                     ("zh-TW", "文件 — 與 Rhino 的彩現網格設定相同"));
            L.RegSTR("Quality — finest meshes, largest file",                              ("zh-TW", "品質 — 最精細的網格，檔案最大"));
            L.RegSTR("Include curves as lines",                                            ("zh-TW", "將曲線以線包含"));
            L.RegSTR("Include textures",                                                   ("zh-TW", "包含貼圖"));
            L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)", ("zh-TW", "從 Brep 拓樸儲存邊緣 (在檢視器中更快更準確)"));
            L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)", ("zh-TW", "將物件合併為較少的網格 (顯示速度大幅提升，個別物件選取受限)"));
            L.RegSTR("Compress vertex data (halves size and GPU memory)",                  ("zh-TW", "壓縮頂點資料 (檔案大小與 GPU 記憶體減半)"));
            L.RegSTR("Objects without a stored render mesh are meshed on export,",         ("zh-TW", "沒有儲存彩現網格的物件會在匯出時網格化，"));
            L.RegSTR("so they appear shaded in the viewer.",                               ("zh-TW", "因此在檢視器中會顯示為著色狀態。"));
            L.RegSTR("Password:",                                                          ("zh-TW", "密碼:"));
            L.RegSTR("Leave empty for no password. The password is not stored anywhere —", ("zh-TW", "留空表示不設密碼。密碼不會儲存在任何地方 —"));
            L.RegSTR("if it is lost, the package cannot be opened.",                       ("zh-TW", "一旦遺失，將無法開啟此封裝。"));
            L.RegSTR("Hide the File menu in the package",                                  ("zh-TW", "在封裝中隱藏檔案功能表"));
            L.RegSTR("Check for a newer byRhinoView viewer",                              ("zh-TW", "檢查是否有較新的 byRhinoView 檢視器"));
            // As in the Simplified Chinese file, this half holds the whole second English sentence
            // and the next half only the result clause. Edits must keep the pair together rather
            // than match each half to its English argument.
            L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",       ("zh-TW", "HTML 封裝內嵌檢視器。更新會在詢問後下載，"));
            L.RegSTR("asking, so the packages you create stay current.",                   ("zh-TW", "因此您建立的封裝會保持最新。"));
            L.RegSTR("OK",                                                                 ("zh-TW", "確定"));
            L.RegSTR("Cancel",                                                             ("zh-TW", "取消"));
        }
    }
}
