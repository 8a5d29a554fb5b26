/*
 * Registers the Polish (pl-PL) texts for the export dialogs. Register calls RegSTR once for each
 * of 23 English strings, passing the English text and a tuple of culture tag and Polish
 * translation. Everything it supplies goes into the Localizer it receives, and the texts appear in
 * the same order as in the other language files.
 */
namespace ByRhinoView.Export.Localization;

internal static class StringsPl
{
    public static void Register(Localizer L)
    {
        L.RegSTR("byRhinoView Session Export",
            ("pl-PL", "Eksport sesji byRhinoView"));
        L.RegSTR("byRhinoView HTML Package Export",
            ("pl-PL", "Eksport pakietu HTML byRhinoView"));
        L.RegSTR("Mesh quality:",
            ("pl-PL", "Jakość siatki:"));
        // The label abbreviates "maximum" to "Maks.", which keeps it close to the English length.
        L.RegSTR("Max texture size:",
            ("pl-PL", "Maks. rozmiar tekstury:"));
        L.RegSTR("Fast — coarser meshes, smallest file",
            ("pl-PL", "Szybka — grubsze siatki, najmniejszy plik"));
        L.RegSTR("Document — same as Rhino's render mesh setting",
            ("pl-PL", "Dokument — tak jak ustawienie siatki renderingu w Rhino"));
        L.RegSTR("Quality — finest meshes, largest file",
            ("pl-PL", "Jakość — najdokładniejsze siatki, największy plik"));
        L.RegSTR("Include curves as lines",
            ("pl-PL", "Dołącz krzywe jako linie"));
        L.RegSTR("Include textures",
            ("pl-PL", "Dołącz tekstury"));
        L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)",
            ("pl-PL", "Zapisz krawędzie z topologii Brep (szybciej i dokładniej w przeglądarce)"));
        // This Polish text is much longer than the English, so whatever shows it needs room for
        // the extra length.
        L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)",
            ("pl-PL", "Scal obiekty w mniejszą liczbę siatek (dużo szybsze wyświetlanie, ograniczony wybór pojedynczych obiektów)"));
        L.RegSTR("Compress vertex data (halves size and GPU memory)",
            ("pl-PL", "Kompresuj dane wierzchołków (o połowę mniejszy rozmiar i pamięć GPU)"));
        // The English sentence spans two entries, and the Polish halves follow the same clause
        // boundary, the first ending with a comma.
        L.RegSTR("Objects without a stored render mesh are meshed on export,",
            ("pl-PL", "Obiekty bez zapisanej siatki renderingu są siatkowane podczas eksportu,"));
        L.RegSTR("so they appear shaded in the viewer.",
            ("pl-PL", "więc w przeglądarce są wyświetlane jako cieniowane."));
        L.RegSTR("Password:",
            ("pl-PL", "Hasło:"));
        L.RegSTR("Leave empty for no password. The password is not stored anywhere —",
            ("pl-PL", "Pozostaw puste, aby nie ustawiać hasła. Hasło nie jest nigdzie przechowywane —"));
        L.RegSTR("if it is lost, the package cannot be opened.",
            ("pl-PL", "w razie jego utraty pakietu nie można otworzyć."));
        L.RegSTR("Hide the File menu in the package",
            ("pl-PL", "Ukryj menu Plik w pakiecie"));
        L.RegSTR("Check for a newer byRhinoView viewer",
            ("pl-PL", "Sprawdź, czy jest nowsza przeglądarka byRhinoView"));
        // The Polish split lines up with the English: "po" ends the first half and "zapytaniu"
        // opens the second, mirroring "after" / "asking".
        L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",
            ("pl-PL", "Pakiety HTML zawierają przeglądarkę. Aktualizacje są pobierane po"));
        L.RegSTR("asking, so the packages you create stay current.",
            ("pl-PL", "zapytaniu, dzięki czemu tworzone pakiety pozostają aktualne."));
        // Identical to the English, yet still registered so the list stays parallel with the other
        // language files.
        L.RegSTR("OK",
            ("pl-PL", "OK"));
        L.RegSTR("Cancel",
            ("pl-PL", "Anuluj"));
    }
}
