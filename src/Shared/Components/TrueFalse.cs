/*
 * Keeps named boolean flags in memory. They are loaded from the truefalse table when the singleton
 * is built and written through on each Set. Values are stored as the text "true" or "false".
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace MediaPlayer.Shared.Components
{
    public sealed class TrueFalse
    {
        private static readonly Lazy<TrueFalse> Lazy =
            new Lazy<TrueFalse>(() => new TrueFalse());

        public static TrueFalse Instance { get { return Lazy.Value; } }

        private readonly Dictionary<string, bool> _data;
        private readonly LiteDb _db;
        private string _sql;

        private TrueFalse()
        {
            _data = new Dictionary<string, bool>();
            _db = LiteDb.Instance;

            using (var data = _db.Command("SELECT * FROM truefalse").ExecuteReader())
            {
                while (data.Read())
                {
                    // Convert.ToBoolean accepts "true" and "false" in any case, which matches what
                    // Set writes. Any other stored text throws a FormatException and stops
                    // construction.
                    _data[data[0].ToString()] = Convert.ToBoolean(data[1].ToString());
                }
                data.Close();
            }
        }

        public bool Get(string name, bool defaultValue)
        {
            // An unknown name returns defaultValue without caching it, unlike Settings.Get.
            return _data.TryGetValue(name, out var value) ? value : defaultValue;
        }

        public void Set(string name, bool value)
        {
            // Blank or whitespace names are skipped, so they are never stored.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            _data[name] = value;

            _sql = "REPLACE INTO truefalse (name, value) VALUES (@name, @value)";
            // bool.ToString gives "True" or "False". Lowering it keeps the stored text in the form
            // the constructor reads back.
            _db.Command(_sql, new SQLiteParameter("@name", name), new SQLiteParameter("@value", value.ToString().ToLower())).ExecuteNonQuery();
        }
    }
}
