using System;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Arguments des évènements d'un métier : le contexte de la lecture ou de la sauvegarde.
    /// </summary>
    public class ContexteMetierEventArgs : EventArgs
    {
        public ContexteMetier ContexteMetier { get; private set; }

        public ContexteMetierEventArgs(ContexteMetier ContexteMetier)
        {
            this.ContexteMetier = ContexteMetier;
        }
    }

    /// <summary>
    /// Après un chargement.
    /// </summary>
    public class ContexteMetierForLoadEventArgs : ContexteMetierEventArgs
    {
        public ContexteMetierForLoadEventArgs(ContexteMetier ContexteMetier)
            : base(ContexteMetier)
        {
        }
    }

    /// <summary>
    /// Après la sauvegarde : ce que les instructions de la transaction ont rendu.
    /// </summary>
    public class ContexteMetierNoReturnsEventArgs : ContexteMetierEventArgs
    {
        public NoReturns NoReturns { get; private set; }

        public ContexteMetierNoReturnsEventArgs(ContexteMetier ContexteMetier, NoReturns NoReturns)
            : base(ContexteMetier)
        {
            this.NoReturns = NoReturns;
        }
    }

    /// <summary>
    /// Pendant la sauvegarde, dans la transaction.
    /// </summary>
    public class ContexteMetierNoReturnsEnTransactionEventArgs : ContexteMetierNoReturnsEventArgs
    {
        public ContexteDeSauvegarde ContexteDeSauvegarde { get; private set; }

        public ContexteMetierNoReturnsEnTransactionEventArgs(ContexteMetier ContexteMetier, ContexteDeSauvegarde ContexteDeSauvegarde, NoReturns NoReturns)
            : base(ContexteMetier, NoReturns)
        {
            this.ContexteDeSauvegarde = ContexteDeSauvegarde;
        }
    }

    /// <summary>
    /// Ce qu'une sauvegarde sait de sa destination : le magasin qui la reçoit (une seule base ici : gardé seulement).
    /// </summary>
    public class ContexteDeSauvegarde
    {
        public long? Magasin { get; private set; }

        public void SetMagasin(long No_Magasin)
        {
            Magasin = No_Magasin;
        }
    }
}
