/*
 * Keeps one profile's parameters as name-to-text pairs read from the parametre table and turns
 * them into typed values on demand. Charger must run before any read: it empties the cache and
 * refills it, so until then every getter sees a missing name. SetDateLimite writes to the table
 * and to the cache alike. GetValue parses the names listed in _Types into objects, and the other
 * getters parse the text themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using TemplateObjet.ParamsControl.TypeParametre;

namespace ralrifen_Systeme.Parametre
{
    /// <summary>
    /// Paramètres d'un profil, lus dans la table parametre (nom, valeur texte) ; le comportement local vient des réglages du poste.
    /// </summary>
    public class MetierParametre : IParamsValues
    {
        /// <summary>
        /// Names match whatever their case. If two rows differ only by case, the last one read
        /// wins. A NULL valeur is stored as null.
        /// </summary>
        private readonly Dictionary<string, string> _Valeurs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Paramètres dont la valeur n'est pas du texte : le lecteur de leur texte.</summary>
        private static readonly Dictionary<string, Func<string, object>> _Types = new Dictionary<string, Func<string, object>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ParamsArrondiSolde", Arrondi.Lire },
            { "ParamsArrondiRemise", Arrondi.Lire }
        };

        public string No_Profil { get; private set; }
        public LocalComportement LocalComportement { get; private set; }

        public MetierParametre(string No_Profil, LocalComportement LocalComportement)
        {
            this.No_Profil = No_Profil;
            // A null LocalComportement becomes a default instance, so callers can use the property
            // without checking it.
            this.LocalComportement = LocalComportement ?? new LocalComportement();
        }

        /// <summary>Relit les valeurs du profil.</summary>
        public void Charger(ContexteMetier Contexte)
        {
            // Clearing first means names deleted from the table do not survive a reload.
            _Valeurs.Clear();
            using (var cmd = Contexte.CreateCommand("SELECT nom, valeur FROM parametre WHERE no_profil = @p"))
            {
                cmd.Parameters.AddWithValue("p", No_Profil ?? "");
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        _Valeurs[r.GetString(0)] = r.IsDBNull(1) ? null : r.GetString(1);
            }
        }

        public DateTime LimitDate
        {
            get { return GetDateTime("LimitDate"); }
        }

        /// <summary>Recule la date limite de saisie : rien ne peut plus être saisi avant DateLimite.</summary>
        public void SetDateLimite(ContexteMetier Contexte, DateTime DateLimite)
        {
            string valeur = RepCommon.StringSQL.FormatSQLDate(DateLimite);
            // The UPDATE changes any existing LimitDate row, and the INSERT adds a row only when
            // none exists, so the statement works whether the row is present or not.
            using (var cmd = Contexte.CreateCommand(
                "UPDATE parametre SET valeur = @v WHERE no_profil = @p AND nom = 'LimitDate'; " +
                "INSERT INTO parametre (no_profil, nom, valeur) SELECT @p, 'LimitDate', @v WHERE NOT EXISTS (SELECT 1 FROM parametre WHERE no_profil = @p AND nom = 'LimitDate')"))
            {
                cmd.Parameters.AddWithValue("p", No_Profil ?? "");
                cmd.Parameters.AddWithValue("v", valeur);
                cmd.ExecuteNonQuery();
            }
            // The cache takes the same text, so LimitDate reads the new date without a Charger.
            _Valeurs["LimitDate"] = valeur;
        }

        private string Texte(string Nom)
        {
            string v;
            return _Valeurs.TryGetValue(Nom, out v) ? v : null;
        }

        /// <summary>Valeur du paramètre : son texte, ou l'objet qu'il décrit pour un paramètre typé (un Arrondi...).</summary>
        public object GetValue(string Nom)
        {
            Func<string, object> lecteur;
            // A typed reader gets null text when the name is absent.
            if (_Types.TryGetValue(Nom, out lecteur))
                return lecteur(Texte(Nom));
            return Texte(Nom);
        }

        public string GetString(string Nom)
        {
            return Texte(Nom) ?? "";
        }

        public bool GetBool(string Nom)
        {
            string v = GetString(Nom).Trim();
            // After trimming, " TRUE " gives true, while "yes", "0" or a missing name give false.
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public DateTime GetDateTime(string Nom)
        {
            string v = GetString(Nom);
            // A missing or empty value yields DateTime.MinValue.
            return v == "" ? DateTime.MinValue : RepCommon.StringSQL.FromSQLDateTime(v);
        }
    }
}
