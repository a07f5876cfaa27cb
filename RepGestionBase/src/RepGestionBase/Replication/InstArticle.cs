/*
 * Finds or creates the article row for a model criterion, a store and a size. In both cases it
 * leaves the key among the fields, so NoReturns and later steps see it.
 */
using System;
using System.Globalization;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Crée l'article d'un magasin pour un critère de modèle et une taille, s'il n'existe pas encore
    /// (stock et ventes à zéro) ; rejouée, elle ne crée rien de plus.
    /// </summary>
    public class InstArticle : Instruction
    {
        public InstArticle(string No_CritMod, string No_Magasin, string No_LibTaille)
            : base("article", new Field[] { new Field("no_critmod", No_CritMod), new Field("no_magasin", No_Magasin), new Field("no_libtaille", No_LibTaille) })
        {
        }

        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            _InitEnvironement(Operation);
            _ChangeNumeroKey();
            _Valeurs.Clear();
            // Looks up the row by its three identifying fields. The parameters start at @p0
            // because _Valeurs was just cleared.
            object existant = _ScalarParametres(string.Format("SELECT no_article FROM article WHERE no_critmod = {0} AND no_magasin = {1} AND no_libtaille = {2}",
                Parametre(_Fields.ValeurChamp("no_critmod")), Parametre(_Fields.ValeurChamp("no_magasin")), Parametre(_Fields.ValeurChamp("no_libtaille"))));
            if (existant == null)
            {
                _Fields.Add(new Field(ChampCle, GetContexteMetier(Operation).NouvelIdentifiant(Table)));
                // Cleared again so the INSERT numbering does not continue after the lookup's three
                // parameters.
                _Valeurs.Clear();
                _ExecuteParametres(Insertion(_Fields.Derniers()));
                TypeInstruction = TypeInstruction.Creation;
            }
            else
            {
                // An existing row is reused: its key is added as a field and the instruction is
                // reported as a modification.
                _Fields.Add(new Field(ChampCle, Convert.ToString(existant, CultureInfo.InvariantCulture)));
                TypeInstruction = TypeInstruction.Modifier;
            }
            NoReturns.Add(new NoReturn(this, Table));
        }
    }
}
