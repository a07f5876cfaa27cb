using System;
using System.Collections.Generic;
using System.Linq;

namespace RepCommon
{
    /// <summary>
    /// Codes d'erreur techniques.
    /// </summary>
    public enum CodeError : uint
    {
        SQL_READER = 0x1000001,
        /// <summary>ListCheckData a refusé la sauvegarde d'un métier.</summary>
        CONTROLE_DONNEES = 0x1000002
    }

    /// <summary>
    /// Erreur de gestion identifiée par un code, avec ses arguments.
    /// </summary>
    public class UEG_Exception : Exception
    {
        public uint Code { get; private set; }
        public object[] Arguments { get; private set; }

        public UEG_Exception(uint Code, params object[] Arguments)
            : this(null, Code, Arguments)
        {
        }

        public UEG_Exception(Exception Inner, uint Code, params object[] Arguments)
            : base(Message(Code, Arguments), Inner)
        {
            this.Code = Code;
            this.Arguments = Arguments ?? new object[0];
        }

        private static string Message(uint Code, object[] Arguments)
        {
            string texte = string.Format("0x{0:X}", Code);
            if (Arguments != null && Arguments.Length > 0)
                texte += ": " + string.Join(" ", Arguments.Select(a => Convert.ToString(a)));
            return texte;
        }
    }

    /// <summary>
    /// Erreur avec un message formaté.
    /// </summary>
    public class LException : Exception
    {
        public LException(string Format, params object[] Arguments)
            : base(Arguments != null && Arguments.Length > 0 ? string.Format(Format, Arguments) : Format)
        {
        }

        public LException(string Message, Exception Inner)
            : base(Message, Inner)
        {
        }
    }

    /// <summary>
    /// Décrit les codes qu'une méthode de contrôle (ListCheckData) peut renvoyer, une ligne « code : texte » par code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class ErreurAttribut : Attribute
    {
        public string Description { get; private set; }

        public ErreurAttribut(string Description)
        {
            this.Description = Description;
        }

        /// <summary>
        /// Texte du code donné, lu dans la description.
        /// </summary>
        public string Texte(int Code)
        {
            foreach (string ligne in Description.Split('\n'))
            {
                string[] parties = ligne.Split(new[] { ':' }, 2);
                if (parties.Length == 2 && int.TryParse(parties[0].Trim(), out int c) && c == Code)
                    return parties[1].Trim();
            }
            return null;
        }
    }
}
