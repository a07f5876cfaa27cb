using System;
using RepGestionBase;

namespace ralrifen_Systeme.Utilitaire.CronTache
{
    /// <summary>
    /// Résultat d'une exécution de tâche : message (HTML) et erreur.
    /// </summary>
    public class CronTacheRunOutArgs
    {
        public bool IsError;
        public string Message;
    }
}

namespace RepGestionBase
{
    /// <summary>
    /// Tâche planifiée.
    /// </summary>
    public abstract class CronTache
    {
        public class CronTacheRunOutArgs : ralrifen_Systeme.Utilitaire.CronTache.CronTacheRunOutArgs
        {
        }

        /// <summary>Exécute la tâche une fois avec ses paramètres XML ; LastExecution est la date de l'exécution précédente.</summary>
        public abstract CronTacheRunOutArgs Execute(ContexteReplicateur Contexte, string ParametresXml, DateTime LastExecution);
    }
}

namespace ralrifen_Systeme.Utilitaire
{
    /// <summary>
    /// Tâche planifiée dont les paramètres sont un objet XML.
    /// </summary>
    public abstract class CronTacheWithArgs<T> : RepGestionBase.CronTache where T : TemplateObjet.SerializableXml<T>, new()
    {
        protected T _Configuration;
        protected DateTime LastExecution;

        protected abstract void Run(ContexteReplicateur ctx, RepGestionBase.CronTache.CronTacheRunOutArgs OutArgs);

        public override RepGestionBase.CronTache.CronTacheRunOutArgs Execute(ContexteReplicateur Contexte, string ParametresXml, DateTime LastExecution)
        {
            _Configuration = string.IsNullOrWhiteSpace(ParametresXml) ? new T() : TemplateObjet.SerializableXml<T>.LoadFromXML(ParametresXml);
            this.LastExecution = LastExecution;
            RepGestionBase.CronTache.CronTacheRunOutArgs resultat = new RepGestionBase.CronTache.CronTacheRunOutArgs();
            Run(Contexte, resultat);
            return resultat;
        }
    }
}
