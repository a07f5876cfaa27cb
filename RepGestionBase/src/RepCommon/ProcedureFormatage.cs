using System;
using System.Globalization;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace RepCommon
{
    /// <summary>
    /// Transformation d'une donnée affichée (aucune ici : les appelants passent null).
    /// </summary>
    public interface IDonneeTransform
    {
    }

    /// <summary>
    /// Présentation des codes et des magasins dans les messages.
    /// </summary>
    public static class ProcedureFormatage
    {
        /// <summary>
        /// Un numéro (n &lt;&lt; 14) | NUR s'affiche « NUR-n » ; un autre texte tel quel.
        /// </summary>
        public static string PCode(IParamsValues UserParams, IDonneeTransform Transform, params object[] Valeurs)
        {
            object v = Valeurs.Length > 0 ? Valeurs[0] : null;
            long numero;
            if (v == null || !long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out numero))
                return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1}", numero & 16383, numero >> 14);
        }

        /// <summary>
        /// Magasin : « code nom ville (société) », Valeurs = code_magasin, nom, ville, société.
        /// </summary>
        public static string PMagasin(IParamsValues UserParams, IDonneeTransform Transform, params object[] Valeurs)
        {
            string societe = Valeurs.Length > 3 ? Convert.ToString(Valeurs[3], CultureInfo.InvariantCulture) : "";
            return FormatString.SansChaineVide(
                Valeurs.Length > 0 ? Convert.ToString(Valeurs[0], CultureInfo.InvariantCulture) : "",
                Valeurs.Length > 1 ? Convert.ToString(Valeurs[1], CultureInfo.InvariantCulture) : "",
                Valeurs.Length > 2 ? Convert.ToString(Valeurs[2], CultureInfo.InvariantCulture) : "",
                string.IsNullOrWhiteSpace(societe) ? "" : "(" + societe.Trim() + ")");
        }

        /// <summary>Nom du magasin dans un titre : le même texte que PMagasin.</summary>
        public static string NomMagasin(IParamsValues UserParams, IDonneeTransform Transform, params object[] Valeurs)
        {
            return PMagasin(UserParams, Transform, Valeurs);
        }
    }
}
