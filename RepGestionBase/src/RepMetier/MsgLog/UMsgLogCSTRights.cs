using System.Text;
using logger;

namespace RepMetier.MsgLog
{
    /// <summary>
    /// Message de journal construit par GenerationString (les classes dérivées ajoutent leur texte après celui de la base) ;
    /// ToString rend le texte, InsertLog l'écrit dans le journal.
    /// </summary>
    public abstract class UMsgLogCSTRights
    {
        private readonly ULog _Logs;
        protected StringBuilder _Log = new StringBuilder();

        protected UMsgLogCSTRights(ULog Logs)
        {
            _Logs = Logs;
        }

        protected virtual void GenerationString()
        {
        }

        public void InsertLog()
        {
            _Logs.Info(ToString());
        }

        public override string ToString()
        {
            _Log = new StringBuilder();
            GenerationString();
            return _Log.ToString();
        }
    }
}
