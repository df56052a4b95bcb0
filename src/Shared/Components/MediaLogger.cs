/*
 * Keeps a per-type history of paths in the medialogger table, newest first by time. Add records or
 * refreshes a path, then trims that type's older rows. Get reads the latest paths for one or more
 * types, GetPrevious reads a single path a given number of steps back, and Clear removes every row
 * of a type. All access goes through LiteDb.Command.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace MediaPlayer.Shared.Components
{
    public sealed class MediaLogger
    {
        private static readonly Lazy<MediaLogger> Lazy =
            new Lazy<MediaLogger>(() => new MediaLogger());

        public static MediaLogger Instance { get { return Lazy.Value; } }

        private readonly LiteDb _db;
        private string _sql;

        MediaLogger()
        {
            _db = LiteDb.Instance;
        }

        public void Add(string type, string path)
        {
            // The table is unique on (type, path) with ON CONFLICT REPLACE. Adding a path that is
            // already there therefore deletes the old row and inserts one stamped with the current
            // time, moving it to the top.
            _sql = "REPLACE INTO medialogger (type, path) VALUES (@type, @path)";
            using (var command = _db.Command(_sql, new SQLiteParameter("@type", type), new SQLiteParameter("@path", path)))
            {
                command.ExecuteNonQuery();
            }

            // Deletes rows of this type ranked 101st and later by time, at most 10 per call.
            // Example: with 103 rows, ranks 101 to 103 are deleted, leaving 100.
            _sql = "DELETE FROM medialogger WHERE _rowid_ IN (SELECT _rowid_ FROM medialogger WHERE type = @type ORDER BY time DESC LIMIT 10 OFFSET 100)";
            using (var command = _db.Command(_sql, new SQLiteParameter("@type", type)))
            {
                command.ExecuteNonQuery();
            }
        }

        public List<string> Get(string type, int limit = 10)
        {
            var resultList = new List<string>();
            // Reuses the two-column query and keeps only the path, so type accepts the same " || "
            // syntax.
            foreach (var item in Get(type, true, limit))
            {
                resultList.Add(item[1]);
            }

            return resultList;
        }

        public List<string[]> Get(string type, bool full, int limit = 10)
        {
            var resultList = new List<string[]>();
            var parameters = new List<SQLiteParameter>();
            // TypeToSql fills parameters while building the WHERE text. The only value written
            // into the SQL is limit, which is an int.
            _sql = $"SELECT type, path FROM medialogger WHERE { TypeToSql(type, parameters) } ORDER BY time DESC LIMIT { limit }";

            using (var data = _db.Command(_sql, parameters.ToArray()).ExecuteReader())
            {
                while (data.Read())
                {
                    resultList.Add(new[] { data[0].ToString(), data[1].ToString() });
                }
                data.Close();
            }

            return resultList;
        }

        public string GetPrevious(string type, int offset = 1)
        {
            // offset 1 skips the newest row and returns the one before it; 0 returns the newest.
            // With fewer than offset+1 rows there is no result, and null is returned.
            _sql = $"SELECT path FROM medialogger WHERE type = @type ORDER BY time DESC LIMIT 1 OFFSET { offset }";
            using (var command = _db.Command(_sql, new SQLiteParameter("@type", type)))
            {
                return command.ExecuteScalar()?.ToString();
            }
        }

        public void Clear(string type)
        {
            _sql = "DELETE FROM medialogger WHERE type = @type";
            using (var command = _db.Command(_sql, new SQLiteParameter("@type", type)))
            {
                command.ExecuteNonQuery();
            }
        }

        private string TypeToSql(string type, List<SQLiteParameter> parameters)
        {
            // Example: "video || audio" becomes "type LIKE @type0 OR type LIKE @type1". Because
            // the match uses LIKE, % and _ in a name act as wildcards.
            var types = type.Split(new[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
            var typesQuery = new List<string>();
            foreach (var typeName in types)
            {
                // Each name is numbered by the count of clauses built so far, keeping parameter
                // names unique and in step with the SQL.
                var parameterName = "@type" + typesQuery.Count;
                typesQuery.Add($"type LIKE { parameterName }");
                parameters.Add(new SQLiteParameter(parameterName, typeName));
            }

            return string.Join(" OR ", typesQuery.ToArray());
        }
    }
}
