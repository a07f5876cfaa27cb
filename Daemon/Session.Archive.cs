/*
 * Two session commands. One checks the signature of a fiscal archive file. The other queues a
 * store quarantine change for replication, then reads the store's quarantine column back from the
 * database.
 */
using System;
using System.IO;
using Npgsql;
using RepGestionBase;
using RepGestionBase.Replication;

namespace Daemon
{
    /// <summary>
    /// Archive fiscale et quarantaine des magasins (J5, J9).
    /// </summary>
    public partial class Session
    {
        [Commande("archive verifier", "archive verifier <fichier.zip> : vérifie la signature d'une archive fiscale")]
        private string ArchiveVerifier(string[] Arguments)
        {
            if (Arguments.Length != 1)
                throw new ArgumentException("usage : archive verifier <fichier.zip>");
            // The path is made absolute against the current directory, so the reply names the
            // exact file that was checked.
            string fichier = Path.GetFullPath(Arguments[0]);
            if (InsArchive.VerificationGrandTotalPeriode(fichier))
                return "Archive " + fichier + " : signature valide";
            return "Archive " + fichier + " : signature INVALIDE";
        }

        [Commande("magasin quarantaine", "magasin quarantaine <no_magasin> <TypeQuarantaine> : met un magasin en quarantaine (Actif) ou le remet en service (Defaut)")]
        private string MagasinQuarantaine(string[] Arguments)
        {
            if (Arguments.Length != 2)
                throw new ArgumentException("usage : magasin quarantaine <no_magasin> <" + string.Join("|", Enum.GetNames(typeof(TypeQuarantaine))) + ">");
            // Enum.Parse ignores case, so actif and Actif both match; an unknown name throws
            // ArgumentException before anything is sent.
            TypeQuarantaine quarantaine = (TypeQuarantaine)Enum.Parse(typeof(TypeQuarantaine), Arguments[1], true);
            Contexte.SendToReplicateur(new RepGestionBase.Replication.MagasinQuarantaine(Arguments[0], quarantaine),
                Constantes.RepPriorities.Normal, Constantes.JobTypes.Standard, Arguments[0]);
            using (NpgsqlCommand cmd = Contexte.CreateCommand("SELECT quarantaine FROM magasin WHERE no_magasin = @n"))
            {
                cmd.Parameters.AddWithValue("n", long.Parse(Arguments[0]));
                // ExecuteScalar returns null when no store row matches, which gives the not-found
                // reply; otherwise the value shown is what the table holds when this query runs.
                object etat = cmd.ExecuteScalar();
                if (etat == null)
                    return "Magasin " + Arguments[0] + " introuvable";
                return string.Format("Magasin {0} : quarantaine {1}", Arguments[0], etat);
            }
        }
    }
}
