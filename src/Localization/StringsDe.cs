/*
 * Registers the German (de-DE) text for the export dialog strings under the same English keys as
 * the Czech set, so a Localizer whose culture is de-DE returns these values.
 */
namespace ByRhinoView.Export.Localization
{
    static class StringsDe
    {
        public static void Register(Localizer L)
        {
            // Only an exact "de-DE" culture name reaches these entries. Other German cultures such
            // as "de-AT" or "de-CH" fall back to en-US and then to the English key.
            L.RegSTR("byRhinoView Session Export", ("de-DE", "byRhinoView Sitzungsexport"));
            L.RegSTR("byRhinoView HTML Package Export", ("de-DE", "byRhinoView HTML-Paketexport"));
            L.RegSTR("Mesh quality:", ("de-DE", "Netzqualität:"));
            L.RegSTR("Max texture size:", ("de-DE", "Max. Texturgröße:"));
            L.RegSTR("Fast — coarser meshes, smallest file", ("de-DE", "Schnell — gröbere Netze, kleinste Datei"));
            L.RegSTR("Document — same as Rhino's render mesh setting", ("de-DE", "Dokument — wie die Renderingnetz-Einstellung von Rhino"));
            L.RegSTR("Quality — finest meshes, largest file", ("de-DE", "Qualität — feinste Netze, größte Datei"));
            L.RegSTR("Include curves as lines", ("de-DE", "Kurven als Linien einschließen"));
            L.RegSTR("Include textures", ("de-DE", "Texturen einschließen"));
            L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)", ("de-DE", "Kanten aus der Brep-Topologie speichern (schneller und genauer im Viewer)"));
            L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)", ("de-DE", "Objekte zu weniger Netzen zusammenfassen (viel schnellere Anzeige, eingeschränkte Einzelauswahl)"));
            L.RegSTR("Compress vertex data (halves size and GPU memory)", ("de-DE", "Vertexdaten komprimieren (halbiert Größe und GPU-Speicher)"));
            // Each half of a split sentence is its own key, and the German halves are worded to
            // read in order when shown one after the other.
            L.RegSTR("Objects without a stored render mesh are meshed on export,", ("de-DE", "Objekte ohne gespeichertes Renderingnetz werden beim Export vernetzt,"));
            L.RegSTR("so they appear shaded in the viewer.", ("de-DE", "sodass sie im Viewer schattiert erscheinen."));
            L.RegSTR("Password:", ("de-DE", "Kennwort:"));
            L.RegSTR("Leave empty for no password. The password is not stored anywhere —", ("de-DE", "Leer lassen für kein Kennwort. Das Kennwort wird nirgends gespeichert —"));
            L.RegSTR("if it is lost, the package cannot be opened.", ("de-DE", "geht es verloren, kann das Paket nicht geöffnet werden."));
            L.RegSTR("Hide the File menu in the package", ("de-DE", "Das Menü Datei im Paket ausblenden"));
            L.RegSTR("Check for a newer byRhinoView viewer", ("de-DE", "Nach einem neueren byRhinoView-Viewer suchen"));
            // The German verb "heruntergeladen" moves into the second key, so the split no longer
            // mirrors the English. Only the joined pair reads as one sentence.
            L.RegSTR("HTML packages embed the viewer. Updates are downloaded after", ("de-DE", "HTML-Pakete enthalten den Viewer. Updates werden nach Rückfrage"));
            L.RegSTR("asking, so the packages you create stay current.", ("de-DE", "heruntergeladen, damit Ihre Pakete aktuell bleiben."));
            // Registering a value identical to the key still makes the de-DE lookup hit first
            // instead of falling through to en-US or the key.
            L.RegSTR("OK", ("de-DE", "OK"));
            L.RegSTR("Cancel", ("de-DE", "Abbrechen"));
        }
    }
}
