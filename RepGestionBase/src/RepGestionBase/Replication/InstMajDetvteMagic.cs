/*
 * Integrates one detvte sale line into stock. After magic fields are resolved against the
 * operation's _DicMagic, a loop runs any queued child instructions and then re-reads the line
 * joined to its sale, shop, barcode, article and model. The reader callback picks one outcome:
 * mark the line RFS, move it to a correction sub-family, create the missing article and read
 * again, stop on a null criterion, or build the article qvt/qvs update and the detvte update with
 * its pamp. Setting sortir to false is how the callback asks for another pass after queuing a
 * child. Warnings gathered on the way are logged with the model's description. The article update
 * then runs before the detvte update.
 */
using logger;
using RepCommon;
using LoadResources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Serialization;
using TemplateObjet.API;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    public class InstMajDetvteMagic : InstructionIU
    {
        /// <summary>
        /// Kept out of serialization; when set, Actif and with a non-empty sub-family, unknown
        /// barcodes are moved to that sub-family instead of being left as they are.
        /// </summary>
        [NonSerialized()]
        [XmlIgnore()]
        public StructureCorrection _StructureCorrection;

        public InstMajDetvteMagic()
            : base()
        {
        }

        /// <summary>
        /// Constructeur permettant de changer le PA de la ligne vente
        /// </summary>
        /// <param name="No_Interne">No_Interne de la ligne vente en question</param>
        public InstMajDetvteMagic(long No_Interne)
            : base("detvte", new Field[] { new Field("no_detvte", No_Interne) })
        {
        }

        /// <summary>
        /// Constructeur interface magic
        /// </summary>
        /// <param name="Numero"></param>
        public InstMajDetvteMagic(MagicField Numero)
            :base("detvte", new Field[] { Numero })
        {

        }

        #region Instruction

        #region Fonction transfert
        /// <summary>
        /// Retourne la requette SQL
        /// </summary>
        /// <returns>SQL Requete</returns>
        protected internal override string _SqlQuery()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

        #region Fonction principale
        /// <summary>
        /// Fonction principale d'écriture SQL logique
        /// </summary>
        /// <param name="Operation">Opération réseau</param>
        /// <param name="Version">Version correcte</param>
        protected internal override void _WriteSql(Operation Operation,
            double Version, NoReturns NoReturns)
        {
            // Runs before the business context is fetched and before the key change below.
            _InitEnvironement(Operation);

            //Avoir le context métier
            ContexteMetier contextemetier = GetContexteMetier(Operation);
            NoReturn noreturn = new NoReturn(this, Table);
            // Done before the magic fields are read, so the loop below sees the fields after the
            // key change.
            _ChangeNumeroKey();

            #region Caste des champs magic
            // Liste temporaire pour les retours
            List<Field> fieldsadd = new List<Field>();
            //pour tous les champs magic => les convertir en valeur
            foreach (Field f in _Fields)
            {
                // Empty or "%nil%" means the value must come from _DicMagic; any other value is
                // recorded there for later instructions, first value wins.
                if (f is MagicField)
                {
                    uint magic = (f as MagicField).MagicID;
                    //Si c'est une chaine vide 
                    if (f.Value == "" || f.Value == "%nil%")
                    {
                        //si il existe dans le dictionnaire les valeurs magic. on le remplace par sa valeur réel
                        if (Operation._EspaceOperation._DicMagic.ContainsKey(magic))
                        {
                            // Added after the loop as a plain Field with the same column name, not
                            // during the enumeration.
                            fieldsadd.Add(new Field(f.Champ,
                                Operation._EspaceOperation._DicMagic[magic].Valeur));
                        }
                        else//Sinon on envoi une exception.
                        {
                            // No known value for this magic ID: the instruction aborts with the
                            // table and the ID.
                            throw new UEG_Exception(0x100009D, Table,
                                magic);
                        }
                    }
                    else
                        //Sinon on ajoute la valeur dans le dictionnaire du Operation
                        if (!Operation._EspaceOperation._DicMagic.ContainsKey(magic))
                    {
                        Operation._EspaceOperation._DicMagic.Add(magic,
                            new NoReturns.IDRetour(magic, f.Value, true));
                    }
                }
            }
            //Ajout dans le dictionnaire des sous liste magic
            foreach (Field f in fieldsadd)
            {
                _Fields.Add(f);
            }
            #endregion

            // Validated as an optional minus plus digits, since it is placed straight into the
            // queries below.
            string noDetvte = NumeroSql(_Fields.ValeurChamp("no_detvte"));

            // Read once before the loop; it only matters when the barcode is unknown and no
            // sub-family correction applies.
            bool annulation = (bool)contextemetier.SQLReader(string.Format("SELECT annulation FROM ligvte LEFT JOIN detvte USING(no_ligvte) WHERE no_detvte = {0}", noDetvte));

            #region Initialisation localVar
            List<string> warningModele = new List<string>();
            string CommandArticle = "";
            string CommandDetVte = "";
            string no_critmod = "";

            // Column positions used by the callback: 0 code, 1 resolved no_article, 2 no_critmod,
            // 3 no_libtaille, 4–8 shop, 9 sale date, 10 till, 11 debit, 12 maj, 13 qty, 14 pv, 15
            // pvt, 16 stock, 17 qvt, 18 qvs, 19 pamp, 20 size label, 21 model flag, 22–23 the
            // line's own article and critmod. {1} adds the ConditionCode clause to the barcode
            // join.
            string Command = string.Format(
                "SELECT DISTINCT d.code, a.no_article, cc.no_critmod, cc.no_libtaille, " +
                    "ma.no_magasin, ma.code_magasin, ma.nom, ma.ville, ma.t_nomsociete, " +
                    "e.date_vte, e.caisse, l.n_debit, d.maj, d.qt_vte, d.pv, d.pvt, a.stock, " +
                    "a.qvt, a.qvs, a.pamp, lt.libelle, m.flag, d.no_article, d.no_critmod\r\n" +
                "FROM detvte AS d \r\n" +
                    "LEFT JOIN ligvte AS l USING(no_ligvte) \r\n" +
                    "LEFT JOIN entvte AS e USING(no_entvte) \r\n" +
                    "LEFT JOIN magasin AS ma USING(no_magasin) \r\n" +
                    "FULL JOIN code AS co ON(co.code = d.code AND {1}) \r\n" +
                    "LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) \r\n" +
                    "LEFT JOIN libtaille AS lt ON(cc.no_libtaille = lt.no_libtaille) \r\n" +
                    "LEFT JOIN article as a ON (cc.no_libtaille = a.no_libtaille and " +
                    "cc.no_critmod = a.no_critmod and a.no_magasin = ma.no_magasin)\r\n" +
                    "LEFT JOIN critmod as c ON(c.no_critmod = cc.no_critmod)\r\n" +
                    "LEFT JOIN modele as m ON(c.no_modele = m.no_modele)\r\n\r\n" +
                "WHERE d.no_detvte = '{0}'",
                noDetvte, ConditionCode.RetourWhereArticle("co"));
            #endregion

            #region Lecture
            // sortir starts true; the callback sets it false to request another pass. faites
            // counts children already run, so each queued child runs exactly once across passes,
            // before the re-read that depends on it.
            bool sortir = true;
            int faites = 0;
            do
            {
                //instruction du modèle fils
                if (Instructions.Count > 0)
                    for (; faites < Instructions.Count; faites++)
                        Instructions[faites]._WriteSql(Operation, Version, NoReturns);

                try
                {
                    contextemetier.SQLReader(Command,
                        data =>
                        {
                            IDataReader read = data.DataReader;

                            #region Vente RFS
                            //Si pas de informations d'articles : c'est une vente qui ne fait pas la sortie article
                            if (read.IsDBNull(0))
                            {
                                CommandDetVte = string.Format(
                                    "UPDATE detvte SET maj = '{0}' WHERE no_detvte = '{1}'",
                                    TypeMaj.RFS, noDetvte);

                                contextemetier.Logs.Debug("Vente RFS : {0}"
                                    , _Fields.ValeurChamp("no_detvte"));

                                sortir = true;
                                return;
                            }
                            #endregion
                            #region Correction Sous Famille
                            //Si pas d'information sur le code : pas d'article, pas de critmod
                            if (read.IsDBNull(1))
                            {
                                // Neither article nor critmod/size could be resolved from the
                                // barcode, so the code is treated as unknown.
                                if (read.IsDBNull(2) || read.IsDBNull(3))
                                {
                                    contextemetier.Logs.Warning(
                                        "{0}: Le code [{1}] est inexistant."
                                        , InfoJournee(read)
                                        , FormatString.FormatageCodeBarre(read.GetString(0)));

                                    if (_StructureCorrection != null && _StructureCorrection.Actif && _StructureCorrection.No_Sous_Famille!="")
                                    {

                                        contextemetier.Logs.Warning("{0}: Modification en vente sous-famille pour analyse. (le ticket ne change pas)",InfoJournee(read));
                                        // Clears the barcode and sets the sub-family through a
                                        // child instruction; returning with sortir false makes the
                                        // loop run it and read the line again.
                                        Instructions.Add(new InsUpdateMagic("detvte", 
                                            new Field[]{new Field("code", "%nil%"),new Field("no_sous_famille", _StructureCorrection.No_Sous_Famille)}
                                            , _Fields.ValeurChamp("no_detvte"))
                                            .NewIdReplicateur());
                                        sortir = false;
                                        return;
                                    }
                                    
                                    // Without a correction the loop stops; a cancelled sale gets
                                    // maj BonAPrepare, otherwise no detvte update is built.
                                    sortir = true;
                                    if (annulation)
                                        CommandDetVte = string.Format(
                                        "UPDATE detvte SET maj = '{0}' WHERE no_detvte = '{1}'",
                                            TypeMaj.BonAPrepare, noDetvte);
                                    return;
                                }
                            }
                            #endregion

                            #region Correctionde Article
                            // Barcode known (critmod and size present) but no article in this
                            // shop: the article is created through a child instruction and the
                            // line is read again so it can resolve.
                            if(read.IsDBNull(1))
                            {
                                //Le code n'existe pas dans la base
                                contextemetier.Logs.Warning(
                                "{1} : Le code[{0}] est inexistant dans ce magasin. " +
                                "article est automatiquement créer"
                                , FormatString.FormatageCodeBarre(read.GetString(0)), InfoJournee(read));

                                //je creer l'article dans le magasin pour créer les soldes
                                sortir = false;
                                Instructions.Add(new InstArticle(read.GetString(2),
                                    read.GetString(4), read.GetString(3)).NewIdReplicateur());

                                return;
                            }
                            #endregion
                            #region Article Aucun critère de mod
                            // An article exists but critmod is null: an error is logged and the
                            // loop stops without any stock update.
                            if (read.IsDBNull(2))
                            {
                                contextemetier.Logs.Error("{0} : " +
                                "Erreur sur le numéro de critmod null (0x1000034). " +
                                "Contacter votre revendeur"
                                , InfoJournee(read));
                                sortir = true;
                                return;
                            }
                            #endregion


                            #region Maj du stock
                            // A line already at maj RFS gets no update command in this pass.
                            if (read.GetInt32(12) != TypeMaj.RFS)
                            {
                                sortir = true;

                                //Avoir le nom pour l'info et le nocritmod pour la correction.
                                string NomArt = "";

                                int Flag_Modele = read.GetInt32(21);
                                NomArt = read.GetString(20);

                                no_critmod = read.GetString(2);
                                int Qte_VTE = read.GetInt32(13);
                                decimal PV = read.GetDecimal(14);
                                decimal PVT = read.GetDecimal(15);
                                int Stock = read.GetInt32(16);
                                int QVT = read.GetInt32(17);
                                int QVS = read.GetInt32(18);
                                decimal PAMP = read.GetDecimal(19);

                                string No_Article = read.GetString(1);

                                string No_Mag = read.GetString(4);

                                string ComplementART = "";
                                bool VenteSoldee = false;

                                #region Correction SERIE et Stock
                                // For a Serie model (low four flag bits) whose stock is below the
                                // sold quantity, the shortfall goes into qlv and Stock is raised
                                // to the quantity. Example: sold 5, stock 2 adds qlv + 3 and sets
                                // Stock to 5, so no negative-stock warning follows.
                                if ((Flag_Modele & 0xf) == (int)ArticleType.Serie
                                    && Qte_VTE > 0 && Stock < Qte_VTE)
                                {
                                    if (Qte_VTE - Stock > 0)
                                        ComplementART = string.Format(", qlv = qlv + '{0}'",
                                                    Qte_VTE - Stock);
                                    Stock = Qte_VTE;
                                }
                                #endregion

                                #region Déterminer la maj de stock
                                // A line counts as sold at a discount when |pv × qty| exceeds
                                // |pvt|. Example: pv 10, qty 2, pvt 20 only adds qvt; with pvt 15,
                                // 20 > 15 also adds qvs.
                                if (Math.Abs(PV * Qte_VTE) <= Math.Abs(PVT))
                                {
                                    CommandArticle = string.Format(
                                                "UPDATE article SET qvt = qvt + '{0}'{2} WHERE no_article = '{1}'",
                                                Qte_VTE,No_Article, ComplementART);
                                    VenteSoldee = false;
                                }
                                else
                                {
                                    CommandArticle = string.Format(
                                                "UPDATE article SET qvt = qvt + '{0}'{2}, qvs = qvs + '{0}' WHERE no_article = '{1}'",
                                                Qte_VTE,No_Article, ComplementART);
                                    VenteSoldee = true;
                                }
                                #endregion

                                #region Instruction Update detvte
                                // Marks the line Integree with the article's current pamp and
                                // records the article and critmod resolved from the barcode in
                                // place of the line's own.
                                CommandDetVte = string.Format(
                                        "UPDATE detvte SET pamp = '{0}', maj = '{1}', " +
                                            "no_article = {3}, no_critmod = {4}"+
                                        " WHERE no_detvte = '{2}'",
                                    StringSQL.FormatSQLDecimal(PAMP),
                                        TypeMaj.Integree,
                                        noDetvte,
                                        No_Article,no_critmod);

                                #endregion

                                // Warns when the barcode resolves to an article other than the one
                                // stored on the line.
                                if (!read.IsDBNull(22) && No_Article != read.GetString(22))
                                {
                                    // The message keeps a literal {0} slot, which the model
                                    // description fills when the warnings are logged after the
                                    // loop.
                                    warningModele.Add(LoadPack.StringFormat(
                                       "{3} : la vente du modèle ({0} de la taille {1} [{2}]) ne correspond pas à l'article d'origine",
                                       "{0}",
                                       NomArt.ToUpper(), FormatString.FormatageCodeBarre(read.GetString(0)),
                                       InfoJournee(read)));
                                }
                                if (!read.IsDBNull(23) && no_critmod != read.GetString(23))
                                {
                                    warningModele.Add(LoadPack.StringFormat(
                                       "{3} : la vente du modèle ({0} de la taille {1} [{2}]) ne correspond pas dans le critère d'origine",
                                       "{0}",
                                       NomArt.ToUpper(), FormatString.FormatageCodeBarre(read.GetString(0)),
                                       InfoJournee(read)));
                                }

				#region Rajout Alerte Stock Négatif et Vente <0 (Donnees invalides si sa se situe dans le journal du pda ou le bon a preparer)
                                // Sale: warns with stock minus quantity. Example: stock 1, sold 3
                                // reports -2.
                                if (Qte_VTE > 0)
                                {
                                    //Alerte Stock Négatif
                                    if (Stock < Qte_VTE)
                                    {
                                        warningModele.Add(LoadPack.StringFormat(
                                           "{4} : Le stock du modèle ({0} de la taille {1} [{3}]) est négatif <b>({2})</b>",
                                           "{0}", NomArt.ToUpper(), (Stock - Qte_VTE), FormatString.FormatageCodeBarre(read.GetString(0)),
                                           InfoJournee(read)));
                                    }
                                }
                                else if (Qte_VTE <= 0)
                                {
                                    //Alerte retour qui dépasse les ventes totales
                                    if (QVT < Math.Abs(Qte_VTE))
                                    {
                                        warningModele.Add(LoadPack.StringFormat(
                                       "{4} : Les ventes du modèle ({0} de la taille {1} [{3}]) sont négatives <b>({2})</b>",
                                       "{0}", NomArt.ToUpper(), (QVT + Qte_VTE), FormatString.FormatageCodeBarre(read.GetString(0)),
                                       InfoJournee(read)));
                                    }
                                    // For a return at a discount, the same check is made against
                                    // the discounted sales qvs.
                                    if (VenteSoldee)//Si soldé
                                    {
                                        //Alerte retour soldés qui dépasse en quantité soldés
                                        if (QVS < Math.Abs(Qte_VTE))
                                        {
                                            warningModele.Add(LoadPack.StringFormat(
                                           "{4} : Les ventes soldées du modèle ({0} de la taille {1} [{3}]) sont négatives <b>({2})</b>",
                                           "{0}", NomArt.ToUpper(), (QVS + Qte_VTE), FormatString.FormatageCodeBarre(read.GetString(0)),
                                           InfoJournee(read)));
                                        }
                                    }
                                }
                                #endregion

                            }
                            #endregion
                        });
                }
                catch (Exception exp)
                {
                    // Any failure in a pass, including one thrown inside the callback or by a
                    // child instruction, is rewrapped with the main query text.
                    throw new UEG_Exception(exp, 0x1000033, Command);
                }

            } while (!sortir);
            // Warnings are only logged when an article was resolved, since no_critmod is set only
            // on the stock update path.
            if (no_critmod != "" && warningModele.Count > 0)
            {
                try
                {
                    // Command is reused so that the catch below reports this description query.
                    Command = string.Format(
                        "SELECT m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle " +
                        "FROM critmod AS c LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) " +
                        "LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = c.no_niveau1) " +
                        "LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = c.no_niveau2) " +
                        "LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = c.no_niveau3) " +
                        "LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = c.no_niveau4) " +
                        "WHERE c.no_critmod = {0} ", no_critmod);

                    contextemetier.SQLReader(Command,
                        data =>
                        {
                            IDataReader read = data.DataReader;

                            //Pour chaque instruction de warning : les afficher
                            foreach (string str in warningModele)
                            {
                                // Each stored warning is formatted with the bold model code and
                                // the four level labels, filling the {0} slot left earlier.
                                contextemetier.Logs.Warning(str,
                        FormatString.SansChaineVide("<b>" + FormatString.Style(read.GetString(0).Trim()) +
                        "</b>", FormatString.Style(read.GetString(1)),
                        FormatString.Style(read.GetString(2)), FormatString.Style(read.GetString(3)),
                        FormatString.Style(read.GetString(4))));
                            }
                        });
                }
                catch (Exception exp)
                {
                    throw new UEG_Exception(exp, 0x1000033, Command);
                }
            }

            #region Execute command le plus aboutit
            // The stock update runs before the detvte update; either is skipped if no command was
            // built, so RFS and BonAPrepare lines only get the detvte update.
            if (CommandArticle.Length > 0)
                //Excecuter les modifications de stock
                _Execute(CommandArticle);
            if (CommandDetVte.Length > 0)
                //Excecuter les modification de maj
                _Execute(CommandDetVte);
            #endregion

            #endregion
            // The NoReturn created at the start is only registered once both updates have run.
            this.TypeInstruction = TypeInstruction.Modifier;
            NoReturns.Add(noreturn);
        }
        #endregion

        /// <summary>
        /// Returns the trimmed value when it is an optional leading "-" followed by at least one
        /// ASCII digit only; otherwise, including for null, throws FormatException.
        /// </summary>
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

        /// <summary>
        /// Reads columns 5–11 of the main query, so it is only valid on a row from that reader.
        /// </summary>
        string InfoJournee(IDataReader read)
        {
            // 13/12/2010 Mag Caisse 362 Debit 236321
            return LoadPack.StringFormat(
                "{0:d} {1} caisse {2} débit {3}", read.GetDateTime(9),
                ProcedureFormatage.PMagasin(_Operation._Environment.UserParams,null,read.GetInt32(5),
                read.GetString(6), read.GetString(7), read.GetString(8)), read.GetInt32(10),
                ProcedureFormatage.PCode(_Operation._Environment.UserParams,null,read.GetInt64(11)));
        }

        /// <summary>
        /// Correction settings: Actif defaults to true, and an empty No_Sous_Famille leaves the
        /// correction off.
        /// </summary>
        public class StructureCorrection
        {
            public string No_Sous_Famille = "";
            public bool Actif = true;
        }
        #endregion
    }
}
