// Stand-in for ltnet, the libtorrent wrapper, which no registry here serves. It reads .torrent
// metainfo and keeps each torrent's priorities, deadlines and limits, but has no peers and no
// network: a piece counts as had when its bytes are present in the files under the save
// folder, whoever put them there. A magnet link's metadata never arrives. The README names it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ltnet
{
    public class file_storage
    {
        internal readonly List<string> Paths = new List<string>();
        internal readonly List<long> Sizes = new List<long>();
        internal readonly List<long> Offsets = new List<long>();

        internal void add_file(string path, long size)
        {
            Offsets.Add(Offsets.Count == 0 ? 0 : Offsets.Last() + Sizes.Last());
            Paths.Add(path);
            Sizes.Add(size);
        }

        public int num_files() => Paths.Count;
        public long file_offset(int index) => Offsets[index];
        public long file_size(int index) => Sizes[index];
        public long total_size() => Sizes.Sum();
    }

    public class torrent_info
    {
        private readonly string _name;
        private readonly int _pieceLength;
        private readonly int _numPieces;
        private readonly file_storage _files = new file_storage();

        /// <summary>
        /// Reads the bencoded metainfo of a .torrent file; throws when it is not one.
        /// </summary>
        public torrent_info(string fileName)
        {
            var position = 0;
            var root = (Dictionary<string, object>)Bencode.Read(File.ReadAllBytes(fileName), ref position);
            var info = (Dictionary<string, object>)root["info"];

            _name = Bencode.Text(info["name"]);
            _pieceLength = (int)(long)info["piece length"];
            _numPieces = ((byte[])info["pieces"]).Length / 20;

            if (info.TryGetValue("files", out var files))
            {
                foreach (Dictionary<string, object> file in (List<object>)files)
                {
                    var parts = ((List<object>)file["path"]).Select(Bencode.Text);
                    _files.add_file(Path.Combine(new[] { _name }.Concat(parts).ToArray()), (long)file["length"]);
                }
            }
            else
            {
                _files.add_file(_name, (long)info["length"]);
            }
        }

        /// <summary>
        /// Names come as the wrapper gives them: the UTF-8 bytes read in the system code page.
        /// </summary>
        public string name() => Bencode.AsSystemCodePage(_name);
        public int piece_length() => _pieceLength;
        public int num_pieces() => _numPieces;
        public int num_files() => _files.num_files();
        public string file_at(int index) => Bencode.AsSystemCodePage(_files.Paths[index]);
        public file_storage file_storage() => _files;
        internal string file_path(int index) => _files.Paths[index];
    }

    public class torrent_status
    {
        public float progress { get; internal set; }
        public bool is_finished { get; internal set; }
        public bool is_seeding { get; internal set; }
        public int download_rate { get; internal set; }
        public int upload_rate { get; internal set; }
        public int num_peers { get; internal set; }
        public int num_seeds { get; internal set; }
    }

    public class torrent_handle
    {
        private const int DefaultPriority = 4;
        private readonly torrent_info _info;
        private readonly int[] _filePriorities;
        private readonly Dictionary<int, int> _pieceDeadlines = new Dictionary<int, int>();

        internal torrent_handle(torrent_info info, string savePath, string magnetUri = null)
        {
            _info = info;
            save_path = savePath;
            MagnetUri = magnetUri;
            _filePriorities = Enumerable.Repeat(DefaultPriority, info?.num_files() ?? 0).ToArray();
        }

        public string save_path { get; }
        internal string MagnetUri { get; }

        /// <summary>
        /// Null while the metadata is missing, which for a magnet link is always here.
        /// </summary>
        public torrent_info torrent_file() => _info;

        public void file_priority(int index, int priority) => _filePriorities[index] = priority;
        public int file_priority(int index) => _filePriorities[index];

        /// <summary>
        /// The highest priority of the files that share the piece.
        /// </summary>
        public int piece_priority(int index) => FilesOfPiece(index).Select(x => _filePriorities[x.file]).DefaultIfEmpty(0).Max();

        public void set_piece_deadline(int index, int deadline) => _pieceDeadlines[index] = deadline;
        public void clear_piece_deadlines() => _pieceDeadlines.Clear();
        public IReadOnlyDictionary<int, int> piece_deadlines() => _pieceDeadlines;

        private int _downloadLimit;
        private int _uploadLimit;
        public void set_download_limit(int limit) => _downloadLimit = limit;
        public void set_upload_limit(int limit) => _uploadLimit = limit;
        public int download_limit() => _downloadLimit;
        public int upload_limit() => _uploadLimit;

        /// <summary>
        /// True when every file that the piece spans is on disk and long enough to hold the
        /// piece's part of it.
        /// </summary>
        public bool have_piece(int index)
        {
            if (_info == null || index < 0 || index >= _info.num_pieces()) return false;

            foreach (var (file, end) in FilesOfPiece(index))
            {
                var fileInfo = new FileInfo(Path.Combine(save_path, _info.file_path(file)));
                if (!fileInfo.Exists || fileInfo.Length < end) return false;
            }

            return true;
        }

        public torrent_status status()
        {
            if (_info == null) return new torrent_status();

            var had = Enumerable.Range(0, _info.num_pieces()).Where(have_piece).ToList();
            var wanted = Enumerable.Range(0, _info.num_pieces()).Where(x => piece_priority(x) > 0);

            return new torrent_status
            {
                progress = _info.num_pieces() == 0 ? 0 : (float)had.Count / _info.num_pieces(),
                is_finished = wanted.All(had.Contains),
                is_seeding = had.Count == _info.num_pieces()
            };
        }

        /// <summary>
        /// The files that the piece spans, each with the end of the piece's bytes in that file.
        /// </summary>
        private IEnumerable<(int file, long end)> FilesOfPiece(int index)
        {
            var files = _info.file_storage();
            var pieceStart = (long)index * _info.piece_length();
            var pieceEnd = Math.Min(pieceStart + _info.piece_length(), files.total_size());

            for (var i = 0; i < files.num_files(); i++)
            {
                var fileStart = files.file_offset(i);
                var fileEnd = fileStart + files.file_size(i);
                if (fileEnd <= pieceStart || fileStart >= pieceEnd) continue;

                yield return (i, Math.Min(fileEnd, pieceEnd) - fileStart);
            }
        }
    }

    public class session
    {
        private readonly List<torrent_handle> _torrents = new List<torrent_handle>();

        /// <summary>
        /// Adding a torrent that is already in the session returns its handle.
        /// </summary>
        public torrent_handle add_torrent(torrent_info info, string savePath)
        {
            lock (_torrents)
            {
                var handle = _torrents.Find(x => x.torrent_file()?.name() == info.name() && x.save_path == savePath);
                if (handle != null) return handle;

                handle = new torrent_handle(info, savePath);
                _torrents.Add(handle);
                return handle;
            }
        }

        /// <summary>
        /// Adds a magnet link; its metadata would come from peers, so here it never does.
        /// </summary>
        public torrent_handle add_torrent(string magnetUri, string savePath)
        {
            if (magnetUri == null || !magnetUri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not a magnet link", nameof(magnetUri));

            lock (_torrents)
            {
                var handle = new torrent_handle(null, savePath, magnetUri);
                _torrents.Add(handle);
                return handle;
            }
        }

        public void remove_torrent(torrent_handle handle, int options)
        {
            lock (_torrents) _torrents.Remove(handle);
        }

        public IEnumerable<torrent_handle> get_torrents()
        {
            lock (_torrents) return _torrents.ToArray();
        }
    }

    /// <summary>
    /// The bencoding of .torrent files: integers, byte strings, lists and dictionaries.
    /// </summary>
    internal static class Bencode
    {
        public static object Read(byte[] data, ref int position)
        {
            switch ((char)data[position])
            {
                case 'i':
                    var end = Array.IndexOf(data, (byte)'e', position);
                    var number = long.Parse(Encoding.ASCII.GetString(data, position + 1, end - position - 1));
                    position = end + 1;
                    return number;
                case 'l':
                    position++;
                    var list = new List<object>();
                    while (data[position] != 'e') list.Add(Read(data, ref position));
                    position++;
                    return list;
                case 'd':
                    position++;
                    var dictionary = new Dictionary<string, object>();
                    while (data[position] != 'e')
                    {
                        var key = Text(Read(data, ref position));
                        dictionary[key] = Read(data, ref position);
                    }
                    position++;
                    return dictionary;
                default:
                    var colon = Array.IndexOf(data, (byte)':', position);
                    var length = int.Parse(Encoding.ASCII.GetString(data, position, colon - position));
                    var bytes = new byte[length];
                    Array.Copy(data, colon + 1, bytes, 0, length);
                    position = colon + 1 + length;
                    return bytes;
            }
        }

        public static string Text(object value) => Encoding.UTF8.GetString((byte[])value);

        public static string AsSystemCodePage(string text) => Encoding.Default.GetString(Encoding.UTF8.GetBytes(text));
    }
}
