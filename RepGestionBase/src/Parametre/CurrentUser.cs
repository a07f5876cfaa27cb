using TemplateObjet.ParamsControl;

namespace Parametre
{
    /// <summary>
    /// L'utilisateur connecté au poste : le programme y range ses paramètres à la connexion.
    /// </summary>
    public static class CurrentUser
    {
        public static ParamsUtilisateur Params { get; set; } = new ParamsUtilisateur();
    }

    /// <summary>
    /// Paramètres de l'utilisateur connecté.
    /// </summary>
    public class ParamsUtilisateur
    {
        /// <summary>Comportement du poste (nombre de décimales...), le même que le LocalComportement des paramètres.</summary>
        public LocalComportement Comportement { get; set; } = new LocalComportement();
    }
}
