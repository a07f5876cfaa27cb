// Espaces de noms que les fichiers métier importent (MetierDebit.ModRegEtBons.cs) sans en nommer aucun type :
// chacun n'existe que par ce type vide.
namespace RepMetier.MetierTable
{
    internal static class EspaceReserve
    {
    }
}

namespace RepMetier.VMetier
{
    internal static class EspaceReserve
    {
    }
}

namespace RepMetier.MetierGraphForm
{
    internal static class EspaceReserve
    {
    }
}
