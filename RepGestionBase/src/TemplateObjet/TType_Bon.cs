namespace TemplateObjet
{
    /// <summary>
    /// Type d'un bon (bon.type_bon). Les noms longs et ceux en tb (du lien PrestaShop) sont des
    /// alias des codes.
    /// </summary>
    public enum TType_Bon
    {
        /// <summary>Avoir.</summary>
        AV = 1,
        Avoir = AV,
        tbRetour = AV,
        /// <summary>Bon d'achat.</summary>
        BA = 2,
        Bon = BA,
        tbAchatBon = BA,
        /// <summary>Bon de crédit.</summary>
        CT = 3,
        tbChoix = CT,
        /// <summary>Bon de fidélité.</summary>
        FD = 4,
        /// <summary>Chèque cadeau.</summary>
        CH = 5,
        Cadeau = CH
    }
}
