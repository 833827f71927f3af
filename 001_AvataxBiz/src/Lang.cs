using System;
using System.Resources;

namespace Avatax.Biz
{
    // Translate texts in different languages

    public static class Lang
    {
        // Translate a text by code and language
        public static string Translate(string strCode, string langCode)
        {
            // The language code is upper-cased and appended to the base name, so "en" and "EN"
            // resolve the same; a null code throws here.
            var rm = new ResourceManager("Avatax.Biz.Resources.Lang" + langCode.ToUpper(), typeof(Lang).Assembly);

            return rm.GetString(strCode);
        }
    }
}
