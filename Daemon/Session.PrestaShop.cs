/*
 * Runs one PrestaShop link operation (full sync, import or checkpoint reset) for the site
 * described by an XML file and reports the result as text. Each command passes its work as a
 * delegate to the shared PrestaShop method. That method first records the sales already tagged for
 * the site and the log file size. It then runs the work inside a "PrestaShop" log scope and reads
 * back only the log lines written since. Finally it lists the sales added during the run and the
 * site's stored checkpoints. Database reads go through Lire, and log lines are filtered by
 * Journal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;
using RepGestionSQL;
using sydaZo.PrestaShop.LinkApi;

namespace Daemon
{
    /// <summary>
    /// Le lien avec un site PrestaShop (J6 à J8) : ce que ferait le pilote du lien, une fois, pour le site décrit par un
    /// fichier XML (PrestaShopWebSiteConfiguration). Chaque commande affiche ce que le lien a journalisé (INFO, WARNING,
    /// ERROR), les octets échangés, les ventes importées et les points de reprise du site (si_site.checkpoint).
    /// </summary>
    public partial class Session
    {
        [Commande("prestashop sync", "prestashop sync <site.xml> : importe les clients et commandes du site puis lui envoie catalogue, stock, promotions, clients, bons et photos modifiés")]
        private string PrestaShopSync(string[] Arguments)
        {
            return PrestaShop(Arguments, (api, site) => api.Sync(Contexte));
        }

        [Commande("prestashop import", "prestashop import <site.xml> : importe les clients et commandes du site (membres, ventes internet)")]
        private string PrestaShopImport(string[] Arguments)
        {
            return PrestaShop(Arguments, (api, site) => api.ImportChanges(Contexte));
        }

        [Commande("prestashop resync", "prestashop resync <site.xml> : remet à zéro les points de reprise du site ; la synchronisation suivante envoie tout")]
        private string PrestaShopResync(string[] Arguments)
        {
            return PrestaShop(Arguments, (api, site) => api.ResyncAll(Contexte));
        }

        /// <summary>
        /// Arguments[0] is the path of the site XML file, and any further arguments are ignored.
        /// Travail receives the link built for that site and performs the actual operation. The
        /// report it returns is built in this order: traffic totals, new log lines, new sales, then
        /// checkpoints.
        /// </summary>
        private string PrestaShop(string[] Arguments, Action<LinkApi, PrestaShopWebSiteConfiguration> Travail)
        {
            if (Arguments.Length == 0)
                throw new ArgumentException("prestashop sync|import|resync <site.xml>");
            PrestaShopWebSiteConfiguration site = PrestaShopWebSiteConfiguration.LoadFromFile(Arguments[0]);
            // The pattern matches every ligvte tag that starts with "prestashop:", the site's
            // CodedNoSite and a slash, whatever follows.
            NpgsqlParameter etiquettes = new NpgsqlParameter("tag", "prestashop:" + site.CodedNoSite + "/%");
            HashSet<string> ventes = new HashSet<string>();
            // Sales already tagged for this site before the run go into this set, so the sale list
            // further down shows only those added by this run.
            Lire("SELECT no_ligvte FROM ligvte WHERE tag LIKE @tag", r => ventes.Add(r.GetString(0)), etiquettes);

            StringBuilder sortie = new StringBuilder();
            using (Contexte.UseLog("PrestaShop"))
            {
                string journal = Contexte.Logs.Fichier;
                // The log size before the work is the byte offset from which Journal starts
                // reading, so only lines written by this command are reported. A missing log file
                // counts as offset 0.
                long debut = File.Exists(journal) ? new FileInfo(journal).Length : 0;
                try
                {
                    LinkApi api = new LinkApi(Contexte, site);
                    Travail(api, site);
                    sortie.AppendLine(string.Format("Site {0} : {1} octets envoyés, {2} reçus", site.CodedNoSite, api.StatsSent, api.StatsReceive));
                }
                finally
                {
                    // Runs whether or not the work throws. When it throws, the exception still
                    // propagates after this loop, and the text gathered here is not returned.
                    foreach (string ligne in Journal(journal, debut))
                        sortie.AppendLine(ligne);
                }
            }

            // Lists every sale tagged for the site with its ticket, date, store, till, label, line
            // count, payments joined as "type amount" in modreg order, and whether a non-empty
            // signature exists. It is sorted by sale number for stable output. It gets a clone of
            // the tag parameter because the original has already been added to the first query's
            // command.
            Lire(@"SELECT l.no_ligvte, l.n_debit >> 14 AS ticket, e.date_vte, e.no_magasin, e.caisse, l.libelle, l.pvtttc,
                    (SELECT COUNT(*) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte) AS lignes,
                    (SELECT STRING_AGG(r.type_reg || ' ' || m.rg::text, ', ' ORDER BY m.no_modreg) FROM modreg AS m LEFT JOIN reglement AS r USING (no_reglement) WHERE m.no_ligvte = l.no_ligvte) AS reglements,
                    COALESCE(l.signature, '') <> '' AS signee
                FROM ligvte AS l LEFT JOIN entvte AS e USING (no_entvte) WHERE l.tag LIKE @tag ORDER BY l.no_ligvte",
                r =>
                {
                    // Skips sales found in the snapshot taken before the work, leaving only those
                    // imported now.
                    if (ventes.Contains(r.GetString(0)))
                        return;
                    // The invariant culture makes amounts print with a dot. Placeholder 6 takes
                    // column 7 (line count) and placeholder 7 takes column 6 (amount), matching
                    // the order of the text.
                    sortie.AppendLine(string.Format(CultureInfo.InvariantCulture, "Vente {0} : ticket {1} du {2:yyyy-MM-dd}, magasin {3} caisse {4}, « {5} », {6} ligne(s), {7:F2} TTC, règlements {8}{9}",
                        r.GetString(0), r.GetString(1), r.GetDateTime(2), r.GetString(3), r.GetString(4),
                        r.GetString(5), r.GetString(7), r.GetDecimal(6), r.GetString(8), r.GetBoolean(9) ? ", signée" : ", NON signée"));
                }, etiquettes.Clone());

            string points = null;
            // points stays null when no si_site row has the site's number. When infos is null the
            // report prints "aucun".
            Lire("SELECT checkpoint FROM si_site WHERE no_si_site = @site", r => points = r.GetString(0), new NpgsqlParameter("site", site.NoSite));
            sortie.Append("Points de reprise (si_site " + site.NoSite + ") : ");
            // The checkpoint column holds a JSON array of SyncInfo, and each entry is printed as
            // its Elt followed by its LM.
            LinkApi.SyncInfo[] infos = TemplateObjet.SerializableJSON<LinkApi.SyncInfo[]>.LoadFromJSON(points);
            sortie.Append(infos == null ? "aucun" : string.Join(", ", infos.Select(i => i.Elt + " " + i.LM)));
            return sortie.ToString();
        }

        /// <summary>
        /// Runs a parameterized query on the session context and calls Ligne once per row, in the
        /// order the query returns. The command and the reader are disposed when the loop ends,
        /// even if Ligne throws. Parameters are added exactly as given, so a parameter already
        /// added to an earlier command is passed as a clone.
        /// </summary>
        private void Lire(string Sql, Action<IDataReader> Ligne, params NpgsqlParameter[] Parametres)
        {
            using (NpgsqlCommand cmd = Contexte.CreateCommand(Sql))
            {
                cmd.Parameters.AddRange(Parametres);
                using (DataVega r = new DataVega(cmd.ExecuteReader()))
                    while (r.Read())
                        Ligne(r);
            }
        }

        /// <summary>Lignes INFO, WARNING et ERROR écrites dans le journal depuis la position donnée (la première ligne de chacune).</summary>
        private static IEnumerable<string> Journal(string Fichier, long Debut)
        {
            if (!File.Exists(Fichier))
                yield break;
            // FileShare.ReadWrite allows opening the log while the logger still holds it open for
            // writing.
            using (FileStream f = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Seeking to Debut skips everything that was in the log before the command ran.
                f.Position = Debut;
                using (StreamReader r = new StreamReader(f, Encoding.UTF8))
                {
                    string ligne;
                    while ((ligne = r.ReadLine()) != null)
                    {
                        // Splitting into at most three parts keeps tabs inside the message. For
                        // example, "x\tWARNING\ta\tb" gives "x", "WARNING" and "a\tb", and is
                        // reported as "WARNING a\tb". Lines with fewer than two tabs or another
                        // level are dropped.
                        string[] parties = ligne.Split('\t', 3);
                        if (parties.Length == 3 && (parties[1] == "INFO" || parties[1] == "WARNING" || parties[1] == "ERROR"))
                            yield return parties[1] + " " + parties[2];
                    }
                }
            }
        }
    }
}
