/*
 * Writes a signature onto one sales-related row: a ticket line, duplicate, grand ticket, daily or
 * period grand total, or invoice. On the first pass (type still Inconnu), _WriteSql resolves magic
 * fields through the operation's shared _DicMagic, computes the signature with the Signature
 * helper for the row's key, updates the row and appends the result as a "signature" field. On a
 * pass where the type is already set, it skips the computation and writes back the signature
 * carried in the fields, using the key column for the table. Both paths end by setting the type to
 * Modifier and registering a NoReturn, so the first pass decides what every later pass replays.
 */
using logger;
using RepCommon;
using System;
using System.Collections.Generic;
using TemplateObjet.API;
using System.Xml.Serialization;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Permet de signer un ticket de vente
    /// </summary>
    public class InsSignerVente : InstructionIU
    {
        public InsSignerVente()
            : base()
        {
        }

        /// <summary>
        /// Signer une ligne vente
        /// </summary>
        /// <param name="Table">Table en vente</param>
        /// <param name="Numero">Numero unique d'identification</param>
        public InsSignerVente(string Table, MagicField Numero)
            : base(Table, new Field[] { Numero })
        {
        }

        #region Instruction

        #region Fonction transfert
        /// <summary>
        /// retourne la requette sql
        /// </summary>
        protected internal override string _SqlQuery()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

        #region Methode majeur
        /// <summary>
        /// Fonction principale de l'instruction
        /// </summary>
        protected internal override void _WriteSql(Operation Operation,
            double Version, NoReturns NoReturns)
        {
            // Called before the business context is fetched and before any SQL runs.
            _InitEnvironement(Operation);

            ContexteMetier contextemetier = GetContexteMetier(Operation);
            // Created up front but only added to NoReturns at the very end, so nothing is
            // registered if any step below throws.
            NoReturn noreturn = new NoReturn(this, Table);
            // Inconnu marks a pass where nothing is computed yet; the end of the method sets
            // Modifier, so a later pass over the same instance takes the else branch and reuses
            // the stored signature instead of recomputing it.
            if (TypeInstruction == TypeInstruction.Inconnu)
            {


                #region Caste des champs magic
                // Liste temporaire pour les retours
                List<Field> fieldsadd = new List<Field>();
                //pour tous les champs magic => les convertir en valeur
                foreach (Field f in _Fields)
                {
                    // An empty or "%nil%" value means the real number was produced earlier in the
                    // same operation and must be looked up by MagicID; any other value makes this
                    // field the source of that number.
                    if (f is MagicField)
                    {
                        uint magic = (f as MagicField).MagicID;
                        //Si c'est une chaine vide 
                        if (f.Value == "" || f.Value == "%nil%")
                        {
                            //si il existe dans le dictionnaire les valeurs magic. on le remplace par sa valeur réel
                            if (Operation._EspaceOperation._DicMagic.ContainsKey(magic))
                            {
                                // The resolved value becomes a new plain Field with the same
                                // column name; it is collected and appended after the loop rather
                                // than added to _Fields during the enumeration.
                                fieldsadd.Add(new Field(f.Champ,
                                    Operation._EspaceOperation._DicMagic[magic].Valeur));
                            }
                            else//Sinon on envoi une exception.
                            {
                                // Unresolvable magic ID: the whole instruction aborts with the
                                // table name and the ID in the error.
                                throw new UEG_Exception(0x100009D, Table,
                                    magic);
                            }
                        }
                        else
                            //Sinon on ajoute la valeur dans le dictionnaire du Operation
                            if (!Operation._EspaceOperation._DicMagic.ContainsKey(magic))
                        {
                            // Only the first value seen for a magic ID is kept; a later field with
                            // the same ID and another value does not overwrite it.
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

                // These defaults are only replaced in the grand total branches; the other tables
                // never read them.
                string codeGrandTotal = "";
                DateTime dateGrandTotal = DateTime.Now;
                string numero = "";

                // If Table matches none of the cases, no UPDATE runs and an empty "signature"
                // field is still appended.
                string signature = "";
                switch (Table)
                {
                    case "ligvte":
                        {
                            // The key goes through Convert.ToInt64 before signing, so a
                            // non-numeric number throws before any UPDATE is sent.
                            numero = _Fields.ReturnObject("no_ligvte").Value;
                            signature = Signature.GetChaineVente(contextemetier, Convert.ToInt64(numero));
                            _Execute(string.Format("UPDATE ligvte SET signature = '{0}' WHERE no_ligvte = {1}", signature, numero));
                        }
                        break;
                    case "duplicata":
                        {
                            string noDuplicata = _Fields.ReturnObject("no_duplicata").Value;

                            signature = Signature.GetChaineDuplicata(
                                                    contextemetier, Convert.ToInt64(noDuplicata));
                            _Execute(string.Format(
                                            "UPDATE duplicata SET signature " +
                                            "= '{0}' WHERE no_duplicata = " +
                                            "{1}",
                                            signature, noDuplicata));
                        }
                        break;
                    case "grandticket":
                        {
                            // Grand tickets share the no_ligvte key with ticket lines but are
                            // signed with their own chain.
                            numero = _Fields.ReturnObject("no_ligvte").Value;

                            signature = Signature.GetChaineGrandTicket(
                                                    contextemetier, Convert.ToInt64(numero));
                            _Execute(string.Format(
                                            "UPDATE grandticket SET signature " +
                                            "= '{0}' WHERE no_ligvte = " +
                                            "{1}",
                                            signature, numero));
                        }
                        break;
                    case "grandtotal":
                        {
                            // The code is read by position: characters 0–3 give the year, 4–5 the
                            // month and 6–7 the day; a code shorter than eight characters makes
                            // Substring throw.
                            codeGrandTotal = _Fields.ReturnObject("code_grandtotal").Value;
                            dateGrandTotal = new DateTime(
                                                    Convert.ToInt32(codeGrandTotal.Substring(0, 4)),
                                                    Convert.ToInt32(codeGrandTotal.Substring(4, 2)),
                                                    Convert.ToInt32(codeGrandTotal.Substring(6, 2)));

                            signature = Signature.GetChaineGrandTotalJournalier(contextemetier,
                                                dateGrandTotal,
                                                contextemetier.NUR);
                            // The WHERE key is rebuilt as yyyyMMdd followed by contextemetier.NUR
                            // rather than reusing the incoming code, so the row updated is the one
                            // for this context's NUR on that day.
                            _Execute(string.Format(
                                            "UPDATE grandtotal SET signature " +
                                            "= '{0}' WHERE code_grandtotal = " +
                                            "{1}",
                                            signature,
                                            string.Format("{0:yyyyMMdd}{1}",
                                            dateGrandTotal,
                                            contextemetier.NUR)));
                        }
                        break;
                    case "facture":
                        {
                            numero = _Fields.ReturnObject("no_facture").Value;

                            signature = Signature.GetChaineFacture(contextemetier,
                                                Convert.ToInt64(numero));
                            _Execute(string.Format(
                                            "UPDATE facture SET signature " +
                                            "= '{0}' WHERE no_facture = " +
                                            "{1}",
                                            signature, numero));
                        }
                        break;
                    case "grandtotalperiode":
                        {
                            // Only the year and month (first six characters) are used; the day is
                            // fixed to 1, and the key is rebuilt the same way as yyyyMM followed
                            // by NUR.
                            codeGrandTotal = _Fields.ReturnObject("code_grandtotalperiode").Value;
                            DateTime date = new DateTime(
                                                    Convert.ToInt32(codeGrandTotal.Substring(0, 4)),
                                                    Convert.ToInt32(codeGrandTotal.Substring(4, 2)), 1);

                            signature = Signature.GetChaineGrandTotalPeriode(contextemetier,
                                                date,
                                                contextemetier.NUR);
                            _Execute(string.Format(
                                            "UPDATE grandtotalperiode SET signature " +
                                            "= '{0}' WHERE code_grandtotalperiode = " +
                                            "{1}",
                                            signature,
                                            string.Format("{0:yyyyMM}{1}",
                                            date,
                                            contextemetier.NUR)));
                        }
                        break;
                }
                // Stored so the replay branch can read it back with ReturnObject("signature").
                _Fields.Add(new Field("signature", signature));
            }
            else
            {
                // Both stay empty for a table outside the list, and NumeroSql("") then throws
                // FormatException before any UPDATE.
                string cle = "";
                string valeur = "";
                switch (Table)
                {
                    case "ligvte":
                        cle = "no_ligvte";
                        valeur = _Fields.ReturnObject("no_ligvte").Value;
                        break;
                    case "duplicata":
                        cle = "no_duplicata";
                        valeur = _Fields.ReturnObject("no_duplicata").Value;
                        break;
                    case "grandticket":
                        cle = "no_ligvte";
                        valeur = _Fields.ReturnObject("no_ligvte").Value;
                        break;
                    case "grandtotal":
                        cle = "code_grandtotal";
                        valeur = _Fields.ReturnObject("code_grandtotal").Value;
                        break;
                    case "facture":
                        cle = "no_facture";
                        valeur = _Fields.ReturnObject("no_facture").Value;
                        break;
                    case "grandtotalperiode":
                        cle = "code_grandtotalperiode";
                        valeur = _Fields.ReturnObject("code_grandtotalperiode").Value;
                        break;
                }
                // Single quotes in the carried signature are doubled and a null signature becomes
                // an empty string; the key must pass NumeroSql, so only all-digit codes (with an
                // optional leading minus) reach the statement.
                _Execute(string.Format(
                                "UPDATE {0} SET signature " +
                                "= '{1}' WHERE {2} = " +
                                "{3}",
                                        Table, (_Fields.ReturnObject("signature").Value ?? "").Replace("'", "''"), cle,
                                        NumeroSql(valeur)));
            }

            // From here on the instance counts as typed, which switches any later pass to the
            // replay branch.
            this.TypeInstruction = TypeInstruction.Modifier;
            NoReturns.Add(noreturn);
        }

        /// <summary>
        /// Returns the trimmed value if it is an optional leading "-" followed by at least one
        /// ASCII digit and nothing else, for use unquoted in SQL: " -42 " gives "-42", while "",
        /// "-", "4.2" or null throw FormatException.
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
        #endregion
        #endregion
    }
}
