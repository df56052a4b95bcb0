/*
 * Holds the single SQLite connection that Lists, MediaLogger, Settings and TrueFalse all reach
 * through Command. Each Command call goes through Connection, which reuses an open connection or
 * else opens the file. Opening sets the password, checks integrity, copies a good file to a .bak
 * backup and creates the tables the other components read. If opening or the integrity check
 * fails, RecoverDb replaces the file with the backup and tries once more; a failure during that
 * retry throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.SQLite;

namespace MediaPlayer.Shared.Components
{
    public sealed class LiteDb
    {
        private static readonly Lazy<LiteDb> Lazy =
            new Lazy<LiteDb>(() => new LiteDb());

        public static LiteDb Instance { get { return Lazy.Value; } }

        private static readonly string DatabaseName = Defaults.MediaPlayerDb;
        /// <summary>
        /// Used for an existing file, which is expected to carry the password. A newly created file
        /// has none yet, so it is opened with _connectionDataNew.
        /// </summary>
        private readonly string _connectionData = $"Data Source={ DatabaseName };Version=3;Password='{ Defaults.MediaPlayerDbPassword }';";
        private readonly string _connectionDataNew = $"Data Source={ DatabaseName };Version=3;";

        private SQLiteConnection _dbConnection;
        private SQLiteCommand _command;
        private string _sql;
        /// <summary>
        /// True only while RecoverDb's own call to Connection runs, so a failure inside that call
        /// throws instead of starting recovery again.
        /// </summary>
        private bool _isRecovering;

        private LiteDb()
        {
           
        }

        private SQLiteConnection Connection()
        {
            // if we already have a db connected and working, lets return 
            if (_dbConnection != null && _dbConnection.State != ConnectionState.Closed && _dbConnection.State != ConnectionState.Broken)
            {
                return _dbConnection;
            }

            var isNew = false;
            // A missing file is created empty and marked as new. That selects the connection
            // string without a password and skips the backup copy below.
            if (!File.Exists(DatabaseName))
            {
                SQLiteConnection.CreateFile(DatabaseName);
                isNew = true;
            }

            try
            {
                _dbConnection = new SQLiteConnection(isNew ? _connectionDataNew : _connectionData);
                _dbConnection.Open();
                // On a new file this sets the password for the first time; on an existing one it
                // sets the same password again.
                _dbConnection.ChangePassword(Defaults.MediaPlayerDbPassword);
            }
            catch (Exception)
            {
                // Second attempt: open without a password and set one, for a file that exists but
                // was never given one. A first connection that opened is closed, so it does not
                // keep the file.
                _dbConnection?.Dispose();
                try
                {
                    _dbConnection = new SQLiteConnection(_connectionDataNew);
                    _dbConnection.Open();
                    _dbConnection.ChangePassword(Defaults.MediaPlayerDbPassword);
                }
                catch (Exception)
                {
                    return RecoverDb();
                }
            }

            // integrity_check must return exactly the single value "ok". Anything else, including
            // a null result, sends the file to recovery.
            if (CheckIntegrity())
            {
                if (!isNew)
                {
                    // Only a file that opened and passed the check is copied over the .bak, so the
                    // backup holds the last good state. This happens once per newly opened
                    // connection, not once per command.
                    File.Copy(DatabaseName, DatabaseName + ".bak", true);
                }
            }
            else
            {
                return RecoverDb();
            }

            // Every statement here uses IF NOT EXISTS, so running them on each new connection does
            // nothing harmful. It also adds any missing tables to a restored or newly created
            // file.
            _sql = @"CREATE TABLE IF NOT EXISTS settings (name VARCHAR(100) PRIMARY KEY, value VARCHAR(500) NOT NULL);";
            _command = new SQLiteCommand(_sql, _dbConnection);
            _command.ExecuteNonQuery();

            // With UNIQUE ON CONFLICT REPLACE, inserting an existing (type, path) replaces the old
            // row. The new row takes the default time, which is the current timestamp.
            _sql = @"CREATE TABLE IF NOT EXISTS medialogger (type VARCHAR(50), path VARCHAR(250), time DATETIME DEFAULT CURRENT_TIMESTAMP, UNIQUE (type, path) ON CONFLICT REPLACE);";
            _sql += @"CREATE INDEX IF NOT EXISTS medialogger_type ON medialogger (type);";
            _sql += @"CREATE INDEX IF NOT EXISTS medialogger_time ON medialogger (time);";
            _command = new SQLiteCommand(_sql, _dbConnection);
            _command.ExecuteNonQuery();

            _sql = @"CREATE TABLE IF NOT EXISTS lists (item VARCHAR(500), type VARCHAR(25), playlist VARCHAR(50), playlist_type VARCHAR(25), UNIQUE (item, type, playlist, playlist_type) ON CONFLICT REPLACE);";
            _sql += @"CREATE INDEX IF NOT EXISTS lists_item ON lists (item);";
            _sql += @"CREATE INDEX IF NOT EXISTS lists_type ON lists (type);";
            _sql += @"CREATE INDEX IF NOT EXISTS lists_playlist ON lists (playlist);";
            _sql += @"CREATE INDEX IF NOT EXISTS lists_playlist_type ON lists (playlist_type);";
            _command = new SQLiteCommand(_sql, _dbConnection);
            _command.ExecuteNonQuery();
            
            _sql = @"CREATE TABLE IF NOT EXISTS truefalse (name VARCHAR(100) PRIMARY KEY, value VARCHAR(5) NOT NULL);";
            _command = new SQLiteCommand(_sql, _dbConnection);
            _command.ExecuteNonQuery();

            return _dbConnection;
        }

        private bool CheckIntegrity()
        {
            _sql = @"PRAGMA integrity_check;";
            _command = new SQLiteCommand(_sql, _dbConnection);
            var result = _command.ExecuteScalar();
            return result?.ToString() == "ok";
        }

        /// <summary>
        /// Closes the connection, clears the pools and runs the GC so the file handle is released
        /// before the delete. It then restores from .bak and reconnects through Connection(). When
        /// that reconnect fails too, the file and its backup can't be used, so an SQLiteException
        /// is thrown rather than recovering again without end.
        /// </summary>
        private SQLiteConnection RecoverDb()
        {
            _dbConnection?.Close();
            _dbConnection?.Dispose();
            _dbConnection = null;
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // This check comes after the close, so even on a failing second pass the broken
            // connection is released before the exception is thrown.
            if (_isRecovering)
            {
                throw new SQLiteException("The database can't be opened or restored from its backup.");
            }

            try
            {
                // A failed delete is ignored. The copy below then overwrites the file if it can.
                File.Delete(DatabaseName);
            }
            catch (Exception)
            {
                // ignore
            }

            // Reached only when the delete failed and no backup exists. An empty .bak is made, and
            // the next step copies it over the file.
            if (File.Exists(DatabaseName) && !File.Exists(DatabaseName + ".bak"))
            {
                try
                {
                    File.Create(DatabaseName + ".bak").Dispose();
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            // If there is no backup, the deleted database stays gone and the retry through
            // Connection creates a fresh empty one.
            if (File.Exists(DatabaseName + ".bak"))
            {
                try
                {
                    File.Copy(DatabaseName + ".bak", DatabaseName, true);
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            _isRecovering = true;
            try
            {
                return Connection();
            }
            finally
            {
                // Reset in finally so that a later, separate failure can go through recovery
                // again.
                _isRecovering = false;
            }
        }

        public SQLiteCommand Command(string sql)
        {
            // Connection runs on every call, so a command issued after the previous connection
            // closed reopens, rechecks and backs up the file.
            return new SQLiteCommand(sql, Connection());
        }

        public SQLiteCommand Command(string sql, params SQLiteParameter[] parameters)
        {
            var command = Command(sql);
            // The parameters are attached to a command that is already bound to the current
            // connection.
            command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
