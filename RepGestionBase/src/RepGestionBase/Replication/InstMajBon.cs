/*
 * Builds the single UPDATE on bon for one voucher. It runs through the base Instruction execution,
 * which calls _SqlQuery.
 */
using System;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un bon repris en paiement : compté comme rendu (n_retour, date_retour) ; à l'annulation du ticket, rendu
    /// de nouveau utilisable.
    /// </summary>
    public class InstMajBon : Instruction
    {
        public long No_Bon;
        public bool Utilise;

        public InstMajBon()
        {
            Table = "bon";
            TypeInstruction = TypeInstruction.Modifier;
        }

        public InstMajBon(long No_Bon, bool Utilise)
            : this()
        {
            this.No_Bon = No_Bon;
            this.Utilise = Utilise;
        }

        protected internal override string _SqlQuery()
        {
            // Marking the voucher as used increments its return count and stamps today's date.
            if (Utilise)
                return string.Format("UPDATE bon SET n_retour = COALESCE(n_retour, 0) + 1, date_retour = CURRENT_DATE WHERE no_bon = {0}", Parametre(No_Bon));
            // Undoing decrements the count but never below zero. Because SQL evaluates old values,
            // the date is cleared when the count goes from 1 (or 0) to 0. For example, 2 becomes 1
            // and keeps its date.
            return string.Format("UPDATE bon SET n_retour = GREATEST(COALESCE(n_retour, 0) - 1, 0)," +
                " date_retour = CASE WHEN COALESCE(n_retour, 0) <= 1 THEN NULL ELSE date_retour END WHERE no_bon = {0}", Parametre(No_Bon));
        }
    }
}
