namespace ByRhinoView.Export.Localization
{
    /// <summary>
    /// These tags match the literal tags passed to RegSTR in the Strings* classes, which spell them
    /// out instead of using these constants. Renaming a constant therefore does not change any
    /// registered translation.
    /// </summary>
    internal static class Lang
    {
        // BCP-47 locale tags.
        public const string en_US = "en-US", ko_KR = "ko-KR", ja_JP = "ja-JP", zh_CN = "zh-CN", zh_TW = "zh-TW",
          fr_FR = "fr-FR", de_DE = "de-DE", it_IT = "it-IT", es_ES = "es-ES", cs_CZ = "cs-CZ", pl_PL = "pl-PL",
          pt_PT = "pt-PT", pt_BR = "pt-BR", ru_RU = "ru-RU";
    }
}
