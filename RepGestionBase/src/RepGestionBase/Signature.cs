using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Npgsql;
using RepCommon;

namespace RepGestionBase
{
    /// <summary>
    /// Chaînage NF525 des documents : ticket (ligvte), duplicata, grand total ticket, grand total journalier,
    /// facture et grand total de période. Les données signées d'un document sont relues dans ses colonnes, avec
    /// la signature du document précédent de la même chaîne (même type, même NUR) ; elles peuvent donc être
    /// recalculées à tout moment pour vérifier la signature.
    /// La valeur enregistrée dans la colonne signature est « drapeau \t signature précédente \t signature » :
    /// le drapeau vaut O pour le premier document d'une chaîne, N ensuite.
    /// </summary>
    public static class Signature
    {
        #region Formats des documents
        public static string FormatNF525DocumentNoInterne(long Numero)
        {
            return Numero.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Numéro de ticket : « NUR-n » pour la clé (n &lt;&lt; 14) | NUR.</summary>
        public static string FormatNF525DocumentTicket(long No_LigVte)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1}", No_LigVte & 16383, No_LigVte >> 14);
        }

        public static string FormatNF525Version(long Version)
        {
            return Version.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Date et heure : aaaa-MM-jj HH:mm:ss.</summary>
        public static string FormatNF525DocumentGDH(DateTime Date)
        {
            return Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Taux de taxe : point décimal, deux à quatre décimales.</summary>
        public static string FormatNF525DocumentTaxe(decimal Taux)
        {
            return Taux.ToString("0.00##", CultureInfo.InvariantCulture);
        }

        /// <summary>Montant : point décimal, deux à quatre décimales.</summary>
        public static string FormatNF525DocumentDecimal(decimal Valeur)
        {
            return Valeur.ToString("0.00##", CultureInfo.InvariantCulture);
        }

        /// <summary>Taux de change : point décimal, jusqu'à six décimales.</summary>
        public static string FormatNF525DocumentTaux(decimal Taux)
        {
            return Taux.ToString("0.0#####", CultureInfo.InvariantCulture);
        }

        /// <summary>Code du grand total journalier (aaaaMMjj suivi du NUR).</summary>
        public static string FormatNF525DocumentGrandTotalTicket(long Code_GrandTotal)
        {
            return Code_GrandTotal.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Nature de l'opération d'un ticket.</summary>
        public static string GetTypeOperation(TypeDebit Type, bool Annulation)
        {
            if (Annulation)
                return "Annulation";
            if (Type == TypeDebit.TypeFlash)
                return "Opération de caisse";
            return "Vente";
        }
        #endregion

        #region Chaînes signées (valeur à enregistrer)
        public static string GetChaineVente(ContexteMetier Contexte, long No_LigVte)
        {
            string precedente;
            return Chainer(Vente(Contexte, No_LigVte, out precedente), precedente);
        }

        public static string GetChaineDuplicata(ContexteMetier Contexte, long No_Duplicata)
        {
            string precedente;
            return Chainer(Duplicata(Contexte, No_Duplicata, out precedente), precedente);
        }

        public static string GetChaineGrandTicket(ContexteMetier Contexte, long No_LigVte)
        {
            string precedente;
            return Chainer(GrandTicket(Contexte, No_LigVte, out precedente), precedente);
        }

        public static string GetChaineGrandTotalJournalier(ContexteMetier Contexte, DateTime Jour, int NUR)
        {
            string precedente;
            return Chainer(GrandTotalJournalier(Contexte, Jour, NUR, out precedente), precedente);
        }

        public static string GetChaineFacture(ContexteMetier Contexte, long No_Facture)
        {
            string precedente;
            return Chainer(Facture(Contexte, No_Facture, out precedente), precedente);
        }

        public static string GetChaineGrandTotalPeriode(ContexteMetier Contexte, DateTime Mois, int NUR)
        {
            string precedente;
            return Chainer(GrandTotalPeriode(Contexte, Mois, NUR, out precedente), precedente);
        }
        #endregion

        #region Données signées (relues dans la base)
        public static string GetChaineVenteASigner(ContexteMetier Contexte, long No_LigVte)
        {
            string precedente;
            return Vente(Contexte, No_LigVte, out precedente);
        }

        public static string GetChaineDuplicataASigner(ContexteMetier Contexte, long No_Duplicata)
        {
            string precedente;
            return Duplicata(Contexte, No_Duplicata, out precedente);
        }

        public static string GetChaineGrandTicketASigner(ContexteMetier Contexte, long No_LigVte)
        {
            string precedente;
            return GrandTicket(Contexte, No_LigVte, out precedente);
        }

        public static string GetChaineGrandTotalJournalierASigner(ContexteMetier Contexte, DateTime Jour, int NUR)
        {
            string precedente;
            return GrandTotalJournalier(Contexte, Jour, NUR, out precedente);
        }

        public static string GetChaineFactureASigner(ContexteMetier Contexte, long No_Facture)
        {
            string precedente;
            return Facture(Contexte, No_Facture, out precedente);
        }

        public static string GetChaineGrandTotalPeriodeASigner(ContexteMetier Contexte, DateTime Mois, int NUR)
        {
            string precedente;
            return GrandTotalPeriode(Contexte, Mois, NUR, out precedente);
        }
        #endregion

        #region Construction
        /// <summary>
        /// Ticket : débit, heure, nature (lue de typevente et no_ligvteann, que rien ne change après la signature,
        /// contrairement à annulation), totaux HT et TTC, TTC par taux de taxe.
        /// </summary>
        private static string Vente(ContexteMetier Contexte, long No_LigVte, out string Precedente)
        {
            Precedente = PrecedenteParCle(Contexte, "ligvte", "no_ligvte", No_LigVte);
            List<string> donnees = new List<string> { "ligvte", FormatNF525DocumentTicket(No_LigVte) };
            foreach (object[] l in Lignes(Contexte, "SELECT n_debit, heure, typevente, no_ligvteann IS NOT NULL, pvtht, pvtttc FROM ligvte WHERE no_ligvte = @p0", No_LigVte))
            {
                donnees.AddRange(l.Take(2).Select(Texte));
                donnees.Add(GetTypeOperation((TypeDebit)Convert.ToInt32(l[2] ?? 0), l[3] != null && (bool)l[3]));
                donnees.AddRange(l.Skip(4).Select(Texte));
            }
            donnees.Add(string.Join("|", Lignes(Contexte, "SELECT taxe1, sum(pvtttc) FROM tvavte WHERE no_ligvte = @p0 GROUP BY taxe1 ORDER BY taxe1", No_LigVte)
                .Select(l => Texte(l[0]) + ":" + Texte(l[1]))));
            donnees.Add(Precedente ?? "");
            return string.Join(";", donnees);
        }

        /// <summary>Duplicata : document réimprimé, type, heure, utilisateur.</summary>
        private static string Duplicata(ContexteMetier Contexte, long No_Duplicata, out string Precedente)
        {
            Precedente = PrecedenteParCle(Contexte, "duplicata", "no_duplicata", No_Duplicata);
            return Document(Contexte, "duplicata", FormatNF525DocumentNoInterne(No_Duplicata), Precedente,
                "SELECT COALESCE(no_ligvte, no_facture), type_impression, heure, no_rev_user FROM duplicata WHERE no_duplicata = @p0", No_Duplicata);
        }

        /// <summary>Grand total ticket : montants par taux, heure de clôture, totaux.</summary>
        private static string GrandTicket(ContexteMetier Contexte, long No_LigVte, out string Precedente)
        {
            Precedente = PrecedenteParCle(Contexte, "grandticket", "no_ligvte", No_LigVte);
            return Document(Contexte, "grandticket", FormatNF525DocumentTicket(No_LigVte), Precedente,
                "SELECT no_grandticket, montantpartaux, heurecloture, gt, gtp FROM grandticket WHERE no_ligvte = @p0", No_LigVte);
        }

        /// <summary>Facture : année, numéro, date de création, entité.</summary>
        private static string Facture(ContexteMetier Contexte, long No_Facture, out string Precedente)
        {
            Precedente = PrecedenteParCle(Contexte, "facture", "no_facture", No_Facture);
            return Document(Contexte, "facture", FormatNF525DocumentNoInterne(No_Facture), Precedente,
                "SELECT annee, codefacture, datecreation, no_rev_entite FROM facture WHERE no_facture = @p0", No_Facture);
        }

        /// <summary>Grand total du jour : code aaaaMMjj + NUR, totaux, montants par taux.</summary>
        private static string GrandTotalJournalier(ContexteMetier Contexte, DateTime Jour, int NUR, out string Precedente)
        {
            long code = long.Parse(string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd}{1}", Jour, NUR), CultureInfo.InvariantCulture);
            Precedente = PrecedenteParCode(Contexte, "grandtotal", 8, NUR, code);
            return Document(Contexte, "grandtotal", FormatNF525DocumentGrandTotalTicket(code), Precedente,
                "SELECT gt, gtp, montantpartaux FROM grandtotal WHERE code_grandtotal = @p0", code);
        }

        /// <summary>Grand total du mois : code aaaaMM + NUR, totaux, montants par taux.</summary>
        private static string GrandTotalPeriode(ContexteMetier Contexte, DateTime Mois, int NUR, out string Precedente)
        {
            long code = long.Parse(string.Format(CultureInfo.InvariantCulture, "{0:yyyyMM}{1}", Mois, NUR), CultureInfo.InvariantCulture);
            Precedente = PrecedenteParCode(Contexte, "grandtotalperiode", 6, NUR, code);
            return Document(Contexte, "grandtotalperiode", code.ToString(CultureInfo.InvariantCulture), Precedente,
                "SELECT gt, gtp, montantpartaux FROM grandtotalperiode WHERE code_grandtotalperiode = @p0", code);
        }

        /// <summary>Type, numéro, colonnes de la ligne lue, signature précédente, séparés par « ; ».</summary>
        private static string Document(ContexteMetier Contexte, string Type, string Numero, string Precedente, string Sql, long Cle)
        {
            List<string> donnees = new List<string> { Type, Numero };
            foreach (object[] l in Lignes(Contexte, Sql, Cle))
                donnees.AddRange(l.Select(Texte));
            donnees.Add(Precedente ?? "");
            return string.Join(";", donnees);
        }

        /// <summary>Valeur enregistrée : drapeau, signature précédente, signature des données.</summary>
        private static string Chainer(string Donnees, string Precedente)
        {
            return string.Format("{0}\t{1}\t{2}", Precedente == null ? "O" : "N", Precedente ?? "", Crypte.SignerHash(Crypte.Empreinte(Donnees)));
        }

        /// <summary>
        /// Signature du document signé qui précède dans la chaîne d'une clé (n &lt;&lt; 14) | NUR : même NUR, n plus petit ;
        /// null pour le premier.
        /// </summary>
        private static string PrecedenteParCle(ContexteMetier Contexte, string Table, string Cle, long Valeur)
        {
            return Signee(Lignes(Contexte, string.Format(
                "SELECT signature FROM {0} WHERE {1} & 16383 = @p0 AND {1} >> 14 < @p1 AND signature IS NOT NULL AND signature <> '' ORDER BY {1} >> 14 DESC LIMIT 1",
                Table, Cle), Valeur & 16383, Valeur >> 14));
        }

        /// <summary>
        /// Signature du grand total signé qui précède, pour un code date (sur Chiffres chiffres) suivi du NUR ; null pour le premier.
        /// </summary>
        private static string PrecedenteParCode(ContexteMetier Contexte, string Table, int Chiffres, int NUR, long Code)
        {
            return Signee(Lignes(Contexte, string.Format(
                "SELECT signature FROM {0} WHERE code_{0}::text ~ @p0 AND code_{0} < @p1 AND signature IS NOT NULL AND signature <> '' ORDER BY code_{0} DESC LIMIT 1",
                Table), string.Format(CultureInfo.InvariantCulture, "^[0-9]{{{0}}}{1}$", Chiffres, NUR), Code));
        }

        private static string Signee(List<object[]> Lignes)
        {
            if (Lignes.Count == 0)
                return null;
            string[] champs = ((string)Lignes[0][0]).Split('\t');
            return champs.Length > 2 ? champs[2] : "";
        }

        private static string Texte(object Valeur)
        {
            if (Valeur == null)
                return "";
            if (Valeur is decimal d)
                return FormatNF525DocumentDecimal(d);
            if (Valeur is DateTime t)
                return FormatNF525DocumentGDH(t);
            if (Valeur is bool b)
                return b ? "1" : "0";
            return Convert.ToString(Valeur, CultureInfo.InvariantCulture);
        }

        /// <summary>Lignes lues sur la connexion et dans la transaction du contexte ; NULL devient null.</summary>
        private static List<object[]> Lignes(ContexteMetier Contexte, string Sql, params object[] Valeurs)
        {
            List<object[]> lignes = new List<object[]>();
            using (NpgsqlCommand cmd = Contexte.CreateCommand(Sql))
            {
                for (int i = 0; i < Valeurs.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, Valeurs[i]);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        object[] ligne = new object[r.FieldCount];
                        r.GetValues(ligne);
                        lignes.Add(ligne.Select(v => v is DBNull ? null : v).ToArray());
                    }
                }
            }
            return lignes;
        }
        #endregion
    }
}
