/*
 * Holds one member's payments on account and loads them from the database. LoadFromMembre runs one
 * SQL query over modreg, joined to ligvte, carte, entvte and reglement. It keeps the member's rows
 * whose payment flag marks a credit-like behaviour and whose quarantine state is not Actif. It
 * turns each row into an EnCompte and sorts the list newest sale first. Removal methods throw, so
 * entries leave only through Clear, which also resets the running totals and counters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using RepMetier;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Graphique;
using RepCommon.Mail.Envoyer;
using RepCommon;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        /// <summary>
        /// Liste des crédits d'un membre
        /// </summary>
        public partial class EnComptes : List<EnCompte>
        {
            /// <summary>
            /// Each item goes through this.Add one at a time rather than through the base bulk
            /// copy; a null IOComptes throws as soon as the foreach starts.
            /// </summary>
            public void AddRange(IEnumerable<EnCompte> IOComptes)
            {
                foreach (EnCompte COCompte in IOComptes)
                    this.Add(COCompte);
            }

            public new void Clear()
            {
                // Clearing the items alone would leave stale totals and counters, so every
                // accumulator is set back to zero as well.
                base.Clear();
                this._TotalCredit = 0;
                this._TotalAvoir = 0;
                this._TotalCheDifRestant = 0;
                this._TotalAcompte = 0;
                this._TotalArrhes = 0;
                this._NBAvoir = 0;
                this._NBCredit = 0;
                this._NBChequeDif = 0;
                this._NBArrhes = 0;
                this._NBAcompte = 0;
            }

            /// <summary>
            /// Ne pas utiliser
            /// </summary>
            /// <param name="index">index</param>
            /// <param name="count">Nombre d'éléments à supprimer</param>
            public new void RemoveRange(int index, int count)
            {
                // These throwing methods hide the List<EnCompte> ones only when called through an
                // EnComptes-typed reference; code holding the object as List<EnCompte> still
                // reaches the base removal methods.
                throw new Exception("Fonction OComptes non supportée");
            }

            /// <summary>
            /// Ne pas utiliser
            /// </summary>
            /// <param name="index">index de l'élément à supprimer </param>
            public new void RemoveAt(int index)
            {
                throw new Exception("Fonction OComptes non supportée");
            }

            /// <summary>
            /// Ne pas utiliser
            /// </summary>
            /// <param name="pOCompte">Compte à supprimer</param>
            public new void RemoveAll(Predicate<EnCompte> pOCompte)
            {
                throw new Exception("Fonction OComptes non supportée");
            }

            /// <summary>
            /// Ne pas utiliser
            /// </summary>
            /// <param name="OCompte">Compte à supprimer</param>
            public new void Remove(EnCompte OCompte)
            {
                throw new Exception("Fonction OComptes non supportée");
            }

            /// <summary>
            /// Ordonner la liste par date
            /// </summary>
            public new void Sort()
            {
                // Sorting with Comp puts the most recent Date_Vte first.
                this.Sort(new Comp());
            }

            class Comp : IComparer<EnCompte>
            { 
            
                public int Compare(EnCompte x, EnCompte y)
                {
                    // Negating CompareTo reverses the order: if x is sold the day after y,
                    // CompareTo returns 1, the minus makes it -1, and x goes first. Equal dates
                    // return 0, and List.Sort is unstable, so tied entries may change places.
                    return -x.Date_Vte.CompareTo(y.Date_Vte);
                }
                
            }

            /// <summary>
            /// Charger la liste d'un membre à partir de la bdd
            /// </summary>
            /// <param name="ContexteMetier">bdd d'accès</param>
            /// <param name="No_Membre">Identifiant du membre</param>
            /// <param name="DateVte">Date de vente</param>
            internal static EnComptes LoadFromMembre(ContexteMetier ContexteMetier, long No_Membre, DateTime DateVte)
            {
                EnComptes LST = new EnComptes(DateVte);
                // The payment flag masked with RegEnCompte must equal exactly Avoir, Credit,
                // Acompte or Arrhes, or else it must contain every ChequeDif bit. Because the
                // WHERE clause tests ca.no_membre and r.flag, only rows matched through the left
                // joins pass.
                ContexteMetier.SQLReader(String.Format("SELECT e.date_vte, c.rg, r.type_reg, r.libelle, c.date_dif,r.flag " +
                    "FROM modreg AS c LEFT JOIN ligvte as l USING(no_ligvte) LEFT JOIN carte as ca USING(no_carte) LEFT JOIN entvte as e USING(no_entvte) LEFT JOIN reglement AS r USING(no_reglement) WHERE ca.no_membre = '{0}' AND " +
                    "(r.flag & {1} IN('{2}', '{3}', '{4}', '{5}') OR " +
                    " r.flag & {6} = '{6}') AND c.quarantaine <> '{7}'",
                    No_Membre,
                    (int)ComportementReglement.RegEnCompte,
                    (int)ComportementReglement.Avoir,
                    (int)ComportementReglement.Credit,
                    (int)ComportementReglement.Acompte,
                    (int)ComportementReglement.Arrhes,
                    (int)ComportementReglement.ChequeDif,
                    (int)TypeQuarantaine.Actif),
                    delegate(SQLReaderResult data)
                    {
                        EnCompte COCompte = new EnCompte();
                        COCompte.Date_Vte = data.DataReader.GetDateTime(0);
                        COCompte.Rg = data.DataReader.GetDecimal(1);
                        COCompte.Type_Reg = data.DataReader.GetString(2);
                        COCompte.Libelle = data.DataReader.GetString(3);
                        // A null date_dif becomes DateTime.MinValue, so consumers must treat
                        // MinValue as "no deferred date".
                        if (!data.DataReader.IsDBNull(4))
                            COCompte.Date_dif = data.DataReader.GetDateTime(4);
                        else
                            COCompte.Date_dif = DateTime.MinValue;
                        // The whole flag column is cast to the enum without the RegEnCompte mask,
                        // so other bits in the flag stay in the value.
                        COCompte.ComportementReglement = (RepCommon.ComportementReglement)data.DataReader.GetInt32(5);
                        LST.Add(COCompte);
                    });

                // Sorted before returning so callers always receive the newest sales first.
                LST.Sort();
                return LST;
            }
        }

        /// <summary>
        /// Plain row holder; each field is filled from the query column of the same position in
        /// LoadFromMembre.
        /// </summary>
        public class EnCompte
        {
            public DateTime Date_Vte;

            public decimal Rg;

            public string Type_Reg;

            public string Libelle;

            public DateTime Date_dif;
             
            public RepCommon.ComportementReglement ComportementReglement;
        }

        /// <summary>
        /// Valide and Refuse share the values of Oui and Non, so they compare equal, and ToString
        /// on such a value may print either name.
        /// </summary>
        public enum OptionCarteComportement
        {
            Inconnue = 0,
            Oui = 1,
            Non = 2,
            Valide = Oui,
            Refuse = Non
        }
    }
}
