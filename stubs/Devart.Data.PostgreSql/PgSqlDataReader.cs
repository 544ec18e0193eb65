// Stand-in for Devart's dotConnect for PostgreSQL reader (outside code that can't be had here).
// Like Devart's default FetchAll, every row is read when the query runs, so readers can be
// nested on one connection and left open; NULL comes back as DBNull.Value. Dispose is there as on
// Devart's reader, with nothing to release here.
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Devart.Data.PostgreSql
{
    public class PgSqlDataReader : IDisposable
    {
        private readonly List<object[]> rows = new List<object[]>();
        private readonly Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private int position = -1;

        public PgSqlDataReader(DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                if (!columns.ContainsKey(reader.GetName(i)))
                    columns.Add(reader.GetName(i), i);
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
        }

        public bool Read()
        {
            if (position < rows.Count)
                position++;
            return position < rows.Count;
        }

        public object this[string name]
        {
            get
            {
                if (position < 0 || position >= rows.Count)
                    throw new InvalidOperationException("No current row.");
                int index;
                if (!columns.TryGetValue(name, out index))
                    throw new IndexOutOfRangeException(name);
                return rows[position][index];
            }
        }

        public void Dispose() { }
    }
}
