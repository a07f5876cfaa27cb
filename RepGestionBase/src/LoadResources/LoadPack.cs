using System;
using System.Globalization;

namespace LoadResources
{
    /// <summary>
    /// Textes de l'application : le code est écrit en français, la traduction française est donc le texte lui-même.
    /// </summary>
    public static class LoadPack
    {
        public static CultureInfo CurrentCulture { get; } = CultureInfo.GetCultureInfo("fr-FR");

        public static string ProductName { get { return "Enterprise"; } }

        public static Version ProductVersion { get; } = new Version(1, 0, 0, 0);

        public static string Translate(this string Texte)
        {
            return Texte;
        }

        public static string StringFormat(string Format, params object[] Arguments)
        {
            return StringFormat(CurrentCulture, Format, Arguments);
        }

        public static string StringFormat(IFormatProvider Provider, string Format, params object[] Arguments)
        {
            return string.Format(Provider, Translate(Format), Arguments ?? new object[0]);
        }
    }
}
