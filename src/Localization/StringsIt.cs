/*
 * Registers the Italian (it-IT) texts for the export dialogs. Register calls RegSTR once for each
 * of 23 English strings, pairing the English text with a tuple of culture tag and Italian
 * translation, and leaves all storage to the Localizer it receives. The list matches the other
 * language files in content and order, including the sentences split across two entries.
 */
namespace ByRhinoView.Export.Localization;

internal static class StringsIt
{
    public static void Register(Localizer L)
    {
        L.RegSTR("byRhinoView Session Export",
            ("it-IT", "Esportazione sessione byRhinoView"));
        L.RegSTR("byRhinoView HTML Package Export",
            ("it-IT", "Esportazione pacchetto HTML byRhinoView"));
        // Italian keeps the English technical term "mesh", here and in the quality options below,
        // rather than translating it.
        L.RegSTR("Mesh quality:",
            ("it-IT", "Qualità mesh:"));
        L.RegSTR("Max texture size:",
            ("it-IT", "Dimensione massima texture:"));
        L.RegSTR("Fast — coarser meshes, smallest file",
            ("it-IT", "Veloce — mesh più grossolane, file più piccolo"));
        L.RegSTR("Document — same as Rhino's render mesh setting",
            ("it-IT", "Documento — come l'impostazione della mesh di render di Rhino"));
        L.RegSTR("Quality — finest meshes, largest file",
            ("it-IT", "Qualità — mesh più fini, file più grande"));
        L.RegSTR("Include curves as lines",
            ("it-IT", "Includi le curve come linee"));
        L.RegSTR("Include textures",
            ("it-IT", "Includi le texture"));
        L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)",
            ("it-IT", "Salva i bordi dalla topologia dei Brep (più veloce e preciso nel visualizzatore)"));
        L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)",
            ("it-IT", "Unisci gli oggetti in meno mesh (visualizzazione molto più veloce, selezione per oggetto limitata)"));
        L.RegSTR("Compress vertex data (halves size and GPU memory)",
            ("it-IT", "Comprimi i dati dei vertici (dimensione e memoria GPU dimezzate)"));
        // The first half of this split sentence carries the whole Italian main clause, ending at
        // "all'esportazione," just as the English half ends at "on export,".
        L.RegSTR("Objects without a stored render mesh are meshed on export,",
            ("it-IT", "Gli oggetti senza mesh di render salvata vengono convertiti in mesh all'esportazione,"));
        L.RegSTR("so they appear shaded in the viewer.",
            ("it-IT", "quindi appaiono ombreggiati nel visualizzatore."));
        // The Italian text is the same as the English one, but it is registered anyway, like every
        // other entry, so the file covers all 23 texts.
        L.RegSTR("Password:",
            ("it-IT", "Password:"));
        L.RegSTR("Leave empty for no password. The password is not stored anywhere —",
            ("it-IT", "Lasciare vuoto per non usare una password. La password non viene memorizzata —"));
        L.RegSTR("if it is lost, the package cannot be opened.",
            ("it-IT", "se viene persa, il pacchetto non potrà essere aperto."));
        L.RegSTR("Hide the File menu in the package",
            ("it-IT", "Nascondi il menu File nel pacchetto"));
        L.RegSTR("Check for a newer byRhinoView viewer",
            ("it-IT", "Cerca un visualizzatore byRhinoView più recente"));
        // The Italian split matches the English one: "scaricati" ends the first half and "previa
        // richiesta" starts the second.
        L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",
            ("it-IT", "I pacchetti HTML incorporano il visualizzatore. Gli aggiornamenti vengono scaricati"));
        L.RegSTR("asking, so the packages you create stay current.",
            ("it-IT", "previa richiesta, così i pacchetti creati restano aggiornati."));
        // Another entry identical to its English text, kept so that no text is left without an
        // it-IT entry.
        L.RegSTR("OK",
            ("it-IT", "OK"));
        L.RegSTR("Cancel",
            ("it-IT", "Annulla"));
    }
}
