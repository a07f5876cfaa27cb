namespace evroBex.Files
{
    /// <summary>
    /// Espace de noms importé par MetierDebit.cs, qui n'y prend aucun type.
    /// </summary>
    internal static class EspaceFiles
    {
    }
}

namespace evroBex.TablesMetier
{
    /// <summary>
    /// Espace de noms importé par MetierDebit.ControleEtSauvegarde.cs, qui n'y prend aucun type.
    /// </summary>
    internal static class EspaceTablesMetier
    {
    }
}
