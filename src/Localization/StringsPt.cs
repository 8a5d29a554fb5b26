/*
 * Registers the export window's texts in two Portuguese variants. Each RegSTR call takes the
 * English text first, then one (tag, text) pair for pt-PT and one for pt-BR, so both variants are
 * filled from the same line. The English first arguments come back unchanged in the Russian and
 * Chinese files. Those files register the same twenty-three texts in the same order, so a text
 * added here needs a matching call in each of them, or those languages lack its translation.
 */
namespace ByRhinoView.Export.Localization
{
    // Portuguese strings for the export window.
    internal static class StringsPt
    {
        /// <summary>
        /// Works only through the L passed in, with one RegSTR call per text, and keeps no state of
        /// its own. Calling it a second time makes the same twenty-three registrations again.
        /// </summary>
        public static void Register(Localizer L)
        {
            // The tag literals match Lang.pt_PT and Lang.pt_BR character for character. A tag
            // spelled differently here would no longer match those constants.
            L.RegSTR("byRhinoView Session Export",                                         ("pt-PT", "Exportação de sessão byRhinoView"), ("pt-BR", "Exportação de sessão byRhinoView"));
            L.RegSTR("byRhinoView HTML Package Export",                                    ("pt-PT", "Exportação de pacote HTML byRhinoView"), ("pt-BR", "Exportação de pacote HTML byRhinoView"));
            L.RegSTR("Mesh quality:",                                                      ("pt-PT", "Qualidade da malha:"), ("pt-BR", "Qualidade da malha:"));
            L.RegSTR("Max texture size:",                                                  ("pt-PT", "Tamanho máximo da textura:"), ("pt-BR", "Tamanho máximo da textura:"));
            // The three mesh quality labels follow MeshQuality's order of Fast, Default and
            // Quality. The label for Default reads Document, not Default.
            L.RegSTR("Fast — coarser meshes, smallest file",                               ("pt-PT", "Rápida — malhas mais grosseiras, ficheiro mais pequeno"), ("pt-BR", "Rápida — malhas mais grosseiras, menor arquivo"));
            L.RegSTR("Document — same as Rhino's render mesh setting",                     ("pt-PT", "Documento — igual à definição de malha de render do Rhino"), ("pt-BR", "Documento — igual à configuração de malha de renderização do Rhino"));
            L.RegSTR("Quality — finest meshes, largest file",                              ("pt-PT", "Qualidade — malhas mais finas, ficheiro maior"), ("pt-BR", "Qualidade — malhas mais finas, maior arquivo"));
            L.RegSTR("Include curves as lines",                                            ("pt-PT", "Incluir curvas como linhas"), ("pt-BR", "Incluir curvas como linhas"));
            L.RegSTR("Include textures",                                                   ("pt-PT", "Incluir texturas"), ("pt-BR", "Incluir texturas"));
            L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)", ("pt-PT", "Guardar arestas a partir da topologia dos Breps (mais rápido e preciso no visualizador)"), ("pt-BR", "Salvar arestas a partir da topologia dos Breps (mais rápido e preciso no visualizador)"));
            L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)", ("pt-PT", "Unir objetos em menos malhas (visualização muito mais rápida, seleção por objeto limitada)"), ("pt-BR", "Unir objetos em menos malhas (visualização muito mais rápida, seleção por objeto limitada)"));
            L.RegSTR("Compress vertex data (halves size and GPU memory)",                  ("pt-PT", "Comprimir dados de vértices (reduz para metade o tamanho e a memória da GPU)"), ("pt-BR", "Comprimir dados de vértices (reduz pela metade o tamanho e a memória da GPU)"));
            // This English sentence is split over two calls, and each half is translated on its
            // own. A change to one half means checking its partner and both translations together.
            // The same holds for the pairs starting at the password note and at the viewer update
            // note.
            L.RegSTR("Objects without a stored render mesh are meshed on export,",         ("pt-PT", "Os objetos sem malha de render guardada são convertidos em malha ao exportar,"), ("pt-BR", "Os objetos sem malha de renderização salva são convertidos em malha ao exportar,"));
            L.RegSTR("so they appear shaded in the viewer.",                               ("pt-PT", "pelo que aparecem sombreados no visualizador."), ("pt-BR", "por isso aparecem sombreados no visualizador."));
            // The variants differ in wording where usage differs, for example Palavra-passe
            // against Senha here, and Ficheiro against Arquivo for the File menu below. For that
            // reason pt-BR carries its own text instead of reusing pt-PT.
            L.RegSTR("Password:",                                                          ("pt-PT", "Palavra-passe:"), ("pt-BR", "Senha:"));
            L.RegSTR("Leave empty for no password. The password is not stored anywhere —", ("pt-PT", "Deixe vazio para não usar palavra-passe. Não é guardada em lado nenhum —"), ("pt-BR", "Deixe vazio para não usar senha. Ela não é armazenada em lugar algum —"));
            L.RegSTR("if it is lost, the package cannot be opened.",                       ("pt-PT", "se for perdida, o pacote não poderá ser aberto."), ("pt-BR", "se for perdida, o pacote não poderá ser aberto."));
            L.RegSTR("Hide the File menu in the package",                                  ("pt-PT", "Ocultar o menu Ficheiro no pacote"), ("pt-BR", "Ocultar o menu Arquivo no pacote"));
            L.RegSTR("Check for a newer byRhinoView viewer",                              ("pt-PT", "Procurar um visualizador byRhinoView mais recente"), ("pt-BR", "Verificar se há um visualizador byRhinoView mais recente"));
            L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",       ("pt-PT", "Os pacotes HTML incorporam o visualizador. As atualizações são transferidas"), ("pt-BR", "Os pacotes HTML incorporam o visualizador. As atualizações são baixadas"));
            L.RegSTR("asking, so the packages you create stay current.",                   ("pt-PT", "após confirmação, para que os pacotes que criar se mantenham atuais."), ("pt-BR", "após confirmação, para que os pacotes que você criar fiquem sempre atuais."));
            // Both variants give the same text for OK, and both pairs are still listed.
            L.RegSTR("OK",                                                                 ("pt-PT", "OK"), ("pt-BR", "OK"));
            L.RegSTR("Cancel",                                                             ("pt-PT", "Cancelar"), ("pt-BR", "Cancelar"));
        }
    }
}
