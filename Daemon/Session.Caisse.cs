using evroBex;

namespace Daemon
{
    /// <summary>
    /// Ce que la caisse garde en mémoire : la journée de vente ouverte et le ticket en cours.
    /// </summary>
    public partial class Session
    {
        public MetierJourneeVente Journee { get; private set; }
        public MetierDebit Ticket { get; private set; }
    }
}
