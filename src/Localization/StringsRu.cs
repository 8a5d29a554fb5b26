/*
 * Registers the Russian texts for the export window. Each RegSTR call gives one ru-RU pair after
 * the English first argument. The twenty-three English arguments and their order are the same as
 * in the Portuguese and Chinese files. A text added to any one of these files needs a matching
 * call in each of the others, or those languages are left without that translation.
 */
namespace ByRhinoView.Export.Localization
{
    // Russian strings for the export window.
    internal static class StringsRu
    {
        /// <summary>
        /// Makes one call per text on the given Localizer and keeps no state. The ru-RU literal
        /// matches Lang.ru_RU exactly.
        /// </summary>
        public static void Register(Localizer L)
        {
            L.RegSTR("byRhinoView Session Export",                                         ("ru-RU", "Экспорт сеанса byRhinoView"));
            L.RegSTR("byRhinoView HTML Package Export",                                    ("ru-RU", "Экспорт HTML-пакета byRhinoView"));
            L.RegSTR("Mesh quality:",                                                      ("ru-RU", "Качество сетки:"));
            L.RegSTR("Max texture size:",                                                  ("ru-RU", "Макс. размер текстуры:"));
            L.RegSTR("Fast — coarser meshes, smallest file",                               ("ru-RU", "Быстро — более грубые сетки, наименьший файл"));
            L.RegSTR("Document — same as Rhino's render mesh setting",                     ("ru-RU", "Документ — как в настройках сетки рендеринга Rhino"));
            L.RegSTR("Quality — finest meshes, largest file",                              ("ru-RU", "Качество — наиболее точные сетки, наибольший файл"));
            L.RegSTR("Include curves as lines",                                            ("ru-RU", "Включить кривые как линии"));
            L.RegSTR("Include textures",                                                   ("ru-RU", "Включить текстуры"));
            L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)", ("ru-RU", "Сохранять рёбра из топологии Brep (быстрее и точнее в просмотрщике)"));
            L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)", ("ru-RU", "Объединить объекты в меньшее число сеток (гораздо быстрее, выбор отдельных объектов ограничен)"));
            L.RegSTR("Compress vertex data (halves size and GPU memory)",                  ("ru-RU", "Сжимать данные вершин (вдвое меньше размер и память GPU)"));
            // The Russian halves break where the English halves break, at the comma after export.
            // Each half therefore stays a readable clause on its own.
            L.RegSTR("Objects without a stored render mesh are meshed on export,",         ("ru-RU", "Объекты без сохранённой сетки рендеринга разбиваются на сетку при экспорте,"));
            L.RegSTR("so they appear shaded in the viewer.",                               ("ru-RU", "поэтому в просмотрщике они отображаются затенёнными."));
            L.RegSTR("Password:",                                                          ("ru-RU", "Пароль:"));
            L.RegSTR("Leave empty for no password. The password is not stored anywhere —", ("ru-RU", "Оставьте пустым, чтобы не задавать пароль. Пароль нигде не сохраняется —"));
            L.RegSTR("if it is lost, the package cannot be opened.",                       ("ru-RU", "если он утерян, пакет открыть не удастся."));
            L.RegSTR("Hide the File menu in the package",                                  ("ru-RU", "Скрыть меню Файл в пакете"));
            L.RegSTR("Check for a newer byRhinoView viewer",                              ("ru-RU", "Проверить наличие более нового просмотрщика byRhinoView"));
            // Like the English, this half breaks mid-phrase and the next call finishes it. The two
            // entries read correctly only when they are shown one after the other.
            L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",       ("ru-RU", "HTML-пакеты содержат просмотрщик. Обновления загружаются после"));
            L.RegSTR("asking, so the packages you create stay current.",                   ("ru-RU", "запроса, поэтому создаваемые пакеты остаются актуальными."));
            L.RegSTR("OK",                                                                 ("ru-RU", "ОК"));
            L.RegSTR("Cancel",                                                             ("ru-RU", "Отмена"));
        }
    }
}
