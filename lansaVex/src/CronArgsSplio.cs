using System;
using System.Collections.Generic;
using TemplateObjet;

namespace lansaVex
{
    /// <summary>
    /// Paramètres de la tâche Splio (fichier XML de la tâche) : compte de l'API et magasins exportés.
    /// </summary>
    public class CronArgsSplio : SerializableXml<CronArgsSplio>
    {
        /// <summary>Univers Splio : l'utilisateur de l'authentification HTTP Basic.</summary>
        public string Univers;
        /// <summary>Clé de l'API : le mot de passe de l'authentification HTTP Basic.</summary>
        public string CleAPI;
        /// <summary>Les no_magasin exportés.</summary>
        public List<string> ListMagasin = new List<string>();

        private static string _UrlAPI = "http://127.0.0.1:8090/";

        /// <summary>
        /// Adresse de base de l'API Splio. Une seule pour le programme : TacheSplio donne à SplioUI un nouveau
        /// CronArgsSplio qui ne reprend que Univers et CleAPI, l'adresse lue dans le XML vaut donc pour tous.
        /// </summary>
        public string UrlAPI
        {
            get { return _UrlAPI; }
            set { _UrlAPI = value; }
        }
    }
}
