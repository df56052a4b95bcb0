/*
 * Caches the settings name/value table in memory. Every row is loaded when the singleton is built,
 * and each Set writes straight through to the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace MediaPlayer.Shared.Components
{
    public sealed class Settings
    {
        private static readonly Lazy<Settings> Lazy =
            new Lazy<Settings>(() => new Settings());

        public static Settings Instance { get { return Lazy.Value; } }

        private readonly Dictionary<string, string> _data;
        private readonly LiteDb _db;
        private string _sql;

        private Settings()
        {
            _data = new Dictionary<string, string>();
            _db = LiteDb.Instance;

            using (var data = _db.Command("SELECT * FROM settings").ExecuteReader())
            {
                while (data.Read())
                {
                    _data[data[0].ToString()] = data[1].ToString();
                }
                data.Close();
            }
        }

        /// <summary>
        /// A name not yet in memory is queried once. The result, or defaultValue if no row exists,
        /// is cached but not written to the table. Later calls then ignore their own default:
        /// Get("x", "a") followed by Get("x", "b") returns "a" both times.
        /// </summary>
        public string Get(string name, string defaultValue = "")
        {
            if (_data.TryGetValue(name, out string value))
            {
                return value;
            }

            _sql = "SELECT value FROM settings WHERE name = @name LIMIT 1";
            _data[name] = _db.Command(_sql, new SQLiteParameter("@name", name)).ExecuteScalar()?.ToString() ?? defaultValue;
            return _data[name];
        }

        public void Set(string name, string value)
        {
            // Blank or whitespace names are skipped, so they are never stored.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // The in-memory value is updated before the database write.
            _data[name] = value;

            _sql = "REPLACE INTO settings (name, value) VALUES (@name, @value)";
            _db.Command(_sql, new SQLiteParameter("@name", name), new SQLiteParameter("@value", value)).ExecuteNonQuery();
        }
    }
}
