/*
 * Looks up a seller by number, reads it from the vendeur table only on its first use in the sales
 * day, and keeps it in the dictionary that every ticket of the day shares. It then stores the
 * seller on the ticket and writes its number and user revision into the ticket's sale line. The
 * cashier and the seller are one and the same: SetCaissier and GetCaissier simply forward to the
 * seller methods.
 */
using System.Data;
using Npgsql;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        #region Vendeur

        /// <summary>
        /// Le vendeur (ou caissier) du ticket : ligvte.no_vendeur, et sa version d'utilisateur
        /// dans ligvte.no_rev_user. Chaque vendeur n'est lu qu'une fois par journée
        /// (MetierJourneeVente._DicVendeur).
        /// </summary>
        internal void SetVendeur(ContexteMetier ContexteMetier, long No_Vendeur)
        {
            Vendeur vendeur;
            // The query runs inside this lock. Two tickets asking for the same seller at once
            // therefore cannot both reach Add, which would throw on a duplicate key.
            lock (_MetierJourneeVente._DicVendeur)
            {
                if (!_MetierJourneeVente._DicVendeur.TryGetValue(No_Vendeur, out vendeur))
                {
                    using (NpgsqlCommand cmd = ContexteMetier.CreateCommand("SELECT code_vendeur, nom, prenom, no_rev_user FROM vendeur WHERE no_vendeur = @no_vendeur"))
                    {
                        cmd.Parameters.AddWithValue("no_vendeur", No_Vendeur);
                        using (IDataReader data = new DataVega(cmd.ExecuteReader()))
                        {
                            // An unknown number throws before anything is cached. The ticket's
                            // seller and sale-line fields keep their previous values.
                            if (!data.Read())
                                throw new LException("Le vendeur {0} n'existe pas.", No_Vendeur);
                            vendeur = new Vendeur(data.GetInt32(0), data.GetString(1), data.GetString(2), No_Vendeur, data.GetInt64(3));
                        }
                    }
                    _MetierJourneeVente._DicVendeur.Add(No_Vendeur, vendeur);
                }
            }
            // Set outside the lock, because _Vendeur and _LigVte belong to this ticket alone.
            _Vendeur = vendeur;
            _LigVte["no_vendeur"] = No_Vendeur;
            _LigVte["no_rev_user"] = vendeur.No_Rev_User;
        }

        public Vendeur GetVendeur()
        {
            return _Vendeur;
        }

        /// <summary>
        /// Le caissier est le vendeur du ticket.
        /// </summary>
        internal void SetCaissier(ContexteMetier ContexteMetier, long No_Caissier)
        {
            // Calling this replaces the seller already on the ticket, as both roles share _Vendeur
            // and ligvte.no_vendeur.
            SetVendeur(ContexteMetier, No_Caissier);
        }

        public Vendeur GetCaissier()
        {
            return GetVendeur();
        }

        #endregion
    }
}
