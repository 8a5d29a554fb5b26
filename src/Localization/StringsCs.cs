/*
 * Registers the Czech (cs-CZ) text for the export dialogs, one RegSTR call per English source
 * string, so a Localizer whose culture is cs-CZ returns these values instead of the key.
 */
namespace ByRhinoView.Export.Localization
{
    static class StringsCs
    {
        public static void Register(Localizer L)
        {
            // The key is the exact English text, so a lookup hits only when the string passed to
            // STR matches it character for character, including the trailing colons and em dashes
            // below. Any edit to an English key needs the same edit here.
            L.RegSTR("byRhinoView Session Export", ("cs-CZ", "Export relace byRhinoView"));
            L.RegSTR("byRhinoView HTML Package Export", ("cs-CZ", "Export balíčku HTML byRhinoView"));
            L.RegSTR("Mesh quality:", ("cs-CZ", "Kvalita sítě:"));
            L.RegSTR("Max texture size:", ("cs-CZ", "Max. velikost textury:"));
            L.RegSTR("Fast — coarser meshes, smallest file", ("cs-CZ", "Rychlá — hrubší sítě, nejmenší soubor"));
            L.RegSTR("Document — same as Rhino's render mesh setting", ("cs-CZ", "Dokument — stejné jako nastavení renderovací sítě v Rhinu"));
            L.RegSTR("Quality — finest meshes, largest file", ("cs-CZ", "Kvalitní — nejjemnější sítě, největší soubor"));
            L.RegSTR("Include curves as lines", ("cs-CZ", "Zahrnout křivky jako čáry"));
            L.RegSTR("Include textures", ("cs-CZ", "Zahrnout textury"));
            L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)", ("cs-CZ", "Uložit hrany z topologie Brep (v prohlížeči rychlejší a přesnější)"));
            L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)", ("cs-CZ", "Sloučit objekty do menšího počtu sítí (mnohem rychlejší zobrazení, omezený výběr jednotlivých objektů)"));
            L.RegSTR("Compress vertex data (halves size and GPU memory)", ("cs-CZ", "Komprimovat data vrcholů (poloviční velikost i paměť GPU)"));
            // This sentence is split across two keys, each translated on its own, so the two Czech
            // halves must still read correctly when shown one after the other.
            L.RegSTR("Objects without a stored render mesh are meshed on export,", ("cs-CZ", "Objekty bez uložené renderovací sítě se při exportu převedou na síť,"));
            L.RegSTR("so they appear shaded in the viewer.", ("cs-CZ", "takže se v prohlížeči zobrazí stínované."));
            L.RegSTR("Password:", ("cs-CZ", "Heslo:"));
            L.RegSTR("Leave empty for no password. The password is not stored anywhere —", ("cs-CZ", "Ponechte prázdné, pokud nechcete heslo. Heslo se nikam neukládá —"));
            L.RegSTR("if it is lost, the package cannot be opened.", ("cs-CZ", "pokud se ztratí, balíček nelze otevřít."));
            L.RegSTR("Hide the File menu in the package", ("cs-CZ", "Skrýt nabídku Soubor v balíčku"));
            L.RegSTR("Check for a newer byRhinoView viewer", ("cs-CZ", "Zkontrolovat novější prohlížeč byRhinoView"));
            // Here the Czech split point falls at a different place than the English one ("po
            // dotazu" moves into the first half). Only the joined pair has to read as one
            // sentence.
            L.RegSTR("HTML packages embed the viewer. Updates are downloaded after", ("cs-CZ", "Balíčky HTML obsahují prohlížeč. Aktualizace se po dotazu stahují,"));
            L.RegSTR("asking, so the packages you create stay current.", ("cs-CZ", "takže vámi vytvořené balíčky zůstávají aktuální."));
            // The value is identical to the key but still registered, so the cs-CZ lookup finds it
            // directly instead of falling through.
            L.RegSTR("OK", ("cs-CZ", "OK"));
            L.RegSTR("Cancel", ("cs-CZ", "Zrušit"));
        }
    }
}
