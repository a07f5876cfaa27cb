using System;

namespace ralrifen_GestionStock
{
    /// <summary>
    /// Bits de ligvte.flag vus par la mise à jour des ventes.
    /// </summary>
    [Flags]
    public enum TFlagLigne
    {
        /// <summary>Débit en attente : le même bit que RepCommon.DebitFlags.EnAttente.</summary>
        DEBIT = (int)RepCommon.DebitFlags.EnAttente
    }

    /// <summary>
    /// Bits de ligvte.typevente qui s'ajoutent à la nature du ticket (0, 1, 2 : RepCommon.TypeDebit).
    /// </summary>
    [Flags]
    public enum TypeVentePromo
    {
        Aucune = 0,
        /// <summary>Ticket de remise promotionnelle : ses espèces ne vont pas en remise en banque.</summary>
        Remise = 0x4
    }
}
