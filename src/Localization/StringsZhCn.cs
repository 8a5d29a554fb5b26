/*
 * Registers the Simplified Chinese texts for the export window. Each RegSTR call pairs the English
 * text with one zh-CN translation, covering the same twenty-three texts as the other language
 * files.
 */
namespace ByRhinoView.Export.Localization
{
    // Simplified Chinese strings for the export window.
    internal static class StringsZhCn
    {
        /// <summary>
        /// Makes one call per text on the given Localizer and keeps no state. The zh-CN literal
        /// matches Lang.zh_CN exactly.
        /// </summary>
        public static void Register(Localizer L)
        {
            L.RegSTR("byRhinoView Session Export",                                         ("zh-CN", "byRhinoView 会话导出"));
            L.RegSTR("byRhinoView HTML Package Export",                                    ("zh-CN", "byRhinoView HTML 包导出"));
            // Labels keep the ASCII colon from the English text.
            L.RegSTR("Mesh quality:",                                                      ("zh-CN", "网格品质:"));
            L.RegSTR("Max texture size:",                                                  ("zh-CN", "最大贴图尺寸:"));
            L.RegSTR("Fast — coarser meshes, smallest file",                               ("zh-CN", "快速 — 较粗的网格，文件最小"));
            L.RegSTR("Document — same as Rhino's render mesh setting",                     ("zh-CN", "文件 — 与 Rhino 的渲染网格设置相同"));
            L.RegSTR("Quality — finest meshes, largest file",                              ("zh-CN", "品质 — 最精细的网格，文件最大"));
            L.RegSTR("Include curves as lines",                                            ("zh-CN", "将曲线作为线包含"));
            L.RegSTR("Include textures",                                                   ("zh-CN", "包含贴图"));
            L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)", ("zh-CN", "从 Brep 拓扑保存边缘 (在查看器中更快更准确)"));
            L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)", ("zh-CN", "将物件合并为更少的网格 (显示速度大幅提升，单个物件选取受限)"));
            L.RegSTR("Compress vertex data (halves size and GPU memory)",                  ("zh-CN", "压缩顶点数据 (体积与 GPU 内存减半)"));
            L.RegSTR("Objects without a stored render mesh are meshed on export,",         ("zh-CN", "没有存储渲染网格的物件会在导出时进行网格化，"));
            L.RegSTR("so they appear shaded in the viewer.",                               ("zh-CN", "因此在查看器中显示为着色状态。"));
            L.RegSTR("Password:",                                                          ("zh-CN", "密码:"));
            L.RegSTR("Leave empty for no password. The password is not stored anywhere —", ("zh-CN", "留空表示不设密码。密码不会保存在任何地方 —"));
            L.RegSTR("if it is lost, the package cannot be opened.",                       ("zh-CN", "一旦丢失，将无法打开该包。"));
            L.RegSTR("Hide the File menu in the package",                                  ("zh-CN", "在包中隐藏文件菜单"));
            L.RegSTR("Check for a newer byRhinoView viewer",                              ("zh-CN", "检查是否有更新的 byRhinoView 查看器"));
            // This split does not follow the English. This half holds the whole second English
            // sentence, and the next half holds only the closing result clause. The halves
            // therefore cannot be edited one-for-one against their English first arguments.
            L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",       ("zh-CN", "HTML 包内嵌查看器。更新会在询问后下载，"));
            L.RegSTR("asking, so the packages you create stay current.",                   ("zh-CN", "因此您创建的包始终保持最新。"));
            L.RegSTR("OK",                                                                 ("zh-CN", "确定"));
            L.RegSTR("Cancel",                                                             ("zh-CN", "取消"));
        }
    }
}
