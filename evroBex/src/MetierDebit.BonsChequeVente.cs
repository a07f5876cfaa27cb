/*
 * Adds to MetierDebit a method taking an instruction batch and a business context; its body is
 * empty, so a call has no effect.
 */
using RepGestionBase;
using RepMetier;
using RepGestionBase.Replication;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        public void CreationDesBonsChequeVente(Instructions Ins, ContexteMetier Cm)
        {
        }

    }
}
