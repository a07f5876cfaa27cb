namespace TemplateObjet
{
    /// <summary>
    /// Type d'un bon (bon.type_bon). Les noms longs sont des alias des codes.
    /// </summary>
    public enum TType_Bon
    {
        /// <summary>Avoir.</summary>
        AV = 1,
        Avoir = AV,
        /// <summary>Bon d'achat.</summary>
        BA = 2,
        Bon = BA,
        /// <summary>Bon de crédit.</summary>
        CT = 3,
        /// <summary>Bon de fidélité.</summary>
        FD = 4,
        /// <summary>Chèque cadeau.</summary>
        CH = 5,
        Cadeau = CH
    }
}
