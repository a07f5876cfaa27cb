using System;
using System.Collections.Generic;

namespace ralrifen_Systeme.Utilitaire.FidelisaApi
{
    /// <summary>
    /// Gain d'un client au service de fidélité : un prix (montant) ou une remise (pourcentage), ou un article offert (code).
    /// Les nombres arrivent en texte, au format invariant.
    /// </summary>
    public class Gain
    {
        public string customer_id;
        public string uuid;
        public string code;
        public string price;
        public string discount;
    }

    /// <summary>
    /// Gains d'un client, tels que le service les rend.
    /// </summary>
    public class Gains
    {
        public List<Gain> Gain = new List<Gain>();
    }

    /// <summary>
    /// Carte d'un client au service de fidélité.
    /// </summary>
    public class Card
    {
        public string customer_id;
        public DateTime? expired_at;
    }
}
