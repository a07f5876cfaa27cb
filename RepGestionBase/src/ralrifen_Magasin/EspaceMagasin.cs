namespace ralrifen_Magasin
{
    /// <summary>
    /// Espace de noms importé par le code de vente, qui n'y prend aucun type.
    /// </summary>
    internal static class EspaceMagasin
    {
    }
}
