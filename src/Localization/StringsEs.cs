/*
 * Registers the Spanish (es-ES) texts for the export dialogs. Register makes one RegSTR call for
 * each of 23 English strings, passing the English text followed by a tuple of culture tag and
 * translation, and keeps no state of its own: everything goes into the Localizer it is given. The
 * English texts and their order are the same as in the other language files in this folder, so
 * rewording one here would leave it out of step with its counterparts there.
 */
namespace ByRhinoView.Export.Localization;

internal static class StringsEs
{
    /// <summary>
    /// Only the supplied Localizer receives these entries. Calling this twice repeats all 23 calls,
    /// and what happens to a repeated text is up to the Localizer's own code.
    /// </summary>
    public static void Register(Localizer L)
    {
        L.RegSTR("byRhinoView Session Export",
            ("es-ES", "Exportación de sesión de byRhinoView"));
        L.RegSTR("byRhinoView HTML Package Export",
            ("es-ES", "Exportación de paquete HTML de byRhinoView"));
        L.RegSTR("Mesh quality:",
            ("es-ES", "Calidad de malla:"));
        L.RegSTR("Max texture size:",
            ("es-ES", "Tamaño máximo de textura:"));
        // Each of the three mesh-quality choices is written as a name, an em dash and a hint, and
        // each translation keeps that shape.
        L.RegSTR("Fast — coarser meshes, smallest file",
            ("es-ES", "Rápida — mallas más gruesas, archivo más pequeño"));
        L.RegSTR("Document — same as Rhino's render mesh setting",
            ("es-ES", "Documento — igual que la configuración de malla de renderizado de Rhino"));
        L.RegSTR("Quality — finest meshes, largest file",
            ("es-ES", "Calidad — mallas más finas, archivo más grande"));
        L.RegSTR("Include curves as lines",
            ("es-ES", "Incluir curvas como líneas"));
        L.RegSTR("Include textures",
            ("es-ES", "Incluir texturas"));
        L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)",
            ("es-ES", "Guardar aristas de la topología de las Breps (más rápido y preciso en el visor)"));
        L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)",
            ("es-ES", "Combinar objetos en menos mallas (visualización mucho más rápida, selección por objeto limitada)"));
        L.RegSTR("Compress vertex data (halves size and GPU memory)",
            ("es-ES", "Comprimir datos de vértices (reduce a la mitad el tamaño y la memoria de GPU)"));
        // This English sentence is split across two entries. The Spanish halves are split at the
        // same point, so each half translates only its own part.
        L.RegSTR("Objects without a stored render mesh are meshed on export,",
            ("es-ES", "Los objetos sin malla de renderizado guardada se mallan al exportar,"));
        L.RegSTR("so they appear shaded in the viewer.",
            ("es-ES", "por lo que aparecen sombreados en el visor."));
        L.RegSTR("Password:",
            ("es-ES", "Contraseña:"));
        L.RegSTR("Leave empty for no password. The password is not stored anywhere —",
            ("es-ES", "Déjelo vacío para no usar contraseña. La contraseña no se almacena en ningún sitio —"));
        L.RegSTR("if it is lost, the package cannot be opened.",
            ("es-ES", "si se pierde, el paquete no podrá abrirse."));
        L.RegSTR("Hide the File menu in the package",
            ("es-ES", "Ocultar el menú Archivo en el paquete"));
        L.RegSTR("Check for a newer byRhinoView viewer",
            ("es-ES", "Buscar un visor de byRhinoView más reciente"));
        // Here the split does not line up: "tras" moves into the second Spanish half. The two
        // halves therefore read correctly only as a pair, not line for line.
        L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",
            ("es-ES", "Los paquetes HTML incorporan el visor. Las actualizaciones se descargan"));
        L.RegSTR("asking, so the packages you create stay current.",
            ("es-ES", "tras preguntar, de modo que los paquetes que cree se mantienen al día."));
        // "OK" becomes "Aceptar", the usual Spanish label for a confirming button.
        L.RegSTR("OK",
            ("es-ES", "Aceptar"));
        L.RegSTR("Cancel",
            ("es-ES", "Cancelar"));
    }
}
