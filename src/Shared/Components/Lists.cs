/*
 * Keeps an in-memory copy of which rows exist in the lists table so membership checks need no
 * query. Each row is stored as two hashes: one over item, type, playlist and playlist_type, and a
 * "global" one that leaves out the playlist. SetEntry and the removals write to the table and
 * update the matching set. GetEntries queries the table and caches each result until the next
 * write. RefreshData reloads both sets from the table and raises DataChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace MediaPlayer.Shared.Components
{
    public sealed class Lists
    {
        private static readonly Lazy<Lists> Lazy =
            new Lazy<Lists>(() => new Lists());

        public static Lists Instance { get { return Lazy.Value; } }

        /// <summary>
        /// Hashes of item+type+playlist+playlist_type for rows of the lists table. Only true is
        /// ever stored, so the dictionary works as a hash set.
        /// </summary>
        private Dictionary<string, bool> _data;
        /// <summary>
        /// The same idea with the playlist left out, so one key covers an item in every playlist of
        /// that type. Example: "a.mp4", "video", "fav", "user" gives a full key from
        /// "a.mp4videofavuser" and a global key from "a.mp4videouser".
        /// </summary>
        private Dictionary<string, bool> _dataGlobal;
        /// <summary>
        /// GetEntries results, keyed by a hash of the query text and its parameter values. Every
        /// write replaces it with an empty dictionary.
        /// </summary>
        private Dictionary<string, List<string>> _cache;
        
        private LiteDb _db;
        private string _sql;

        public event EventHandler<DataChangedEventArgs> DataChanged;

        Lists()
        {
            _data = new Dictionary<string, bool>();
            _dataGlobal = new Dictionary<string, bool>();
            _cache = new Dictionary<string, List<string>>();
            _db = LiteDb.Instance;
            // The first use of Instance therefore opens the database through LiteDb and loads the
            // whole lists table.
            RefreshData();
        }

        public void RefreshData()
        {
            using (var data = _db.Command("SELECT item, type, playlist, playlist_type FROM lists").ExecuteReader())
            {
                // The sets are cleared only after ExecuteReader has succeeded, so a query that
                // throws leaves the old contents in place.
                _data.Clear();
                _dataGlobal.Clear();
                while (data.Read())
                {
                    // The four columns are joined with no separator, the same string the overloads
                    // below build from their arguments, so hashes from either source compare
                    // equal.
                    var hash = Formatters.StringToHash($"{ data[0] }{ data[1] }{ data[2] }{ data[3] }");
                    _data[hash] = true;
                    hash = Formatters.StringToHash($"{ data[0] }{ data[1] }{ data[3] }");
                    _dataGlobal[hash] = true;
                }
                data.Close();
            }

            OnDataChanged();
        }

        public bool CheckEntry(string key)
        {
            // key must already be a Formatters.StringToHash result over the joined fields, not a
            // raw field value.
            return _data.TryGetValue(key, out bool val) && val;
        }

        public bool CheckEntry(string item, string type, string playlist, string playlistType)
        {
            var hash = Formatters.StringToHash(item + type + playlist + playlistType);
            return CheckEntry(hash);
        }

        public bool CheckEntryGlobal(string key)
        {
            return _dataGlobal.TryGetValue(key, out bool val) && val;
        }

        public bool CheckEntryGlobal(string item, string type, string playlistType)
        {
            var hash = Formatters.StringToHash(item + type + playlistType);
            return CheckEntryGlobal(hash);
        }

        public void SetEntry(string item, string type, string playlist, string playlistType)
        {
            // REPLACE, together with the table's UNIQUE ON CONFLICT REPLACE clause, means setting
            // an entry that already exists still leaves a single row.
            var hash = Formatters.StringToHash(item + type + playlist + playlistType);
            _data[hash] = true;
            hash = Formatters.StringToHash(item + type + playlistType);
            _dataGlobal[hash] = true;

            _sql = "REPLACE INTO lists (item, type, playlist, playlist_type) VALUES (@item, @type, @playlist, @playlistType)";
            _db.Command(_sql,
                new SQLiteParameter("@item", item),
                new SQLiteParameter("@type", type),
                new SQLiteParameter("@playlist", playlist),
                new SQLiteParameter("@playlistType", playlistType)).ExecuteNonQuery();

            // Any cached GetEntries result may now be out of date, so the whole cache is dropped
            // rather than patched.
            _cache = new Dictionary<string, List<string>>();
        }

        public void RemoveEntry(string item, string type, string playlist, string playlistType)
        {
            _sql = "DELETE FROM lists WHERE item = @item AND type = @type AND playlist = @playlist AND playlist_type = @playlistType";
            _db.Command(_sql,
                new SQLiteParameter("@item", item),
                new SQLiteParameter("@type", type),
                new SQLiteParameter("@playlist", playlist),
                new SQLiteParameter("@playlistType", playlistType)).ExecuteNonQuery();

            var hash = Formatters.StringToHash(item + type + playlist + playlistType);
            _data.Remove(hash);

            _cache = new Dictionary<string, List<string>>();
        }

        public void RemoveEntryGlobal(string item, string type, string playlistType)
        {
            _sql = "DELETE FROM lists WHERE item = @item AND type = @type AND playlist_type = @playlistType";
            _db.Command(_sql,
                new SQLiteParameter("@item", item),
                new SQLiteParameter("@type", type),
                new SQLiteParameter("@playlistType", playlistType)).ExecuteNonQuery();

            var hash = Formatters.StringToHash(item + type + playlistType);
            _dataGlobal.Remove(hash);

            _cache = new Dictionary<string, List<string>>();
        }

        public List<string> GetEntries(Dictionary<string, string> filter)
        {
            // Both type and playlist_type are required. Without either, a new empty list is
            // returned with no query and nothing cached.
            if (!filter.ContainsKey("type") || !filter.ContainsKey("playlist_type"))
            {
                return new List<string>();
            }

            var parameters = new List<SQLiteParameter>
            {
                new SQLiteParameter("@type", filter["type"]),
                new SQLiteParameter("@playlistType", filter["playlist_type"])
            };
            
            _sql = "SELECT item FROM lists WHERE type = @type AND playlist_type = @playlistType";
            // With a playlist key the lookup narrows to one playlist. Without it, every playlist
            // matching type and playlist_type is searched, and an item held by several playlists
            // appears once per playlist.
            if (filter.ContainsKey("playlist"))
            {
                _sql = "SELECT item FROM lists WHERE type = @type AND playlist = @playlist AND playlist_type = @playlistType";
                parameters.Add(new SQLiteParameter("@playlist", filter["playlist"]));
            }

            // The cache key covers the final SQL and the parameter values in order. Example: type
            // "video" and playlist_type "user" hash the two-filter SQL plus "\nvideo\nuser", so
            // the two query shapes never share an entry.
            var sqlHash = Formatters.StringToHash(_sql + "\n" + string.Join("\n", parameters.Select(p => p.Value)));
            if (_cache != null && _cache.TryGetValue(sqlHash, out List<string> cache))
            {
                // A cache hit returns the stored list instance itself, so every caller that hits
                // the same key gets the same list.
                return cache;
            }

            using (var data = _db.Command(_sql, parameters.ToArray()).ExecuteReader())
            {
                var resultList = new List<string>();
                while (data.Read())
                {
                    resultList.Add(data[0].ToString());
                }
                data.Close();

                if (_cache != null)
                {
                    _cache[sqlHash] = resultList;
                }

                return resultList;
            }
        }

        public void OnDataChanged()
        {
            DataChanged?.Invoke(this, new DataChangedEventArgs());
        }
    }

    public class DataChangedEventArgs : EventArgs
    {

    }
}
