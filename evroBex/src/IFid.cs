/*
 * Contract for types that total a card debit, updating amount and quantity by reference, and raise
 * EvAddVente.
 */
using System;
using ralrifen_Clients;

namespace evroBex
{
    public interface IFid
    {
        void CalculTotalCarte(MetierDebit MetierDebit, ref decimal MontantDeb, ref int QteDeb, TOptionCarte OptionCarte);
        void AddFidelite(MetierDebit MetierDebit);

        event EventHandler<AddVenteEventArgs> EvAddVente;
    }
}
