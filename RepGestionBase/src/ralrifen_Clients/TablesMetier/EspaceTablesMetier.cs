namespace ralrifen_Clients.TablesMetier
{
    /// <summary>
    /// Espace des tables des clients : nommé par les fichiers de la vente, aucune classe n'y est encore appelée.
    /// </summary>
    internal static class EspaceTablesMetier
    {
    }
}
