using logger;
using RepCommon;
using System;
using System.Xml.Serialization;
using System.Data;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    public class MagasinQuarantaine : InstructionQuarantaine
    {
        public MagasinQuarantaine()
            : base()
        {
        }

        public MagasinQuarantaine(string Numero, TypeQuarantaine Quarantaine)
            : base("magasin", Numero, Quarantaine)
        {
        }
        /// <summary>
        /// Fonction principale d'écriture SQL logique
        /// </summary>
        /// <param name="Operation">Opération réseau</param>
        /// <param name="Version">Version correcte</param>
        protected internal override void _WriteSql(Operation Operation, double Version, NoReturns NoReturns)
        {
            //Par défaut les mises en quarantaine sont acceptée, sauf si la fonction
            //est spécifiquement updé
            if (Quarantaine == TypeQuarantaine.Defaut)
            {
                _InitEnvironement(Operation);
                int nbmaglic = Operation._Environment.Daemon.Licence.Magasins;

                //Compter maintenant le nombre de magasin en quarantaine
                using IDbCommand cmd = _Operation._SqlConnection.CreateCommand();
                //le where permet de sélectionner que les magasins qui utilisent une licence
                //de magasin HORS :
                //Le 0 (le 0 est le magasin pour le  temps WEB
                cmd.CommandText = string.Format(
                    "SELECT count(*) FROM magasin WHERE code_magasin != 0 and ("+
                    "quarantaine = 0 or (quarantaine = 1 and "+
                    // raison : date last modif + presence date last modif => duré quarantaine
                    "(t_lastmodif + interval '1 day') >  now())) AND no_magasin != {0}", NumeroSql(_Numero));
                //if qte de magasin + 1 (le magasin pas enregistré) > capacité licence
                if (Convert.ToInt32(cmd.ExecuteScalar()) >= nbmaglic)
                    throw new UEG_Exception(0x1000016);

            }
            base._WriteSql(Operation, Version, NoReturns);
        }

        private static string NumeroSql(string valeur)
        {
            string texte = (valeur ?? "").Trim();
            int debut = texte.StartsWith("-") ? 1 : 0;
            if (texte.Length == debut)
                throw new FormatException(valeur);
            for (int i = debut; i < texte.Length; i++)
                if (texte[i] < '0' || texte[i] > '9')
                    throw new FormatException(valeur);
            return texte;
        }
    }

}
