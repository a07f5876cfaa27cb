namespace evroBex.QueVeuxTu
{
    /// <summary>
    /// Origine d'une ligne que la vente ajoute d'elle-même.
    /// </summary>
    public enum TAction
    {
        /// <summary>Article changé contre un cadeau de la carte : une ligne à prix nul.</summary>
        CHANGER,
        /// <summary>Article gagné auprès du service de fidélité.</summary>
        Fidelisa
    }
}
