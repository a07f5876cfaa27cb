/*
 * Static helpers for displayed text and codes: they tidy spacing and capitalisation, uppercase
 * codes, test mail and phone formats, pick or join non-empty strings and shorten text. Several of
 * them treat null as the empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TemplateObjet.API
{
    /// <summary>
    /// Mise en forme des textes affichés et des codes.
    /// </summary>
    public static class FormatString
    {
        /// <summary>Texte présenté : espaces réduits, première lettre en majuscule.</summary>
        public static string Style(this string Texte)
        {
            // Trims first, then collapses every whitespace run to one space, so "  bon   jour "
            // becomes "Bon jour"; null gives "".
            return UcFirst(Regex.Replace((Texte ?? "").Trim(), @"\s+", " "));
        }

        /// <summary>Prénom : chaque partie (espace ou tiret) en majuscule puis minuscules.</summary>
        public static string StylePrenom(string Prenom)
        {
            string texte = (Prenom ?? "").Trim().ToLower(CultureInfo.CurrentCulture);
            // Each letter at the start or after a space or hyphen is raised, so "jEAN-pierre"
            // gives "Jean-Pierre"; an apostrophe is not a separator, so "d'arc" gives "D'arc".
            return Regex.Replace(texte, @"(^|[\s\-])(\p{L})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpper(CultureInfo.CurrentCulture));
        }

        public static string UcFirst(string Texte)
        {
            if (string.IsNullOrEmpty(Texte))
                return Texte ?? "";
            // Only the first character changes; the rest keeps its case.
            return char.ToUpper(Texte[0], CultureInfo.CurrentCulture) + Texte.Substring(1);
        }

        public static string SqlEscape(string Texte)
        {
            // Doubles each single quote for use inside a SQL string literal: "l'an" becomes
            // "l''an".
            return (Texte ?? "").Replace("'", "''");
        }

        /// <summary>Code-barre saisi : sans espaces, en majuscules.</summary>
        public static string FormatageCodeBarre(string Code)
        {
            // Trim acts on the ends only, so inner spaces stay: " a 12 " gives "A 12".
            return (Code ?? "").Trim().ToUpperInvariant();
        }

        public static bool IsMailForce(string Mail)
        {
            return !string.IsNullOrWhiteSpace(Mail) && Regex.IsMatch(Mail.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static bool IsPhone(string Telephone, string Expression)
        {
            return !string.IsNullOrWhiteSpace(Telephone) && Regex.IsMatch(Telephone, Expression);
        }

        public static string PremiereChaineNonVide(params string[] Textes)
        {
            // Whitespace-only entries count as non-empty here, unlike in SansChaineVide; if none
            // qualify the result is "".
            return Textes.FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
        }

        /// <summary>Les textes non vides, séparés par un espace.</summary>
        public static string SansChaineVide(params string[] Textes)
        {
            return string.Join(" ", Textes.Where(t => !string.IsNullOrWhiteSpace(t)));
        }

        public static string Trunc(string Texte, int Longueur, char Suite)
        {
            if (Texte == null || Texte.Length <= Longueur)
                return Texte;
            // Keeps Longueur-1 characters plus Suite, so the result is exactly Longueur long:
            // "abcdef", 4, '.' gives "abc.".
            return Texte.Substring(0, Longueur - 1) + Suite;
        }
    }
}
