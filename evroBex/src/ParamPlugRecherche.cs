namespace evroBex
{
    /// <summary>
    /// Un module de recherche de code à brancher sur la saisie de la caisse : son nom de type et ses paramètres.
    /// </summary>
    public class ParamPlugRecherche
    {
        public string TypeName = "";
        public object Params;
    }
}
