/*
 * Translates interface text keyed by its English source. Create builds a Localizer and has each
 * per-language class add its pairs under "culture:key". STR then resolves a key for Rhino's
 * interface language, falling back to en-US and then to the key itself, and can optionally format
 * the result.
 */
using System.Collections.Generic;
using System.Globalization;
using Rhino;

namespace ByRhinoView.Export.Localization
{
    class Localizer
    {
        /// <summary>
        /// Keys look like "de-DE:Cancel"; registering the same culture and key again overwrites the
        /// earlier value.
        /// </summary>
        Dictionary<string, string> _texts = new();
        CultureInfo _culture;

        /// <summary>A localizer with every translation registered.</summary>
        public static Localizer Create()
        {
            var L = new Localizer();
            Strings.RegisterAll(L);
            return L;
        }

        /// <summary>Register translations at startup, keyed by culture and text.</summary>
        public void RegSTR(string key, params (string cultureCode, string value)[] translations)
        {
            foreach (var (code, val) in translations)
                _texts[string.Concat(code, ":", key)] = val;
        }

        /// <summary>Look up a translated string. Falls back to en-US, then the key itself.</summary>
        public string STR(string key)
        {
            // The culture is resolved once and cached, so a language change later in the session
            // is not seen. An identifier that CultureInfo rejects falls back to LCID 1033 (en-US).
            if (_culture == null)
            {
                var langId = ApplicationSettings.AppearanceSettings.LanguageIdentifier;
                try { _culture = new CultureInfo(langId); }
                catch { _culture = new CultureInfo(1033); }
            }
            // The culture name must match exactly: "de-AT" does not reach entries registered as
            // "de-DE".
            if (_texts.TryGetValue(_culture.Name + ":" + key, out var val)) return val;
            if (_texts.TryGetValue("en-US:" + key, out val)) return val;
            return key;
        }

        /// <summary>Formatted variant; falls back to the template if arguments don't fit.</summary>
        public string STR(string key, params object[] args)
        {
            var template = STR(key);
            // If the template's placeholders don't fit args, string.Format throws and the
            // unformatted template is returned.
            try { return string.Format(template, args); }
            catch { return template; }
        }
    }

    static class Strings
    {
        public static void RegisterAll(Localizer L)
        {
            StringsKo.Register(L);
            StringsJa.Register(L);
            StringsZhCn.Register(L);
            StringsZhTw.Register(L);
            StringsFr.Register(L);
            StringsDe.Register(L);
            StringsIt.Register(L);
            StringsEs.Register(L);
            StringsCs.Register(L);
            StringsPl.Register(L);
            StringsPt.Register(L);
            StringsRu.Register(L);
        }
    }
}
