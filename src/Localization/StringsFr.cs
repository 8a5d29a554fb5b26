/*
 * Registers the French (fr-FR) texts for the export dialogs, one RegSTR call per English string.
 * Each call passes the English text and a tuple holding the culture tag and its French
 * translation. The same 23 English texts appear here in the same order as in the other language
 * files, and nothing is kept in this class, since the Localizer passed to Register receives every
 * entry.
 */
namespace ByRhinoView.Export.Localization;

internal static class StringsFr
{
    /// <summary>
    /// The culture tag is written out in full in every call rather than once per file, so each
    /// entry stands on its own.
    /// </summary>
    public static void Register(Localizer L)
    {
        L.RegSTR("byRhinoView Session Export",
            ("fr-FR", "Exportation de session byRhinoView"));
        L.RegSTR("byRhinoView HTML Package Export",
            ("fr-FR", "Exportation de paquet HTML byRhinoView"));
        // French labels put a space before the colon, as French typography does, so these differ
        // from the English by more than the words.
        L.RegSTR("Mesh quality:",
            ("fr-FR", "Qualité de maillage :"));
        L.RegSTR("Max texture size:",
            ("fr-FR", "Taille de texture max. :"));
        L.RegSTR("Fast — coarser meshes, smallest file",
            ("fr-FR", "Rapide — maillages plus grossiers, fichier le plus petit"));
        L.RegSTR("Document — same as Rhino's render mesh setting",
            ("fr-FR", "Document — identique au réglage de maillage de rendu de Rhino"));
        L.RegSTR("Quality — finest meshes, largest file",
            ("fr-FR", "Qualité — maillages les plus fins, fichier le plus volumineux"));
        L.RegSTR("Include curves as lines",
            ("fr-FR", "Inclure les courbes comme lignes"));
        L.RegSTR("Include textures",
            ("fr-FR", "Inclure les textures"));
        L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)",
            ("fr-FR", "Enregistrer les arêtes à partir de la topologie des Breps (plus rapide et plus précis dans la visionneuse)"));
        L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)",
            ("fr-FR", "Fusionner les objets en moins de maillages (affichage beaucoup plus rapide, sélection par objet limitée)"));
        L.RegSTR("Compress vertex data (halves size and GPU memory)",
            ("fr-FR", "Compresser les données de sommets (taille et mémoire GPU réduites de moitié)"));
        // The English sentence spans two entries, and the French is split at the same clause, so
        // either half can be edited without touching the other.
        L.RegSTR("Objects without a stored render mesh are meshed on export,",
            ("fr-FR", "Les objets sans maillage de rendu enregistré sont maillés à l'exportation,"));
        L.RegSTR("so they appear shaded in the viewer.",
            ("fr-FR", "ils apparaissent donc ombrés dans la visionneuse."));
        L.RegSTR("Password:",
            ("fr-FR", "Mot de passe :"));
        L.RegSTR("Leave empty for no password. The password is not stored anywhere —",
            ("fr-FR", "Laissez vide pour ne pas utiliser de mot de passe. Il n'est stocké nulle part —"));
        L.RegSTR("if it is lost, the package cannot be opened.",
            ("fr-FR", "s'il est perdu, le paquet ne pourra pas être ouvert."));
        L.RegSTR("Hide the File menu in the package",
            ("fr-FR", "Masquer le menu Fichier dans le paquet"));
        L.RegSTR("Check for a newer byRhinoView viewer",
            ("fr-FR", "Rechercher une visionneuse byRhinoView plus récente"));
        // This split also lines up: "téléchargées" ends the first French half and "après
        // confirmation" opens the second, matching "after" / "asking".
        L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",
            ("fr-FR", "Les paquets HTML intègrent la visionneuse. Les mises à jour sont téléchargées"));
        L.RegSTR("asking, so the packages you create stay current.",
            ("fr-FR", "après confirmation, afin que vos paquets restent à jour."));
        // The French text is identical to the English, yet it is still registered so that the list
        // stays entry for entry parallel with the other language files.
        L.RegSTR("OK",
            ("fr-FR", "OK"));
        L.RegSTR("Cancel",
            ("fr-FR", "Annuler"));
    }
}
