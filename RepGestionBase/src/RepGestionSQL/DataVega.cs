/*
 * Wraps an IDataReader so that reads never fail on NULL. Each value read goes through Valeur,
 * which turns DBNull into null and DateOnly into a DateTime at midnight. The typed getters then
 * return a default for null (0, "", false, '\0', DateTime.MinValue) and otherwise convert with
 * InvariantCulture, whatever the column's stored type. Members not about values pass straight to
 * the wrapped reader, and ExtDataReader offers the same rules by column name.
 */
using System;
using System.Data;
using System.Globalization;

namespace RepGestionSQL
{
    /// <summary>
    /// Lecteur tolérant : un NULL se lit 0, "" ou false, et une colonne se lit dans le type demandé.
    /// </summary>
    public class DataVega : IDataReader
    {
        private readonly IDataReader _Reader;

        public DataVega(IDataReader Reader)
        {
            _Reader = Reader;
        }

        /// <summary>
        /// Every tolerant getter and both indexers read through here.
        /// </summary>
        private object Brut(int i)
        {
            return Valeur(_Reader.GetValue(i));
        }

        /// <summary>Valeur lue en base telle que le code l'attend : NULL devient null, une date (DateOnly) un DateTime.</summary>
        public static object Valeur(object v)
        {
            // Turned into a DateTime at 00:00, so callers and GetDateTime always see a DateTime.
            if (v is DateOnly d)
                return d.ToDateTime(TimeOnly.MinValue);
            return v is DBNull ? null : v;
        }

        public string GetString(int i)
        {
            object v = Brut(i);
            // Non-string values are formatted with InvariantCulture; for example, decimal 1.5
            // gives "1.5", never "1,5".
            return v == null ? "" : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null gives 0. Convert still throws on text that is not a number or on a value out of
        /// range; for example, 70000 read through GetInt16 overflows.
        /// </summary>
        public short GetInt16(int i) { object v = Brut(i); return v == null ? (short)0 : Convert.ToInt16(v, CultureInfo.InvariantCulture); }
        public int GetInt32(int i) { object v = Brut(i); return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        public long GetInt64(int i) { object v = Brut(i); return v == null ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
        public decimal GetDecimal(int i) { object v = Brut(i); return v == null ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
        public double GetDouble(int i) { object v = Brut(i); return v == null ? 0d : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        public float GetFloat(int i) { object v = Brut(i); return v == null ? 0f : Convert.ToSingle(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null gives false. A string column must hold "True" or "False", in any case.
        /// </summary>
        public bool GetBoolean(int i) { object v = Brut(i); return v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
        public byte GetByte(int i) { object v = Brut(i); return v == null ? (byte)0 : Convert.ToByte(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Gives the first character of the string form; for example, the number 42 gives '4'. NULL
        /// or "" gives '\0'.
        /// </summary>
        public char GetChar(int i) { string v = GetString(i); return v.Length == 0 ? '\0' : v[0]; }
        public DateTime GetDateTime(int i) { object v = Brut(i); return v == null ? DateTime.MinValue : Convert.ToDateTime(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Passed straight through, with no default for NULL.
        /// </summary>
        public Guid GetGuid(int i) { return _Reader.GetGuid(i); }
        public object GetValue(int i) { return Brut(i); }

        /// <summary>
        /// Fills the array with the raw values, so DBNull and DateOnly are not converted here,
        /// unlike GetValue.
        /// </summary>
        public int GetValues(object[] values) { return _Reader.GetValues(values); }
        /// <summary>
        /// Still reports NULL, even though the getters hide it.
        /// </summary>
        public bool IsDBNull(int i) { return _Reader.IsDBNull(i); }
        public int FieldCount { get { return _Reader.FieldCount; } }
        public object this[int i] { get { return GetValue(i); } }
        /// <summary>
        /// Looks up the column by name, then reads it through the tolerant GetValue.
        /// </summary>
        public object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public string GetName(int i) { return _Reader.GetName(i); }
        public int GetOrdinal(string name) { return _Reader.GetOrdinal(name); }
        public string GetDataTypeName(int i) { return _Reader.GetDataTypeName(i); }
        public Type GetFieldType(int i) { return _Reader.GetFieldType(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return _Reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return _Reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return _Reader.GetData(i); }
        public int Depth { get { return _Reader.Depth; } }
        public bool IsClosed { get { return _Reader.IsClosed; } }
        public int RecordsAffected { get { return _Reader.RecordsAffected; } }
        public DataTable GetSchemaTable() { return _Reader.GetSchemaTable(); }
        public bool NextResult() { return _Reader.NextResult(); }
        public bool Read() { return _Reader.Read(); }
        public void Close() { _Reader.Close(); }
        public void Dispose() { _Reader.Dispose(); }
    }

    /// <summary>
    /// Ligne courante remise aux fonctions de lecture.
    /// </summary>
    public class SQLReaderResult
    {
        public IDataReader DataReader { get; private set; }

        public SQLReaderResult(IDataReader DataReader)
        {
            this.DataReader = DataReader;
        }
    }

    /// <summary>
    /// Lecture par nom de colonne, avec les règles de DataVega.
    /// </summary>
    public static class ExtDataReader
    {
        private static DataVega Vega(IDataReader Reader)
        {
            // An existing wrapper is reused; a new one shares the reader and its current row.
            return Reader as DataVega ?? new DataVega(Reader);
        }

        /// <summary>
        /// Columns are found with Reader.GetOrdinal, then read under the rules of DataVega.
        /// </summary>
        public static string GetString(IDataReader Reader, string Colonne) { return Vega(Reader).GetString(Reader.GetOrdinal(Colonne)); }
        public static int GetInt32(IDataReader Reader, string Colonne) { return Vega(Reader).GetInt32(Reader.GetOrdinal(Colonne)); }
        public static decimal GetDecimal(IDataReader Reader, string Colonne) { return Vega(Reader).GetDecimal(Reader.GetOrdinal(Colonne)); }
        public static bool GetBoolean(IDataReader Reader, string Colonne) { return Vega(Reader).GetBoolean(Reader.GetOrdinal(Colonne)); }
        public static object GetValue(IDataReader Reader, string Colonne) { return Vega(Reader).GetValue(Reader.GetOrdinal(Colonne)); }

        /// <summary>Une date NULL se lit DateTime.MinValue.</summary>
        public static DateTime? GetDateTime(IDataReader Reader, string Colonne) { return Vega(Reader).GetDateTime(Reader.GetOrdinal(Colonne)); }

        /// <summary>
        /// Returns the first listed column whose string is not empty; NULL and "" are skipped, but
        /// a blank " " counts. For example, with a NULL and b "x", columns (a, b) give "x"; gives
        /// "" when none qualify or no column is given.
        /// </summary>
        public static string GetFirstNonEmpty(IDataReader Reader, params string[] Colonnes)
        {
            foreach (string c in Colonnes)
            {
                string v = GetString(Reader, c);
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return "";
        }
    }
}
