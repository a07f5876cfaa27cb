/*
 * Exports stores, members and sales from the local database to the remote service reached through
 * SplioUI, in that order, within one scheduled run. Each phase reads only the rows changed since a
 * checkpoint kept in internaldatas (a time, plus a member or sale line number for the last two
 * phases), pushes each row through SplioUI, and writes the new checkpoint back through the
 * replicator when it ends. maxexecution, called for each member and sale row, throws finexec once
 * ten minutes have passed since _Datedeb; the phases catch it, save where they stopped and rethrow
 * it, so Run ends quietly and the next run resumes there. AddFields merges named custom fields
 * into a dictionary keyed by lowercased name, and all three phases build their field lists with
 * it.
 */
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using TemplateObjet;
using TemplateObjet.API;

namespace lansaVex
{
    /// <summary>
    /// A scheduled task whose arguments are CronArgsSplio; Run reads _Configuration for the remote
    /// universe, API key and store list.
    /// </summary>
    public class TacheSplio : CronTacheWithArgs<CronArgsSplio>
    {
        /// <summary>
        /// Start time of the current run, set first thing in Run and read by maxexecution, so each
        /// run gets its own ten-minute budget.
        /// </summary>
        DateTime _Datedeb;
        public TacheSplio()
        {

        }
        /// <summary>
        /// Private exception used only as a stop signal when the time budget runs out; nothing else
        /// in this class throws it.
        /// </summary>
        class finexec : Exception
        {
            public finexec()
            { }
        }
        /// <summary>
        /// Runs the three phases one after another inside one try; a finexec from any phase skips
        /// the ones after it.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {

