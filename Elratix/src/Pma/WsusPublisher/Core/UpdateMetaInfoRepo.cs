using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

using NLog;

using Elratix.Pma.WsusPublisher.IO;

namespace Elratix.Pma.WsusPublisher.Core;

internal class UpdateMetaInfoRepo : IDisposable 
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private const string DbFileName = "update-meta.db";

    private SQLiteConnection _dbConnection;
    /// <summary>
    /// Set by PrepareDb; each command is built on first use, and only those actually created are
    /// disposed.
    /// </summary>
    private Lazy<SQLiteCommand> _insertCommand;
    private Lazy<SQLiteCommand> _selectAllCommand;
    private Lazy<SQLiteCommand> _ausProductIdByUpdateIdCommand;

    public UpdateMetaInfoRepo(string workingDirectory) 
    {
        var dbFilePath = Path.Combine(workingDirectory, DbFileName);
        _dbConnection = PrepareDb(dbFilePath);
        // A freshly created file reports user_version 0, so the repo starts New; any version of 1
        // or more counts as Initialized.
        State = GetRepoVersion(_dbConnection) < 1 ? UpdateMetaInfoRepoState.New : UpdateMetaInfoRepoState.Initialized;
        Logger.Debug("Update meta info db opened @'{0}'", dbFilePath);
    }

    public UpdateMetaInfoRepoState State { get; private set; }

    /// <summary>
    /// Rows use INSERT OR REPLACE, so an existing product id is overwritten. The version, and with
    /// it the state, is set only after the commit. If an insert throws, the transaction is disposed
    /// without committing, the inserts are rolled back, and the repo stays New.
    /// </summary>
    public void Initialize(IDictionary<string, Tuple<Guid, int, byte[]>> publishedUpdatesInfo) 
    {
        CheckNotDisposed();
        if (State == UpdateMetaInfoRepoState.Initialized) 
        {
            throw new InvalidOperationException("Already initialized");
        }
        Transaction(_dbConnection, () => 
        {
            foreach (var ausProdInfo in publishedUpdatesInfo) 
            {
                DoInsert(ausProdInfo.Key, ausProdInfo.Value.Item1, ausProdInfo.Value.Item2, ausProdInfo.Value.Item3);
            }
        });
        SetRepoVersion(_dbConnection, 1);
    }

    public void Insert(string ausProductId, Guid packageId, int packageVersion, byte[] ausProductMeta) 
    {
        CheckNotDisposed();
        if (State != UpdateMetaInfoRepoState.Initialized)
        {
            throw new InvalidOperationException("Not initialized");
        }
        DoInsert(ausProductId, packageId, packageVersion, ausProductMeta);
    }

    /// <summary>
    /// Unlike Insert, this has no state or disposal check, which lets Initialize call it while the
    /// repo is still New.
    /// </summary>
    public void DoInsert(string ausProductId, Guid packageId, int packageVersion, byte[] ausProductMeta) 
    {
        var command = _insertCommand.Value;
        command.Parameters[0].Value = ausProductId;
        // Stored in braced "B" form, e.g. {xxxxxxxx-xxxx-...}; the lookup formats its id the same
        // way so the text comparison matches.
        command.Parameters[1].Value = packageId.ToString("B");
        command.Parameters[2].Value = packageVersion;
        command.Parameters[3].Value = ausProductMeta;
        command.ExecuteNonQuery();
    }

    public string AusProductIdByUpdateId(Guid id, int revision) 
    {
        CheckNotDisposed();
        if (State != UpdateMetaInfoRepoState.Initialized)
        {
            throw new InvalidOperationException("Not initialized");
        }
        var command = _ausProductIdByUpdateIdCommand.Value;
        command.Parameters[0].Value = id.ToString("B");
        command.Parameters[1].Value = revision;
        // ExecuteScalar yields null when no row matches, so an unknown id and revision pair
        // returns null.
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Iterator method: the checks run only when enumeration begins, and the reader stays open
    /// until the enumeration completes or is disposed.
    /// </summary>
    public IEnumerable<KeyValuePair<string, Tuple<Guid, int, byte[]>>> ReadAll() 
    {
        CheckNotDisposed();
        if (State != UpdateMetaInfoRepoState.Initialized)
        {
            throw new InvalidOperationException("Not initialized");
        }
        using (var reader = _selectAllCommand.Value.ExecuteReader()) 
        {
            while (reader.Read()) 
            {
                var ausProductId = reader[0].ToString();
                var updateId = Guid.Parse(reader[1].ToString());
                var updateRevision = int.Parse(reader[2].ToString());
                // GetBytes with a null buffer returns the blob's total length, which sizes the
                // array that the next call fills.
                var meta = new byte[reader.GetBytes(3, 0, null, 0, 0)];
                reader.GetBytes(3, 0, meta, 0, meta.Length);
                yield return new KeyValuePair<string, Tuple<Guid, int, byte[]>>(ausProductId, Tuple.Create(updateId, updateRevision, meta));
            }
        }
    }

    /// <summary>
    /// If the action throws, Commit is skipped and disposing the transaction rolls it back.
    /// </summary>
    private static void Transaction(SQLiteConnection connection, Action a) 
    {
        using (var transaction = connection.BeginTransaction()) 
        {
            a();
            transaction.Commit();
        }
    }

    private static int GetRepoVersion(SQLiteConnection connection) 
    {
        using (var command = connection.CreateCommand()) 
        {
            command.CommandText = "pragma user_version;";
            var value = 0;
            if (!int.TryParse(command.ExecuteScalar().ToString(), out value))
            {
                throw new InvalidOperationException("Unable to get repo version");
            }
            return value;
        }
    }

    /// <summary>
    /// Also moves State to Initialized, so callers must invoke this only after the data is
    /// committed.
    /// </summary>
    private void SetRepoVersion(SQLiteConnection connection, int version) 
    {
        if (version < 1)
        {
            throw new ArgumentException("value less then 1", "version");
        }
        using (var command = connection.CreateCommand()) 
        {
            command.CommandText = $"pragma user_version = {version};";
            command.ExecuteNonQuery();
        }
        State = UpdateMetaInfoRepoState.Initialized;
    }

    private SQLiteConnection PrepareDb(string dbFilePath) 
    {
        // BinaryGUID=False makes the provider keep Guid values as text; here they are passed as
        // strings in any case.
        var connectionString = $"Data Source={dbFilePath};Version=3;BinaryGUID=False;";
        var conn = new SQLiteConnection(connectionString);
        conn.Open();
        using (var command = conn.CreateCommand()) 
        {
            // PackageId, the product id, is the primary key, so each product id has at most one
            // row.
            command.CommandText = @"CREATE TABLE IF NOT EXISTS PackageId2UpdateId ( PackageId TEXT PRIMARY KEY NOT NULL, UpdateId TEXT NOT NULL, UpdateRevision INT NOT NULL, Meta BLOB NOT NULL );";
            command.ExecuteNonQuery();
        }
        // The factories capture conn, so each command is bound to this connection when it is first
        // used.
        _insertCommand = new Lazy<SQLiteCommand>(() => 
        {
            var command = conn.CreateCommand();
            command.CommandText = @"INSERT OR REPLACE INTO PackageId2UpdateId VALUES (?, ?, ?, ?);";
            command.Parameters.Add(new SQLiteParameter(DbType.String));
            command.Parameters.Add(new SQLiteParameter(DbType.String));
            command.Parameters.Add(new SQLiteParameter(DbType.Int32));
            command.Parameters.Add(new SQLiteParameter(DbType.Binary));
            return command;
        });

        _selectAllCommand = new Lazy<SQLiteCommand>(() => 
        {
            var command = conn.CreateCommand();
            command.CommandText = @"SELECT PackageId, UpdateId, UpdateRevision, Meta FROM PackageId2UpdateId;";
            return command;
        });

        _ausProductIdByUpdateIdCommand = new Lazy<SQLiteCommand>(() => 
        {
            var command = conn.CreateCommand();
            command.CommandText = @"SELECT PackageId FROM PackageId2UpdateId WHERE UpdateId = ? AND UpdateRevision = ?;";
            command.Parameters.Add(new SQLiteParameter(DbType.String));
            command.Parameters.Add(new SQLiteParameter(DbType.Int32));
            return command;
        });
        
        return conn;
    }

    public void Dispose() 
    {
        // Repeated calls do nothing because the connection field is cleared on the first call.
        if (!Disposed) 
        {
            DisposeLazy(ref _insertCommand);
            DisposeLazy(ref _selectAllCommand);
            DisposeLazy(ref _ausProductIdByUpdateIdCommand);
            _dbConnection.Dispose();
            _dbConnection = null;
        }
    }

    public bool Disposed => _dbConnection == null;

    private void CheckNotDisposed() 
    {
        if (Disposed) 
        {
            throw new ObjectDisposedException("UpdateMetaInfoRepo");
        }
    }

    /// <summary>
    /// Disposes the value only if it was created, then clears the reference so the Lazy is not
    /// reused.
    /// </summary>
    private static void DisposeLazy<T> (ref Lazy<T> l) where T: IDisposable
    {
        if (l.IsValueCreated)
        {
            l.Value.Dispose();
        }
        l = null;
    }
}
