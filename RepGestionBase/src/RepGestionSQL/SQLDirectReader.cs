/*
 * Runs one SQL query on a connection opened from the pool and hands the reader, wrapped in
 * DataVega, to the DatasTraitment subscribers in a single call. The connection, command and reader
 * are disposed as soon as the handlers return, so a handler must finish reading before it returns.
 */
using Npgsql;
using RepGestionBase;

namespace RepGestionSQL
{
    public delegate void DatasTraitmentHandler(SQLDirectReader Reader, SQLReaderResult Result);

    /// <summary>
    /// Lecture directe sur sa propre connexion : DatasTraitment reçoit le lecteur une fois et le parcourt lui-même.
    /// </summary>
    public class SQLDirectReader
    {
        private readonly NpgsqlDataSource _Pool;
        private readonly string _Sql;
        private Progression _Progression;

        public event DatasTraitmentHandler DatasTraitment;

        public SQLDirectReader(NpgsqlDataSource Pool, string Sql)
        {
            _Pool = Pool;
            _Sql = Sql;
        }

        public void CancelCheck()
        {
            _Progression?.CancelCheck();
        }

        public void Execute(Progression Progression)
        {
            // Kept so that CancelCheck, called by a handler while it reads, reaches this run's
            // progression; before any Execute, CancelCheck does nothing.
            _Progression = Progression;
            using (NpgsqlConnection connexion = _Pool.OpenConnection())
            using (NpgsqlCommand cmd = new NpgsqlCommand(_Sql, connexion))
            using (DataVega reader = new DataVega(cmd.ExecuteReader()))
                DatasTraitment?.Invoke(this, new SQLReaderResult(reader));
        }
    }
}