            // Must be set before any phase starts, because maxexecution measures against it.
            _Datedeb = DateTime.UtcNow;
            // Stays false on a normal finish and on a time-out; only the last general catch sets
            // it to true.
            OutArgs.IsError = false;
            DateTime datedepuis;
            // Opens the buffered "Splio" log; the outer finally disposes it on every exit path.
            var logswitch = ctx.UseLog("Splio", log: true, tampon: true, addcontexte: false);
            {


                try
                {

                    // Collects the inserts for missing checkpoint rows so they go to the
                    // replicator as one batch.
                    var instructions = new Instructions();


                    // The scalar read returns null when there is no such row, which marks a first
                    // run or a deleted checkpoint.
                    string datemagasin = (string)ctx.SQLReader("SELECT data_value FROM internaldatas WHERE data_name = 'splio_datemagasin'");
                    if (datemagasin == null)
                    {
                        // The default time is very old, so the first run exports every store
                        // changed since then.
                        instructions.Add(new InstSQL("INSERT INTO internaldatas (data_name, data_value) values ('splio_datemagasin', '1900-01-01')"));
                        datemagasin = "1900-01-01";
                    }
                    // Together with splio_membre this forms the member resume key: the second of
                    // the last member reached and its member number.
                    string datemembre = (string)ctx.SQLReader("SELECT data_value FROM internaldatas WHERE data_name = 'splio_datemembre'");

                    if (datemembre == null)
                    {
                        instructions.Add(new InstSQL("INSERT INTO internaldatas (data_name, data_value) values ('splio_datemembre', '1900-01-01')"));
                        datemembre = "1900-01-01";
                    }

                    string membre = (string)ctx.SQLReader("SELECT data_value FROM internaldatas WHERE data_name = 'splio_membre'");
                    if (membre == null)
                    {
                        // Member number 0 with the default time makes the first run read every
                        // member that has an e-mail address.
                        instructions.Add(new InstSQL("INSERT INTO internaldatas (data_name, data_value) values ('splio_membre', '0')"));
                        membre = "0";
                    }
                    string datevente = (string)ctx.SQLReader("SELECT data_value FROM internaldatas WHERE data_name = 'splio_datevente'");
                    if (datevente == null)
                    {
                        instructions.Add(new InstSQL("INSERT INTO internaldatas (data_name, data_value) values ('splio_datevente', '1900-01-01')"));
                        datevente = "1900-01-01";
                    }
                    // Together with splio_datevente this forms the sale resume key: the second of
                    // the last sale line reached and its line number.
                    string ligvte = (string)ctx.SQLReader("SELECT data_value FROM internaldatas WHERE data_name = 'splio_ligvte'");
                    if (ligvte == null)
                    {
                        instructions.Add(new InstSQL("INSERT INTO internaldatas (data_name, data_value) values ('splio_ligvte', '0')"));
                        ligvte = "0";

                    }
                    // The defaults are sent once before any export, while this run keeps using the
                    // local default values it has just set.
                    if (instructions.Count > 0)
                    {
                        ctx.SendToReplicateur(instructions, Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                        instructions.Clear();
                    }


                    try
                    {
                        // A single SplioUI instance, built from the configured universe and API
                        // key, serves all three phases.
                        SplioUI splioui = new SplioUI(new CronArgsSplio { Univers = _Configuration.Univers, CleAPI = _Configuration.CleAPI });

                        // Taken before the store query, so a store changed while the query runs
                        // falls after the saved time and is read again next run.
                        var datereprise = DateTime.UtcNow;

                        // The minute taken off gives an overlap: a saved time of 10:00:00 makes
                        // the query read changes from 09:59:00 on.
                        datedepuis = RepCommon.StringSQL.FromSQLDateTime(datemagasin).AddMinutes(-1d);
                        try
                        {
                            // Selects the configured stores whose own row or whose company row
                            // changed since datedepuis. Columns in order: code, name, town, three
                            // address lines, postcode, town again, country, SIRET, APE code,
                            // opening-day mask, opening hours.
                            ctx.SQLReader(string.Format(@"SELECT m.code_magasin, m.nom, m.ville, m.adresse1, m.adresse2, m.adresse3, m.code_postal, m.ville, p.pays, s.siret, s.code_ape, m.jourouverture, m.horaires FROM magasin as m LEFT JOIN pays as p USING(no_pays) LEFT JOIN societe as s USING(no_societe) WHERE no_magasin in({0}) and (m.t_lastmodif >= '{1}' or s.t_lastmodif >= '{1}')", RepCommon.StringSQL.GenerationIN(_Configuration.ListMagasin), RepCommon.StringSQL.FormatSQLDateTime(datedepuis)), (data) =>
                            {
                                int indexcol = 0;
                                string code_magasin = data.DataReader.GetString(indexcol++);
                                // A null result means the store is not known remotely yet, so it
                                // is created further down instead of updated.
                                SplioUI.Store mag = splioui.GetStore(code_magasin);
                                bool creation = false;
                                if (mag == null)
                                {
                                    mag = new SplioUI.Store();
                                    creation = true;
                                }
                                mag.extid = code_magasin;
                                // The remote name joins the code, the name and the town, for
                                // example "012 Centre Lyon".
                                mag.name = string.Format("{0} {1} {2}", code_magasin, data.DataReader.GetString(indexcol++), data.DataReader.GetString(indexcol++));


                                // Indexes the store's current remote fields by lowercased name,
                                // keeping the first of any duplicates, so that AddFields replaces
                                // values instead of adding second copies.
                                Dictionary<string, SplioUI.fields> champs = new Dictionary<string, SplioUI.fields>();
                                if (mag.fields != null)
                                {
                                    foreach (var fl in mag.fields)
                                    {
                                        if (!champs.ContainsKey(fl.name.ToLower()))
                                        {
                                            champs.Add(fl.name.ToLower(), fl);
                                        }
                                    }
                                }


                                // The three address lines are joined with spaces, so empty lines
                                // leave extra spaces in the value.
                                AddFields(champs, "Adresse postale", string.Format("{0} {1} {2}", data.DataReader.GetString(indexcol++), data.DataReader.GetString(indexcol++), data.DataReader.GetString(indexcol++)));
                                string cp = data.DataReader.GetString(indexcol++).Trim();
                                string dept = "";
                                // The department is the first two characters of a postcode longer
                                // than two: "69002" gives "69", while "69" or "" gives an empty
                                // department.
                                if (cp.Length > 2)
                                {
                                    dept = cp.Substring(0, 2);
                                }
                                AddFields(champs, "Code postal", cp);

                                // This reads the second town column of the query, not the one
                                // already used in the name.
                                AddFields(champs, "Ville", data.DataReader.GetString(indexcol++));
                                AddFields(champs, "Pays", data.DataReader.GetString(indexcol++));

                                AddFields(champs, "Département", dept);


                                AddFields(champs, "SIREN", data.DataReader.GetString(indexcol++));
                                AddFields(champs, "CODE APE", data.DataReader.GetString(indexcol++));

                                // The opening days are stored as a bit mask, and each enum value
                                // whose bits are set in it adds its name to the list.
                                var joursouverture = data.DataReader.GetInt32(indexcol++);
                                var jours = "";
                                // Names are added in the order Enum.GetValues returns them, each
                                // followed by ", "; an enum value of 0 can never match.
                                foreach (FormatDate.JourBase jourbase in Enum.GetValues(typeof(FormatDate.JourBase)))
                                {
                                    if ((joursouverture & (int)jourbase) != 0)
                                    {
                                        jours += jourbase.ToString() + ", ";
                                    }
                                }
                                // Removes the final ", " so that two days set give "A, B" rather
                                // than "A, B, ".
                                if (jours.Length > 0)
                                {
                                    jours = jours.Substring(0, jours.Length - 2);
                                }

                                AddFields(champs, "Jours d'ouverture", jours);
                                AddFields(champs, "Horaires", data.DataReader.GetString(indexcol++));

                                // The merged fields, old remote ones included, replace the store's
                                // field array as a whole.
                                List<SplioUI.fields> newlistf = new List<SplioUI.fields>();

                                newlistf.AddRange(champs.Values);

                                mag.fields = newlistf.ToArray();
                                // New stores are created with the one-argument SetStore, while
                                // existing ones are updated under their code.
                                if (creation)
                                {
                                    splioui.SetStore(mag);
                                }
                                else
                                {
                                    splioui.SetStore(mag, code_magasin);
                                }




                            });
                            // Reached only when every store row went through, and the saved time
                            // is the one taken before the query.
                            ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_datemagasin'", RepCommon.StringSQL.FormatSQLDateTime(datereprise))), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                        }
                        catch (finexec)
                        {
                            // Saves the same pre-query time as a normal finish before passing the
                            // stop signal on to the outer catch.
                            ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_datemagasin'", RepCommon.StringSQL.FormatSQLDateTime(datereprise))), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                            throw new finexec();
                        }
                        try
                        {
                            // A new pre-query time, in case no member row comes back and this
                            // value is saved unchanged at the end.
                            datereprise = DateTime.UtcNow;
                            // Unlike the store phase, no minute is taken off, because the member
                            // number in the key already marks the exact point to resume from.
                            datedepuis = RepCommon.StringSQL.FromSQLDateTime(datemembre);

                            // A separate connection is used for the streaming read, while the
                            // lambda's other calls go through ctx.
                            using (var contextread = ctx.GetNewConnexion())
                            {
                                // The resume condition and the ORDER BY use the same key: the
                                // latest change time truncated to seconds, then the member number.
                                // This lets the pair (splio_datemembre, splio_membre) mark an
                                // exact point in the stream. Truncating to seconds makes the saved
                                // formatted value compare equal to the rows of that second.
                                // The web error counter lives across rows: it counts the failures
                                // in a row since the last member sent.
                                int nberreurweb = 0;
                                // Columns by index: 0 e-mail, 1 cached splio keys, 2 phone
                                // pattern, 3 and 4 phones, 5 the truncated change time, 6 member
                                // number, 7 to 29 the contact data read in order further down. For
                                // example, with the checkpoint at second S and member 42, all rows
                                // of S with member 42 or more come back, then every later second.
                                contextread.SQLReader(string.Format(@"SELECT m.mail, (SELECT ARRAY_ACCUM(cle) FROM cachemembre as cm WHERE cm.no_membre = m.no_membre and cm.prefix = 'splio'), COALESCE(p.regextel1, ''), m.tel1, m.tel2, date_trunc ('seconds', GREATEST(m.t_lastmaj, ad.t_lastmaj, fc.t_lastmaj, m.t_lastmodif)), m.no_membre ,  m.nom, m.prenom, p.codeiso, ma.code_magasin, ma.nom, ma.ville, COALESCE((SELECT SUM(montant) FROM bon as b WHERE b.no_membre = m.no_membre and b.date_retour is null and b.quarantaine = 0 and (b.date_validite is null or date_validite >= '{0}')), 0), m.aa1, m.mm1, m.jj1, CASE WHEN m.chef THEN '' ELSE (SELECT m1.nom || ' ' || m1.prenom FROM membre as m1 WHERE m1.no_familleclient =  m.no_familleclient and m1.chef) END, ca.vente, fc.date_create, ad.adresse1, ad.adresse2, ad.adresse3, p.codeiso, ad.code_postal, ad.ville, p.pays, (m.flag & 1) = 0, m.ident, fc.date_create, GREATEST(m.t_lastmaj, ad.t_lastmaj, fc.t_lastmaj, m.t_lastmodif)
                                FROM membre as m
                                LEFT JOIN familleclient as fc USING(no_familleclient) 
                                LEFT JOIN carte AS ca USING(no_membre)
								LEFT JOIN adresses as ad USING(no_adresses)
								LEFT JOIN pays as p USING(no_pays)
                                LEFT JOIN magasin as ma USING(no_magasin)
                                WHERE m.mail != '' and (date_trunc ('seconds', GREATEST(m.t_lastmaj, ad.t_lastmaj, fc.t_lastmaj, m.t_lastmodif)) > '{0}' or (date_trunc ('seconds', GREATEST(m.t_lastmaj, ad.t_lastmaj, fc.t_lastmaj, m.t_lastmodif)) >= '{0}' and m.no_membre >= {1}))
                                ORDER BY date_trunc ('seconds', GREATEST(m.t_lastmaj, ad.t_lastmaj, fc.t_lastmaj, m.t_lastmodif)), m.no_membre", RepCommon.StringSQL.FormatSQLDateTime(datedepuis), membre), (data) =>
                                {
                                    // Declared outside the try so the catches can log the contact
                                    // as it stood when the failure occurred.
                                    SplioUI.Contact c = null;
                                    try
                                    {
                                        // The row's position is recorded before the time check, so
                                        // when finexec is thrown the saved checkpoint points at
                                        // this unsent row.
                                        datereprise = data.DataReader.GetDateTime(5);
                                        membre = data.DataReader.GetString(6);
                                        maxexecution();
                                        var email = data.DataReader.GetString(0);
                                        // The splio keys cached for this member, that is the
                                        // e-mail addresses it was previously sent under.
                                        var emailold = (string[])data.DataReader.GetValue(1);

                                        // A row with an invalid address is logged and skipped, and
                                        // it does not reset the web error counter.
                                        if (!FormatString.IsMailForce(email))
                                        {
                                            ctx.Logs.Error("Client Email invadide " + email);
                                        }
                                        else
                                        {

                                            ctx.Logs.Info("Client " + email);

                                            string regextel = data.DataReader.GetString(2);
                                            var phone = data.DataReader.GetString(3);
                                            // tel1 is used if it matches the country's pattern,
                                            // then tel2 is tried, and if neither matches the phone
                                            // is left empty.
                                            if (phone != "")
                                            {
                                                if (!FormatString.IsPhone(phone, regextel))
                                                {

                                                    phone = data.DataReader.GetString(4);
                                                    if (!FormatString.IsPhone(phone, regextel))
                                                    {
                                                        phone = "";
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // When tel1 is empty, tel2 is tested alone against
                                                // the pattern.
                                                phone = data.DataReader.GetString(4);
                                                if (!FormatString.IsPhone(phone, regextel))
                                                {
                                                    phone = "";
                                                }
                                            }

                                            // Removes duplicate cached keys so each address is
                                            // looked up remotely only once.
                                            HashSet<string> mailprec = new HashSet<string>();



                                            if (emailold.Length > 0)
                                            {
                                                foreach (var em in emailold)
                                                {
                                                    if (!mailprec.Contains(em))
                                                    {
                                                        mailprec.Add(em);
                                                    }
                                                }
                                            }

                                            // Looks up a remote contact under every address
                                            // previously used for this member and keeps the first
                                            // one found.
                                            foreach (var m in mailprec)
                                            {
                                                var cn = splioui.GetContact(m);
                                                // Two cached addresses matching two remote contacts
                                                // means the member maps to several contacts; the row
                                                // is only warned about and skipped, with no update
                                                // and no cache change.
                                                if (c != null && cn != null)
                                                {
                                                    ctx.Logs.Warning(string.Format("Erreur client fusioné sur les adresse e-mail : {0}", RepCommon.StringSQL.GenerationIN(mailprec)));
                                                    return;
                                                }
                                                c = cn ?? c;

                                            }
                                            // With no contact found under an old address, the
                                            // current address is tried next.
                                            if (c == null)
                                            {
                                                c = splioui.GetContact(email);
                                            }



                                            if (c == null)
                                            {
                                                c = new SplioUI.Contact();
                                            }
                                            else
                                            {
                                                // Only parses the remote date; an unreadable date
                                                // throws, the general catch logs it, and the contact
                                                // is not sent.
                                                if (c.date != null)
                                                {
                                                    Convert.ToDateTime(c.date);
                                                }
                                            }

                                            c.cellphone = phone;
                                            c.email = email;

                                            // Restarts at column 6, so each increment below reads
                                            // the columns in the order listed in the query.
                                            int indexcol = 6;

                                            long no_membre = data.DataReader.GetInt64(indexcol++);
                                            // Column 7 is the surname (m.nom), column 8 the first name (m.prenom).
                                            c.lastname = data.DataReader.GetString(indexcol++);
                                            c.firstname = data.DataReader.GetString(indexcol++);

                                            c.lang = data.DataReader.GetString(indexcol++);
                                            // Existing remote fields are kept except any whose
                                            // name contains "avoirs", so the credit-note field is
                                            // always rebuilt from this row.
                                            Dictionary<string, SplioUI.fields> champs = new Dictionary<string, SplioUI.fields>();


                                            if (c.fields != null)
                                            {
                                                foreach (var fl in c.fields)
                                                {
                                                    if (!champs.ContainsKey(fl.name.ToLower()) && fl.name.ToLower().IndexOf("avoirs") < 0)
                                                    {
                                                        champs.Add(fl.name.ToLower(), fl);
                                                    }
                                                }
                                            }



                                            // The linked store is given as its code, name and town
                                            // from columns 10 to 12.
                                            AddFields(champs, "Boutique rattachée", string.Format("{0} {1} {2}", data.DataReader.GetString(indexcol++), data.DataReader.GetString(indexcol++), data.DataReader.GetString(indexcol++)));
                                            AddFields(champs, "Avoirs (polaris)", data.DataReader.GetString(indexcol++));


                                            // A birth year below 1900, including 0 for an unknown
                                            // year, is stored as 1900.
                                            var ddn_annee = data.DataReader.GetInt32(indexcol++);
                                            if (ddn_annee < 1900)
                                            {
                                                ddn_annee = 1900;
                                            }
                                            var ddn_mois = data.DataReader.GetInt32(indexcol++);
                                            var ddn_jour = data.DataReader.GetInt32(indexcol++);

                                            var ddn = "1900-01-01";
                                            // A full date is built only when both month and day
                                            // are set; a year of 0 with 5 and 12 gives 1900-05-12.
                                            if (ddn_mois > 0 && ddn_jour > 0)
                                            {
                                                try
                                                {
                                                    // An impossible date, such as day 31 of month 2,
                                                    // throws, is caught here, and the date stays
                                                    // 1900-01-01.
                                                    ddn = RepCommon.StringSQL.FormatSQLDate(new DateTime(ddn_annee, ddn_mois, ddn_jour));
                                                }
                                                catch
                                                {

                                                }
                                            }


                                            // The separate year, month and day fields are always
                                            // sent, so 0 remains 0 for an unknown month or day.
                                            AddFields(champs, "Année naissance", ddn_annee.ToString());
                                            AddFields(champs, "Mois naissance", ddn_mois.ToString());
                                            AddFields(champs, "Jour naissance", ddn_jour.ToString());


                                            // Empty for the head of a family, otherwise the name
                                            // and first name of that family's head.
                                            AddFields(champs, "Membre de", data.DataReader.GetString(indexcol++));


                                            // Loyalty points are the card sales total truncated
                                            // toward zero, so 12.9 becomes "12", and the same
                                            // value goes under both field names.
                                            var cumul = Convert.ToInt64(Math.Truncate(data.DataReader.GetDecimal(indexcol++))).ToString();

                                            AddFields(champs, "Points de fidélité", cumul);
                                            AddFields(champs, "Point de fidélité", cumul);

                                            AddFields(champs, "Date de création", data.DataReader.GetString(indexcol++));



                                            // Rue takes the first address line, while Adresse
                                            // postale joins the second and third.
                                            AddFields(champs, "Rue", data.DataReader.GetString(indexcol++));
                                            AddFields(champs, "Adresse postale", string.Format("{0} {1}", data.DataReader.GetString(indexcol++), data.DataReader.GetString(indexcol++)));

                                            AddFields(champs, "Langue", data.DataReader.GetString(indexcol++));
                                            // Same department rule as for stores: "75001" gives
                                            // "75", and any postcode of two characters or fewer
                                            // gives an empty value.
                                            string cps = data.DataReader.GetString(indexcol++).Trim();
                                            string depart = "";
                                            if (cps.Length>2)
                                            {
                                                depart = cps.Substring(0, 2);

                                            }
                                            AddFields(champs, "Code postal", cps);

                                            AddFields(champs, "Ville", data.DataReader.GetString(indexcol++));
                                            AddFields(champs, "Pays", data.DataReader.GetString(indexcol++));


                                            AddFields(champs, "Departement", depart);



                                            // Bit 0 of the member flag clear means subscribed, so
                                            // a flag of 2 gives "oui" and a flag of 3 gives "non".
                                            AddFields(champs, "Abonné à la newsletter", data.DataReader.GetBoolean(indexcol++) ? "oui" : "non");
                                            // The subscription date is always sent empty, which
                                            // clears any remote value kept in the merged fields.
                                            AddFields(champs, "Date d'abonnement à la newsletter", "");

                                            AddFields(champs, "Civilité", data.DataReader.GetString(indexcol++));

                                            AddFields(champs, "Date de naissance", ddn);
                                            AddFields(champs, "Date de creation du compte", data.DataReader.GetString(indexcol++));

                                            List<SplioUI.fields> newlistf = new List<SplioUI.fields>();

                                            newlistf.AddRange(champs.Values);

                                            c.fields = newlistf.ToArray();

                                            // The contact's list array is replaced by list "0"
                                            // alone.
                                            c.lists = new SplioUI.lists[1] { new SplioUI.lists("0") };
                                            // The returned contact replaces c, so a later failure
                                            // logs what SetContact gave back.
                                            c = splioui.SetContact(c);


                                            // The cache is rewritten when the current address is
                                            // not yet cached or more than one is cached: cached
                                            // {a, b} with current a leaves only a, while cached
                                            // {a} with current a leaves it unchanged.
                                            if (!mailprec.Contains(email) || emailold.Length > 1)
                                            {
                                                var instructionscache = new Instructions();
                                                // Deleting every splio key of the member before
                                                // inserting the current address keeps one cache row
                                                // per member.
                                                instructionscache.Add(new InstructionDeleteWithCondition("cachemembre", "no_membre = {0} and prefix = 'splio'", new Field("no_membre", no_membre)));
                                                instructionscache.Add(new InsInsertMagic("cachemembre", new Field("no_membre", no_membre), new Field("prefix", "splio"), new Field("cle", email)));
                                                // Cache changes go out as an immediate job, unlike
                                                // the checkpoint updates, which are diffusion jobs.
                                                ctx.SendToReplicateur(instructionscache, Constantes.RepPriorities.Normal, Constantes.JobTypes.Immediate);

                                            }
                                            // Only a row sent through SetContact resets the
                                            // counter, so a failure counts toward the limit only
                                            // when it follows other failures.
                                            nberreurweb = 0;
                                        }
                                    }
                                    catch (WebException er)
                                    {
                                        // A web failure is logged along with the contact as it was
                                        // built, then the code waits three seconds before the
                                        // reader moves on to the next row. The tenth failure in a row
                                        // stops the run before the member checkpoint is saved, so the
                                        // members not sent are read again by the next run.
                                        string json = "";
                                        // The contact is serialized only when it had been created
                                        // or fetched before the failure.
                                        if (c != null)
                                        {
                                            json = SerializableJSON<SplioUI.Contact>.ToJSON(c);
                                        }
                                        ctx.Logs.Error(er, "Exportation client splio : " + json);
                                        nberreurweb++;
                                        if (nberreurweb < 10)
                                        {
                                            Thread.Sleep(3000);

                                        }
                                        else
                                        {
                                            ctx.Logs.Error(er, " Exportation client splio : trop d'erreur web");

                                            // Rethrowing ends the reader, skips both checkpoint
                                            // updates below, and reaches the outer general catch,
                                            // which flags the run as an error.
                                            throw er;
                                        }
                                    }
                                    catch (finexec)
                                    {
                                        // If the stopped row's second differs from the saved one,
                                        // the member number restarts at 1. For example, with S1
                                        // saved and the stop at a row of S2, the next run reads
                                        // every member of S2 again; if the stop is still in S1,
                                        // say on member 57, it resumes at 57.
                                        if (RepCommon.StringSQL.FormatSQLDateTime(datereprise) != datemembre)
                                        {
                                            membre = "1";
                                        }
                                        // Logs the new and old checkpoint seconds side by side, so
                                        // a stop can be traced.
                                        ctx.AddLogWarning("client "+RepCommon.StringSQL.FormatSQLDateTime(datereprise));
                                        ctx.AddLogWarning("client "+datemembre);

                                        // Saved before the rethrow, because the normal
                                        // end-of-phase update is skipped when finexec leaves the
                                        // reader.
                                        ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_datemembre'", RepCommon.StringSQL.FormatSQLDateTime(datereprise))), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                                        ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_membre'", membre)), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                                        throw new finexec();
                                    }
                                    catch (Exception er)
                                    {
                                        string json = "";
                                        if (c != null)
                                        {
                                            json = SerializableJSON<SplioUI.Contact>.ToJSON(c);
                                        }
                                        ctx.Logs.Error(er, er.GetType().ToString() + " Exportation client splio : " + json);
                                    }
                                });
                            }
                            // After a full pass the time is that of the last row read, or the
                            // pre-query time when no row came back.
                            ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_datemembre'", RepCommon.StringSQL.FormatSQLDateTime(datereprise))), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                            // Member 0 with the last row's second means the next run reads every
                            // row of that second again, together with anything newer.
                            ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_membre'", "0")), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                        }
                        catch (finexec)
                        {
                            // Passes the stop signal on without running the sales phase.
                            throw new finexec();
                        }
                        // Product codes already known to exist remotely in this run, shared by
                        // every order so that each code is looked up at most once.
                        var codeexiste = new HashSet<string>();
                        try
                        {
                            // Addresses whose sales are skipped for the rest of this phase:
                            // invalid addresses and customers the remote side reported as unknown.
                            var erreurclient = new HashSet<string>();
                            datereprise = DateTime.UtcNow;
                            // As with members, no overlap is taken off, because the line number
                            // fixes the resume point.
                            datedepuis = RepCommon.StringSQL.FromSQLDateTime(datevente);
                            // Starts at 0, so the first row with a nonzero line number always
                            // opens a new order.
                            long oldno_ligvte = 0;
                            // The change time of the first row of oldno_ligvte.
                            DateTime olddatereprise = datereprise;
                            // The order still being filled; null when there is none, or when the
                            // current sale line already exists remotely and its rows are to be
                            // ignored.
                            SplioUI.Order order = null;
                            string id = null;
                            int indexcol = 2;
                            // The web error counter lives across rows: the tenth failure in a row
                            // stops the run before the sale checkpoint is saved.
                            int nberreurweb = 0;
                            // The product lines of the pending order, cleared each time the sale
                            // line changes.
                            List<SplioUI.products> listProduit = new List<SplioUI.products>();
                            using (var contextread = ctx.GetNewConnexion())
                            {
                                // Each row is one sale detail. Columns: 0 line, 1 e-mail, 2 store,
                                // 3 detail change time, 4 paid amount (the line total minus 'ea'
                                // and 'ra' payments), 5 to 7 the sums of positive tax, price and
                                // discount, 8 sale date, 9 smallest type-1 article code, 10 to 14
                                // quantity, unit price, tax, total and discount.
                                contextread.SQLReader(string.Format(@"SELECT l.no_ligvte, m.mail, ma.code_magasin, d.t_lastmodif, 
                                                         l.pvtttc - COALESCE((SELECT SUM(mr.rg) FROM modreg as mr LEFT JOIN reglement as r USING(no_reglement) WHERE mr.no_ligvte = l.no_ligvte and r.type_reg IN('ea', 'ra' )), 0),
                                                         COALESCE((SELECT SUM(tva) FROM detvte as d2 WHERE d2.no_ligvte = l.no_ligvte and d2.tva > 0), 0),
                                                         COALESCE((SELECT SUM(pvt) FROM detvte as d2 WHERE d2.no_ligvte = l.no_ligvte and d2.pvt > 0), 0), 
                                                         COALESCE((SELECT SUM(remise) FROM detvte as d2 WHERE d2.no_ligvte = l.no_ligvte and d2.remise > 0), 0), 
                                                         e.date_vte,
                                                         (SELECT min(code) FROM code LEFT JOIN critcode as cc USING(no_code) LEFT JOIN article as a ON(a.no_critmod = cc.no_critmod and a.no_libtaille = cc.no_libtaille) WHERE a.no_article = d.no_article and type = 1), d.qt_vte, d.pv, d.tva, d.pvt, d.remise
                                FROM ligvte as l
                                LEFT JOIN detvte as d USING(no_ligvte)
                                LEFT JOIN entvte AS e USING(no_entvte)
                                LEFT JOIN magasin as ma USING(no_magasin)
                                LEFT JOIN carte As ca USING(no_carte)
                                LEFT JOIN membre as m  USING(no_membre)
                                WHERE m.mail != '' and d.qt_vte > 0 and l.pvtttc > 0 and d.no_article is not null and (date_trunc ('seconds', d.t_lastmodif) > '{0}' or (date_trunc ('seconds', d.t_lastmodif) >= '{0}') and l.no_ligvte >= {1}) ORDER BY  date_trunc ('seconds', d.t_lastmodif), l.no_ligvte", RepCommon.StringSQL.FormatSQLDateTime(datedepuis), ligvte), (data) =>
                                {
                                    try
                                    {
                                        // Recorded before the time check, so a stop saves the
                                        // position of this unsent row, unless the pending order
                                        // makes the catch move it back.
                                        datereprise = data.DataReader.GetDateTime(3);
                                        ligvte = data.DataReader.GetString(0);
                                        maxexecution();
                                        // Rows for a blocked customer return before any order
                                        // handling, so they never open or close an order.
                                        if (erreurclient.Contains(data.DataReader.GetString(1)))
                                        {
                                            return;
                                        }
                                        var email = data.DataReader.GetString(1);
                                        if (!FormatString.IsMailForce(email))
                                        {
                                            ctx.Logs.Error("Vente Email invadide " + email);
                                            // Adding the address means the customer's later rows
                                            // are skipped at the check above without being logged
                                            // again.
                                            if (!erreurclient.Contains(email))
                                            {
                                                erreurclient.Add(email);
                                            }
                                            return;
                                        }
                                        ctx.Logs.Info("Vente " + email);
                                        long no_ligvte = data.DataReader.GetInt64(0);


                                        // An order is built from consecutive rows with the same
                                        // line number; a different number closes the pending order
                                        // and opens the next one.
                                        if (oldno_ligvte != no_ligvte)
                                        {

                                            if (order != null)
                                            {
                                                // A pending order with no product lines is dropped
                                                // without being sent.
                                                if (listProduit.Count > 0)
                                                {
                                                    order.products = listProduit.ToArray();
                                                    foreach (var p in listProduit)
                                                    {
                                                        // A product missing remotely is created with only
                                                        // its code before the order that refers to it is
                                                        // sent.
                                                        if (!codeexiste.Contains(p.extid))
                                                        {

                                                            var prod = splioui.GetProduct(p.extid);
                                                            if (prod == null)
                                                            {

                                                                prod = new SplioUI.Product();
                                                                prod.extid = p.extid;
                                                                splioui.SetProduct(prod);
                                                            }
                                                            codeexiste.Add(p.extid);
                                                        }
                                                    }

                                                    try
                                                    {
                                                        // A WebException here is handled on the spot, so it
                                                        // does not count toward the row error limit.
                                                        splioui.SetOrder(order, id);
                                                    }
                                                    catch (WebException er3)
                                                    {
                                                        string json = "";
                                                        if (order != null)
                                                        {
                                                            json = SerializableJSON<SplioUI.Order>.ToJSON(order);
                                                        }
                                                        ctx.Logs.Error(er3, er3.GetType().ToString() + " Exportation vente splio : " + json);
                                                        // When the remote side rejects an order because the
                                                        // customer is unknown (its answer is in the
                                                        // exception's message), that address is added to
                                                        // erreurclient. All later sales for it in this run
                                                        // are skipped at the check above.
                                                        if (er3.Message.IndexOf("customer unknown") >= 0 && !erreurclient.Contains(order.customer))
                                                        {
                                                            erreurclient.Add(order.customer);
                                                        }
                                                    }

                                                }



                                                order = null;
                                            }
                                            // A sale line already known remotely is not sent
                                            // again: order ends up null and every row of that line
                                            // returns below.
                                            var existante = splioui.GetOrder(no_ligvte.ToString());
                                            if (existante == null)
                                            {
                                                order = new SplioUI.Order();


                                                order.extid = no_ligvte.ToString();
                                                // The customer is identified by e-mail and the store
                                                // by its code.
                                                order.customer = data.DataReader.GetString(1);
                                                order.id_store = data.DataReader.GetString(2);
                                                // A null id marks a new order for SetOrder.
                                                id = null;
                                            }
                                            else
                                            {
                                                order = existante;
                                                id = order.extid;
                                                order = null;
                                            }
                                            if (order != null)
                                            {

                                                // The order columns start after nberreurweb 3, so the
                                                // pre-increments read columns 4 to 8. indexcol then
                                                // stays at 8, and every detail row reads its product
                                                // data from column 9 onward. For example, 9 is the
                                                // code, 10 the quantity and 14 the discount.
                                                indexcol = 3;


                                                Dictionary<string, SplioUI.fields> champs = new Dictionary<string, SplioUI.fields>();
                                                // Commas are replaced with dots, so a value read as
                                                // "12,50" is sent as "12.50".
                                                AddFields(champs, "Montant Payé", data.DataReader.GetString(++indexcol).Replace(',', '.'));
                                                order.tax_amount = data.DataReader.GetDecimal(++indexcol);
                                                // Taxe reads the same column as tax_amount, because
                                                // indexcol is not incremented again.
                                                AddFields(champs, "Taxe", data.DataReader.GetString(indexcol).Replace(',', '.'));
                                                AddFields(champs, "Devise", "Euros");
                                                order.total_price = data.DataReader.GetDecimal(++indexcol);
                                                // Shipping is always 0 and every order is sent as
                                                // completed, in euros.
                                                order.shipping_amount = 0;
                                                order.discount_amount = data.DataReader.GetDecimal(++indexcol);

                                                order.currency = "EUR";
                                                order.order_completed = "1";
                                                // Only the date part of the sale date is sent.
                                                order.date_order = RepCommon.StringSQL.FormatSQLDate(data.DataReader.GetDateTime(++indexcol));


                                                List<SplioUI.fields> newlistf = new List<SplioUI.fields>();

                                                newlistf.AddRange(champs.Values);

                                                order.fields = newlistf.ToArray();
                                            }


                                            // Keeps the first row of the new line, so a time-out
                                            // can roll the checkpoint back to the start of the
                                            // pending order.
                                            oldno_ligvte = no_ligvte;
                                            olddatereprise = datereprise;
                                            listProduit.Clear();

                                        }
                                        // Returns for rows of a line that already exists remotely,
                                        // whose details are not read.
                                        if (order == null)
                                        {
                                            return;
                                        }

                                        SplioUI.products ligne = new SplioUI.products();

                                        // A copy of the index is used so that every detail row
                                        // starts again from column 8.
                                        int indexp = indexcol;
                                        string code = data.DataReader.GetString(++indexp);
                                        // A row whose code is null adds no product line.
                                        if (code != null)
                                        {
                                            code = code.Trim();
                                            ligne.extid = code;
                                            ligne.quantity = data.DataReader.GetInt32(++indexp);
                                            ligne.unit_price = data.DataReader.GetDecimal(++indexp);
                                            ligne.tax_amount = data.DataReader.GetDecimal(++indexp);
                                            ligne.total_line_amount = data.DataReader.GetDecimal(++indexp);
                                            ligne.discount_amount = data.DataReader.GetDecimal(++indexp);
                                            ligne.currency = "EUR";


                                            listProduit.Add(ligne);
                                        }
                                        // A row handled without a web failure resets the counter,
                                        // which is shared with the order sending done on line
                                        // changes.
                                        nberreurweb = 0;



                                    }
                                    catch (WebException er)
                                    {
                                        string json = "";
                                        if (order != null)
                                        {
                                            json = SerializableJSON<SplioUI.Order>.ToJSON(order);
                                        }
                                        // Same handling as for members: a three-second wait before
                                        // the next row, and the tenth failure in a row stops the
                                        // phase without saving its checkpoint.
                                        ctx.Logs.Error(er, "Exportation vente splio : " + json);
                                        nberreurweb++;
                                        if (nberreurweb < 10)
                                        {
                                            Thread.Sleep(3000);

                                        }
                                        else
                                        {
                                            ctx.Logs.Error(er, " Exportation vente splio : trop d'erreur web");

                                            throw er;
                                        }
                                    }
                                    catch (finexec)
                                    {
                                        
                                        // This follows the same rule as the member checkpoint. If
                                        // the second has changed, the sale line restarts at 1. If
                                        // it has not, the current line number is kept, so a busy
                                        // second still moves forward between runs. An order still
                                        // pending is sent by no later row, so the checkpoint goes back
                                        // to its first row and the next run reads it again.
                                        if (order != null)
                                        {
                                            // Replaces the stopped row's position with the first
                                            // row of the pending order, so none of its products
                                            // are lost.
                                            datereprise = olddatereprise;
                                            ligvte = oldno_ligvte.ToString();
                                        }
                                        if (RepCommon.StringSQL.FormatSQLDateTime(datereprise) != datevente)
                                        {
                                            // Line number 1 makes the next run read every line of
                                            // the saved second again.
                                            ligvte = "1";
                                        }
                                        ctx.AddLogWarning("Vente "+RepCommon.StringSQL.FormatSQLDateTime(datereprise));
                                        ctx.AddLogWarning("Vente "+datevente);

                                        // Saved before the rethrow, because the end-of-phase
                                        // updates are skipped when finexec leaves the reader.
                                        ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_ligvte'", ligvte)), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                                        ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_datevente'", RepCommon.StringSQL.FormatSQLDateTime(datereprise))), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                                        throw new finexec();
                                    }
                                    catch (Exception er)
                                    {
                                        string json = "";
                                        if (order != null)
                                        {
                                            json = SerializableJSON<SplioUI.Order>.ToJSON(order);
                                        }
                                        ctx.Logs.Error(er, er.GetType().ToString() + " Exportation vente splio : " + json);
                                    }
                                });
                                try
                                {
                                    // This sends the final order, which no change of sale line
                                    // ever closed, after creating its missing products as for the
                                    // other orders.
                                    if (order != null)
                                    {
                                        order.products = listProduit.ToArray();
                                        foreach (var p in listProduit)
                                        {
                                            // Unlike the flush on a line change, the product
                                            // lookup and the order send here run even when
                                            // listProduit is empty.
                                            if (!codeexiste.Contains(p.extid) && splioui.GetProduct(p.extid) == null)
                                            {
                                                splioui.SetProduct(new SplioUI.Product { extid = p.extid });
                                            }
                                            codeexiste.Add(p.extid);
                                        }
                                        splioui.SetOrder(order, id);
                                    }
                                }
                                catch (Exception er2)
                                {
                                    string json = "";
                                    if (order != null)
                                    {
                                        json = SerializableJSON<SplioUI.Order>.ToJSON(order);
                                    }
                                    ctx.Logs.Error(er2, er2.GetType().ToString() + " Exportation vente splio : " + json);
                                }

                                // Saves the last row's change time, or the pre-query time when no
                                // row came back.
                                ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '{0}' WHERE data_name = 'splio_datevente'", RepCommon.StringSQL.FormatSQLDateTime(datereprise))), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                                // The line number goes back to 0, so the next run reads every line
                                // of the saved second again.
                                ctx.SendToReplicateur(new InstSQL(string.Format("UPDATE internaldatas SET data_value = '0' WHERE data_name = 'splio_ligvte'", ligvte)), Constantes.RepPriorities.Normal, Constantes.JobTypes.Diffusion);
                            }
                        }
                        catch (finexec)
                        {
                            // Passes the stop signal on to the outer catch.
                            throw new finexec();
                        }
                        // Reached only when all three phases ran to the end.
                        ctx.Logs.Info("Full splio");

                        return;
                    }
                    catch (finexec)
                    {
                        // A time-out is logged as information and the run ends without an error
                        // flag, leaving the saved checkpoints for the next run.
                        ctx.Logs.Info("Spilo time 10mm");

                        return;
                    }
                    catch (Exception er)
                    {
                        // The stop signal may arrive wrapped by the reader, so the chain of inner
                        // exceptions is searched for it. If er wraps a finexec, the loop breaks
                        // with cause.InnerException still set and no error is raised; otherwise it
                        // ends at the innermost exception, whose InnerException is null.
                        var cause = er;
                        while (cause.InnerException != null)
                        {
                            if (cause.InnerException is finexec)
                            {
                                ctx.Logs.Info("Spilo time 10mm");
                                break;
                            }
                            cause = cause.InnerException;
                        }
                        // Only a failure with no finexec anywhere in its chain is logged as an
                        // error and flags the run.
                        if (cause.InnerException == null)
                        {
                            ctx.Logs.Error(er);
                            OutArgs.IsError = true;
                        }
                        return;
                    }
                    finally
                    {
                    }
                }
                finally
                {
                    // Disposes the log opened at the start of Run, whether the run finished, timed
                    // out or failed.
                    if (logswitch != null)
                    {
                        logswitch.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Matches field names without regard to case. A new name is added as given; an existing
        /// one keeps its first spelling and only gets the new value, so "Ville" replaces the value
        /// of a remote field named "ville".
        /// </summary>
        void AddFields(Dictionary<string, SplioUI.fields> dicfds, string Cle, string Valeur)
        {
            if (!dicfds.ContainsKey(Cle.ToLower()))
            {
                SplioUI.fields fd = new SplioUI.fields();

                fd.name = Cle;
                fd.value = Valeur;
                dicfds.Add(Cle.ToLower(), fd);
            }
            else
            {
                dicfds[Cle.ToLower()].value = Valeur;
            }
        }
        /// <summary>
        /// Called at the start of each member and sale row. It throws finexec once the minutes part
        /// of the time elapsed since _Datedeb reaches 10; for example, after 10 minutes and 5
        /// seconds that part is 10 and the run stops.
        /// </summary>
        void maxexecution()
        {
            if ((DateTime.UtcNow - _Datedeb).Minutes >= 10)
            {
                throw new finexec();
            }
        }

    }
}
