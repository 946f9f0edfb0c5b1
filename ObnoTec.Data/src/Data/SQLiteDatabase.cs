namespace ObnoTec.Data;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ObnoTec.Helpers;
using DatabaseEncryptionAnalyzer = ObnoTec.Helpers.DatabaseEncryptionAnalyzer;

/// <summary>
/// Thin wrapper around SQLite connections that maps objects to database tables.
/// </summary>
public class SQLiteDatabase : IDisposable
{
    private SQLiteConnection? connection; // Legacy connection for RC4 encrypted files
    private Microsoft.Data.Sqlite.SqliteConnection? modernConnection; // Modern connection for SQLCipher and unencrypted files

    public static bool LogCommands { get; set; }

    public bool UseModernConnection { get; private set; } // Determines which connection type to use
    public bool UsesLegacyConnection { get; private set; }
    public DatabaseEncryptionAnalyzer.EncryptionType EncryptionType { get; private set; }

    private static readonly Dictionary<Type, Func<object, object>> toDbConverters = new();
    private static readonly Dictionary<Type, Func<object, object>> fromDbConverters = new();
    private static readonly HashSet<Type> stringTypes = new() { typeof(string) };
    private static readonly HashSet<Type> integerTypes = new()
    {
        typeof(sbyte), typeof(short), typeof(int), typeof(long),
        typeof(byte), typeof(ushort), typeof(uint), typeof(ulong),
        typeof(bool), typeof(TimeSpan), typeof(DateTime)
    };
    private static readonly HashSet<Type> realTypes = new() { typeof(float), typeof(double), typeof(decimal) };

    public static void AddStringType(Type type) => stringTypes.Add(type);
    public static void AddIntegerType(Type type) => integerTypes.Add(type);

    public static void RegisterConverter<T>(Func<object, object> toDb, Func<object, object> fromDb)
    {
        toDbConverters.Add(typeof(T), toDb);
        fromDbConverters.Add(typeof(T), fromDb);
    }

    static SQLiteDatabase()
    {
        RegisterConverter<object>(
            x => x,
            x => x);
        RegisterConverter<byte[]>(
            x => x,
            x => x);
        RegisterConverter<byte>(
            x => x,
            x => Convert.ToByte(x));
        RegisterConverter<short>(
            x => x,
            x => Convert.ToInt16(x));
        RegisterConverter<ushort>(
            x => x,
            x => Convert.ToUInt16(x));
        RegisterConverter<int>(
            x => x,
            x => Convert.ToInt32(x));
        RegisterConverter<uint>(
            x => x,
            x => Convert.ToUInt32(x));
        RegisterConverter<long>(
            x => x,
            x => Convert.ToInt64(x));
        RegisterConverter<ulong>(
            x => x,
            x => Convert.ToUInt64(x));
        RegisterConverter<float>(
            x => x,
            x => Convert.ToSingle(x));
        RegisterConverter<double>(
            x => x,
            x => Convert.ToDouble(x));
        RegisterConverter<string>(
            x => x,
            x => Convert.ToString(x));
        RegisterConverter<bool>(
            x => ((bool)x ? 1 : 0),
            x => (Convert.ToInt32(x) != 0));
        RegisterConverter<DateTime>(
            x => ((DateTime)x).Ticks,
            x => new DateTime(Convert.ToInt64(x)));
        RegisterConverter<TimeSpan>(
            x => ((TimeSpan)x).Ticks,
            x => new TimeSpan(Convert.ToInt64(x)));
        RegisterConverter<ushort[]>(
            x => WriteArray<ushort>(x, 2),
            x => ReadArray<ushort>(x, 2));
        RegisterConverter<int[]>(
            x => WriteArray<int>(x, 4),
            x => ReadArray<int>(x, 4));
        RegisterConverter<double[]>(
            x => WriteArray<double>(x, 8),
            x => ReadArray<double>(x, 8));
    }

    /// <summary>
    /// Initializes a new instance of the SQLiteDatabase class with the specified file and optional password.
    /// </summary>
    public SQLiteDatabase(string file, string? password = null)
    {
        var formattedFile = this.AddSlashesIfNetworkShare(file);

        if (!File.Exists(file))
        {
            CreateNewDatabase(formattedFile, password);
            return;
        }

        var dbInfo = DatabaseEncryptionAnalyzer.DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, password);
        EncryptionType = dbInfo.EncryptionType;

        switch (dbInfo.Status)
        {
            case DatabaseEncryptionAnalyzer.DatabaseStatus.AccessibleNoPassword:
                OpenModernConnection(formattedFile, null);
                break;

            case DatabaseEncryptionAnalyzer.DatabaseStatus.RequiresLegacyDecryption:
                if (string.IsNullOrEmpty(password))
                {
                    throw new Exception("Database requires a password (RC4 legacy encryption).");
                }
                OpenLegacyConnection(formattedFile, password);
                break;

            case DatabaseEncryptionAnalyzer.DatabaseStatus.RequiresSQLCipherPassword:
                if (string.IsNullOrEmpty(password))
                {
                    throw new Exception("Database requires a password (SQLCipher encryption).");
                }
                OpenModernConnection(formattedFile, password);
                break;

            case DatabaseEncryptionAnalyzer.DatabaseStatus.RequiresPassword:
                throw new Exception("Database requires a password but encryption type could not be determined.");

            case DatabaseEncryptionAnalyzer.DatabaseStatus.FileNotFound:
                throw new FileNotFoundException("Database file not found.", file);

            case DatabaseEncryptionAnalyzer.DatabaseStatus.Corrupted:
                throw new Exception("Database file is corrupted.");

            default:
                throw new Exception($"Unknown database status: {dbInfo.Status}");
        }
    }


    /// <summary>
    /// Create a new database file at the specified path
    /// </summary>
    private void CreateNewDatabase(string filePath, string? password)
    {
        OpenModernConnection(filePath, password);
    }


    /// <summary>
    /// Open a connection using the legacy SQLite connection for RC4 encrypted files
    /// </summary>
    private void OpenLegacyConnection(string filePath, string? password)
    {
        var csb = new SQLiteConnectionStringBuilder
        {
            DataSource = filePath,
            Password = password,
            JournalMode = SQLiteJournalModeEnum.Wal
        };

        connection = new SQLiteConnection(csb.ConnectionString);
        connection.Open();

        UseModernConnection = false;
        UsesLegacyConnection = !string.IsNullOrEmpty(password);

        if (string.IsNullOrEmpty(password))
        {
            EncryptionType = DatabaseEncryptionAnalyzer.EncryptionType.None;
        }
        else
        {
            EncryptionType = DatabaseEncryptionAnalyzer.EncryptionType.RC4Legacy;
        }
    }

    /// <summary>
    /// Open a connection using the modern Microsoft.Data.Sqlite connection for SQLCipher and unencrypted files
    /// </summary>
    private void OpenModernConnection(string filePath, string? password)
    {
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = CipherDataSource(filePath, password),
            Password = password,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate
        };

        modernConnection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        modernConnection.Open();

        using var walCmd = modernConnection.CreateCommand();
        walCmd.CommandText = "PRAGMA journal_mode=WAL;";
        walCmd.ExecuteNonQuery();

        UseModernConnection = true;
        UsesLegacyConnection = false;
        EncryptionType = string.IsNullOrEmpty(password)
        ? DatabaseEncryptionAnalyzer.EncryptionType.None
        : DatabaseEncryptionAnalyzer.EncryptionType.SQLCipher;
    }

    /// <summary>
    /// Data source of a Microsoft.Data.Sqlite connection: with a password, a URI that selects the SQLCipher 4 format
    /// of SQLite3 Multiple Ciphers (whose own default is ChaCha20).
    /// </summary>
    public static string CipherDataSource(string filePath, string? password) =>
        string.IsNullOrEmpty(password) ? filePath
            : "file:" + filePath.Replace("%", "%25").Replace("?", "%3f").Replace("#", "%23") + "?cipher=sqlcipher&legacy=4";

    private IDbTransaction? activeTransaction; // Track active transaction

    public IDbTransaction BeginTransaction()
    {
        if (activeTransaction != null)
            return new NoOpTransaction();

        IDbTransaction transaction;
        if (UseModernConnection)
        {
            transaction = this.modernConnection!.BeginTransaction();
        }
        else
        {
            transaction = this.connection!.BeginTransaction();
        }

        activeTransaction = transaction; // Track as active
        return new TransactionWrapper(transaction, () => activeTransaction = null);
    }

    /// <summary>
    /// Executes a query and returns a list of objects that the query returns.
    /// </summary>
    /// <typeparam name="T">The type of objects in the query results list.</typeparam>
    /// <param name="sql">The query to execute.</param>
    /// <param name="parameters">Parameters to use with the query.</param>
    /// <returns>An enumerable list of objects whose fields follow typical conventions. Generally SomeFieldName being named some_field_name in the database query.</returns>
    public IEnumerable<T> Query<T>(string sql, params object?[] parameters)
        where T : new()
    {
        if (UseModernConnection)
        {
            using var modernCmd = modernConnection!.CreateCommand();
            PrepareSqlCommand(modernCmd, sql, parameters);
            using var reader = modernCmd.ExecuteReader();
            var results = new List<T>();
            while (reader.Read())
            {
                results.Add(ReadModernItem<T>(reader));
            }
            return results;
        }
        else
        {
            return this.Run(command =>
            {
                using var reader = command.ExecuteReader();

                var results = new List<T>();

                while (reader.Read())
                {
                    results.Add(this.ReadItem<T>(reader));
                }

                return results;
            }, sql, parameters);
        }
    }

    /// <summary>
    /// Executes a query and returns a list of objects that the query returns. Behaves like Query{T}, except it returns only first column values.
    /// </summary>
    /// <typeparam name="T">The type of objects in the query results list.</typeparam>
    /// <param name="sql">The query to execute. This must only return a single column.</param>
    /// <param name="parameters">Parameters to use with the query.</param>
    /// <returns>An enumerable list of the values from the first column returned by the query.</returns>
    public IEnumerable<T?> QueryColumn<T>(string sql, params object?[] parameters) where T : notnull
    {
        if (UseModernConnection)
        {
            using var modernCmd = modernConnection!.CreateCommand();
            PrepareSqlCommand(modernCmd, sql, parameters);
            using var reader = modernCmd.ExecuteReader();
            List<T?> results = new();
            while (reader.Read())
            {
                results.Add((T?)ValueFromDb(typeof(T), reader.GetValue(0)));
            }
            return results;
        }
        else
        {
            return this.Run(command =>
            {
                using var reader = command.ExecuteReader();

                List<T?> results = new ();

                while (reader.Read())
                {
                    results.Add((T?)ValueFromDb(typeof(T), reader.GetValue(0)));
                }

                return results;
            }, sql, parameters);
        }
    }

    /// <summary>
    /// Executes a query and returns a list of objects that the query returns. Behaves like Query{T}, except it returns only first row.
    /// </summary>
    /// <typeparam name="T">The type of objects in the query results list.</typeparam>
    /// <param name="sql">The query to execute. This must return a single row of results.</param>
    /// <param name="parameters">Parameters to use with the query.</param>
    /// <returns>An object whose fields follow typical conventions. Generally SomeFieldName being named some_field_name in the database query.</returns>
    public T? QueryRow<T>(string sql, params object?[] parameters) where T : new()
    {
        return this.Query<T>(sql, parameters).FirstOrDefault();
    }

    /// <summary>
    /// Executes a query and returns the value of the first column of the first row of results.
    /// </summary>
    /// <typeparam name="T">The type of objects in the query results list.</typeparam>
    /// <param name="sql">The query to execute. This should return a single unique value.</param>
    /// <param name="parameters">Query parameters for the sql parameter.</param>
    /// <returns>The first value of the first row of results.</returns>
    public T QueryValue<T>(string sql, params object?[] parameters)
    {
        if (UseModernConnection)
        {
            using var modernCmd = modernConnection!.CreateCommand();
            PrepareSqlCommand(modernCmd, sql, parameters);
            var result = modernCmd.ExecuteScalar();
            return (T)ValueFromDb(typeof(T), result)!;
        }
        else
        {
            return this.Run(command =>
            {
                var result = command.ExecuteScalar();

                return (T)ValueFromDb(typeof(T), result)!;
            }, sql, parameters);
        }
    }

    /// <summary>
    /// Executes a query that does not return any results using the specified parameters.
    /// </summary>
    /// <param name="sql">The SQL query to execute.</param>
    /// <param name="parameters">Parameters for the SQL query.</param>
    /// <returns>The number of rows affected.</returns>
    public int Execute(string sql, params object?[] parameters)
    {
        if (UseModernConnection)
        {
            using var modernCmd = modernConnection!.CreateCommand();
            PrepareSqlCommand(modernCmd, sql, parameters);
            return modernCmd.ExecuteNonQuery();
        }
        else
        {
            return this.Run(command =>
            {
                return command.ExecuteNonQuery();
            }, sql, parameters);
        }
    }

    /// <summary>
    /// Disposes of the SQLiteDatabase connection.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes of the SQLiteDatabase connection.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (this.connection is not null)
        {
            connection.Dispose();
            connection = null;
        }

        if (this.modernConnection is not null)
        {
            modernConnection.Dispose();
            modernConnection = null;
        }
    }

    private readonly Dictionary<Type, Dictionary<string, FieldDescription>> cachedFields =
        new Dictionary<Type, Dictionary<string, FieldDescription>>();

    /// <summary>
    /// Inserts the given object and retrieves its
    /// auto incremented primary key if it has one.
    /// </summary>
    /// <param name="obj">The object to insert.</param>
    public void Insert(object obj)
    {
        if (obj == null)
        {
            return;
        }

        var objType = obj.GetType();
        var td = TypeDescription.Get(objType);
        var fields = td.IsKeyAuto ? td.Fields : td.AllFields;

        string fieldNames = string.Join(",", fields.Select(f => GetColumnName(f)));

        // Match question marks with total number of fields.
        string paramMarks = string.Join(",", fields.Select(f => "?"));
        var values = fields.Select(f => f.GetValue(obj)).ToArray();

        string sql = $"INSERT INTO {td.TableName} ({fieldNames}) VALUES ({paramMarks})";

        // Execute/Save row.
        if (this.activeTransaction is null)
        {
            using var transaction = this.BeginTransaction();

            this.Execute(sql, values);

            if (td.IsKeyAuto)
            {
                // Get and set auto incremented key (rowId).
                long rowId = this.QueryValue<long>("SELECT last_insert_rowid()");
                td.Key!.SetValue(obj, rowId);
            }

            transaction.Commit();
        }
        else
        {
            this.Execute(sql, values);

            if (td.IsKeyAuto)
            {
                // Get and set auto incremented key (rowId).
                long rowId = this.QueryValue<long>("SELECT last_insert_rowid()");
                td.Key!.SetValue(obj, rowId);
            }
        }
    }

    /// <summary>
    /// Updates the row represented by the indicated object.
    /// </summary>
    /// <param name="obj">The object to update.</param>
    /// <returns>True if exactly one row was updated.</returns>
    public bool Update(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        var objType = obj.GetType();
        var td = TypeDescription.Get(objType);
        var fields = td.Fields;

        // Set(field=?, ..., fieldN=?,)
        var updateClause = string.Join(",", fields.Select(f => GetColumnName(f) + "=?"));

        object[] vals = fields.Select(f => f.GetValue(obj)).Concat(new object[] { td.Key!.GetValue(obj) }).ToArray();

        string sql = $"UPDATE {td.TableName} SET {updateClause} WHERE {GetColumnName(td.Key!)}=?";

        return this.Execute(sql, vals) == 1;
    }

    public bool Update(object obj, params string[] updateFields)
    {
        if (obj == null)
        {
            return false;
        }

        var objType = obj.GetType();
        var td = TypeDescription.Get(objType);

        // Select only specified fields
        var fieldsToUpdate = td.Fields.Where(f => updateFields.Contains(f.Name));

        // UPDATE table SET field1=?, field2=? WHERE primary_key=?;
        string updateClause = string.Join(",", fieldsToUpdate.Select(f => this.GetColumnName(f) + "=?"));

        // Combine values for specified fields and primary key
        object[] vals = fieldsToUpdate.Select(f => f.GetValue(obj))
                            .Concat(new object[] { td.Key!.GetValue(obj) })
                            .ToArray();

        string sql = $"UPDATE {td.TableName} SET {updateClause} WHERE {this.GetColumnName(td.Key!)}=?";

        return this.Execute(sql, vals) == 1;
    }


    /// <summary>
    /// Deletes the given object from its matching table by primary key.
    /// </summary>
    /// <param name="obj">The object to delete.</param>
    public void Delete(object obj)
    {
        if (obj == null)
        {
            return;
        }

        var objType = obj.GetType();
        var td = TypeDescription.Get(objType);

        string sql = $"DELETE FROM {td.TableName} WHERE {this.GetColumnName(td.Key!)}=?";

        this.Execute(sql, td.Key.GetValue(obj));
    }

    /// <summary>
    /// Deletes the row respresented by the specified object from its matching table by primary key.
    /// </summary>
    /// <typeparam name="T">The type of database object to delete from the database.</typeparam>
    /// <param name="id">Primary key for object to delete from its matching database table.</param>
    public void DeleteById<T>(object id) where T : new()
    {
        var td = TypeDescription.Get(typeof(T));

        string sql = $"DELETE FROM {td.TableName} WHERE {this.GetColumnName(td.Key!)}=?";

        this.Execute(sql, id);
    }

    /// <summary>
    /// Queries and returns the database row by its primary key.
    /// </summary>
    /// <typeparam name="T">The type of object defining database rows.</typeparam>
    /// <param name="id">Primary key for the object to fetch from its matching database table.</param>
    /// <returns>An object whose fields follow typical conventions. Generally SomeFieldName being named some_field_name in the database query.</returns>
    public T? QueryById<T>(object id) where T : new()
    {
        var td = TypeDescription.Get(typeof(T));

        string sql = $"SELECT * FROM {td.TableName} WHERE {this.GetColumnName(td.Key!)}=?";

        return this.QueryRow<T>(sql, id);
    }

    /// <summary>
    /// Queries and returns all rows from the specified database table.
    /// </summary>
    /// <typeparam name="T">The type of object defining database table rows.</typeparam>
    /// <returns>An enumerable list of objects whose fields follow typical conventions. Generally SomeFieldName being named some_field_name in the database query.</returns>
    public IEnumerable<T> QueryAll<T>() where T : new()
    {
        var td = TypeDescription.Get(typeof(T));

        string sql = $"SELECT * FROM {td.TableName}";

        return this.Query<T>(sql);
    }

    /// <summary>
    /// Queries database to get all fields of the specified type.
    /// </summary>
    /// <param name="type">The type of the object for which to query all fields from the database.</param>
    /// <exception cref="Exception">Thrown when there are errors retrieving fields or executing the query.</exception>
    public void QueryAllFields(Type type)
    {
        var td = TypeDescription.Get(type);

        try
        {
            string queryFields = string.Join(
                ", ",
                td.AllFields.Select(f => this.GetColumnName(f)));
            string nullWhereClause = td.Key is not null ? $"WHERE {this.GetColumnName(td.Key)} IS NULL" : "";
            string sql = $"SELECT {queryFields} FROM {td.TableName} {nullWhereClause} LIMIT 1";

            this.Run(
                command =>
                {
                    using var reader = command.ExecuteReader();

                    // We don't actually read the row because we're only interested
                    // in checking if the query statement is structured as intended.

                    return 0; // Explicitly return an int
                }, sql);
        }
        catch (Exception ex)
        {
            throw new Exception($"Integrity error in table: '{td.TableName}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets the corresponding database table name for the given object type.
    /// </summary>
    /// <typeparam name="T">The type of object defining database table rows.</typeparam>
    /// <returns>The table name for the given database object type.</returns>
    public string TableName<T>() where T : new()
    {
        var td = TypeDescription.Get(typeof(T));
        return td.TableName;
    }

    /// <summary>
    /// Creates a table from the given object type using System.Reflection to acquire its properties.
    /// <para>Creates a primary key field for the type if the object type has a KeyAttribute or AutoKeyAttribute.</para>
    /// </summary>
    /// <param name="t">The object type of which to create a table.</param>
    public void CreateTable(Type t)
    {
        try
        {
            var td = TypeDescription.Get(t);

            string keyText = "";

            if (td.Key is not null)
            {
                keyText = $"{GetColumnName(td.Key)} {GetSqlType(td.Key.Type)} primary key {(td.IsKeyAuto ? "autoincrement" : "")}, ";
            }

            string fieldsWithTypes = string.Join(",", td.Fields.Select(f => GetColumnName(f) + " " + GetSqlType(f.Type)));

            string sql = $"CREATE TABLE {td.TableName} ({keyText} {fieldsWithTypes})";

            this.Execute(sql);
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to create table for type: " + t.Name, ex);
        }
    }

    /// <summary>
    /// Recreates the table based on the passed in type and copies the existing rows into it.
    /// </summary>
    /// <param name="t">The type to update the table for.</param>
    /// <param name="fieldMappings">A mapping of object properties to database columns, where Key is the property name and Value is the database column name.</param>
    public void UpdateTable(Type t, Dictionary<string, string>? fieldMappings = null)
    {
        using var transaction = this.BeginTransaction();

        fieldMappings ??= new Dictionary<string, string>();
        var td = TypeDescription.Get(t);

        foreach (var field in td.AllFields)
        {
            var name = GetColumnName(field);

            if (!fieldMappings.ContainsKey(name) && !fieldMappings.ContainsValue(name))
            {
                fieldMappings.Add(name, name);
            }
        }

        this.Execute("ALTER TABLE " + td.TableName + " RENAME TO _temp_", td.TableName);

        this.CreateTable(t);

        List<string> columnNames = this.QueryColumn<string>("SELECT name FROM pragma_table_info('_temp_')").ToList()!;

        if (columnNames.Count > 0)
        {
            List<string> sourceTableNames = new List<string>();
            List<string> destinationTableNames = new List<string>();

            foreach (var columnName in columnNames)
            {
                if (fieldMappings.ContainsKey(columnName))
                {
                    destinationTableNames.Add(columnName);
                    sourceTableNames.Add(fieldMappings[columnName]);
                }
            }

            this.Execute("INSERT INTO " + td.TableName + " (" + string.Join(",", sourceTableNames) + ") SELECT " + string.Join(",", destinationTableNames) + " FROM _temp_");
        }

        this.Execute("DROP TABLE _temp_");

        transaction.Commit();
    }

    /// <summary>
    /// Renames an existing table. Should be run within a transaction.
    /// </summary>
    /// <param name="oldName">Old name of the table.</param>
    /// <param name="newName">The new name for the table.</param>
    public void RenameTable(string oldName, string newName)
    {
        this.Execute("ALTER TABLE " + oldName + " RENAME TO " + newName);
    }

    private string GetColumnName(FieldDescription field)
    {
        var attributes = field.Property.GetCustomAttributes(typeof(ColumnNameAttribute), false);

        if (attributes.FirstOrDefault() is not ColumnNameAttribute columnNameAttribute)
        {
            return field.Name.ToLowerInvariant();
        }
        else
        {
            return columnNameAttribute.Name;
        }
    }

    private T Run<T>(Func<SQLiteCommand, T> action, string sql, params object?[] parameters)
    {
        if (UseModernConnection)
        {
            using var modernCmd = modernConnection!.CreateCommand();
            PrepareSqlCommand(modernCmd, sql, parameters);
            return ExecuteModernCommand(modernCmd, action);
        }
        else
        {
            using var command = new SQLiteCommand(connection);

            if (sql.Contains("???"))
            {
                // Check for empty parameters array
                if (parameters.Length == 0)
                {
                    throw new ArgumentException("Cannot use ??? placeholder with empty parameters array. Check if the collection is empty before executing the query.", nameof(parameters));
                }

                var questionMarks = string.Join(",", Enumerable.Range(0, parameters.Length).Select(i => "?"));
                sql = sql.Replace("???", questionMarks);
            }

            command.CommandText = sql;

            foreach (object? prop in parameters)
            {
                var par = new SQLiteParameter(null, ValueToDb(prop));
                command.Parameters.Add(par);
            }

            return action(command);
        }
    }

    private void PrepareSqlCommand(Microsoft.Data.Sqlite.SqliteCommand command, string sql, object?[] parameters)
    {
        // Check for empty parameters array with ??? placeholder
        if (parameters.Length == 0 && sql.Contains("???"))
        {
            throw new ArgumentException("Cannot use ??? placeholder with empty parameters array. Check if the collection is empty before executing the query.", nameof(parameters));
        }

        if (parameters.Length > 0)
        {
            // Handle proper SQL 'IN' clause with ??? placeholder
            if (sql.Contains("???"))
            {
                var parameterList = string.Join(",", Enumerable.Range(0, parameters.Length).Select(i => "@p" + i));
                sql = sql.Replace("???", parameterList);
            }
            else
            {
                // Handle standard parameter placeholders using ? characters
                for (int i = parameters.Length - 1; i >= 0; i--)
                {
                    int idx = sql.LastIndexOf('?');
                    if (idx >= 0)
                    {
                        sql = sql.Substring(0, idx) + "@p" + i + sql.Substring(idx + 1);
                    }
                }
            }
        }

        command.CommandText = sql;

        for (int i = 0; i < parameters.Length; i++)
        {
            var param = command.CreateParameter();
            param.ParameterName = "@p" + i;
            param.Value = ValueToDb(parameters[i]) ?? DBNull.Value;
            command.Parameters.Add(param);
        }
    }

    private T ExecuteModernCommand<T>(Microsoft.Data.Sqlite.SqliteCommand modernCmd, Func<SQLiteCommand, T> legacyAction)
    {
        // Pick the operation from the name of the method that built the legacy action.
        var actionName = legacyAction.Method.Name;

        if (actionName.Contains("ExecuteReader") || actionName.Contains("<Query>"))
        {
            throw new InvalidOperationException("Reader operations should be handled by Query method overrides");
        }

        if (actionName.Contains("ExecuteScalar") || actionName.Contains("<QueryValue>"))
        {
            var result = modernCmd.ExecuteScalar();
            return (T)ValueFromDb(typeof(T), result)!;
        }

        return (T)(object)modernCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads a row into the given type T.
    /// </summary>
    /// <typeparam name="T">The type of object defining database rows.</typeparam>
    /// <param name="reader">SQLite data reader.</param>
    /// <returns>Object of type data type T.</returns>
    private T ReadItem<T>(SQLiteDataReader reader)
        where T : new()
    {
        var ty = typeof(T);

        var t = new T();

        if (!this.cachedFields.TryGetValue(ty, out var fieldsDict))
        {
            var td = TypeDescription.Get(ty);

            fieldsDict = td.AllFields.ToDictionary(f => f.Name.ToLowerInvariant());
            this.cachedFields.Add(ty, fieldsDict);
        }

        for (int i = 0; i < reader.FieldCount; i++)
        {
            string fieldName = reader.GetName(i);
            if (fieldsDict.TryGetValue(fieldName, out FieldDescription? field))
            {
                object val = ValueFromDb(field.Type, reader[i]);
                field.SetValue(t, val);
            }
            else
            {
                // Try find by the column attribute, if applicable, and get the field with that column name.
                field = fieldsDict.Values.FirstOrDefault(f =>
                {
                    var columnNameAttribute = f.Property.GetCustomAttributes(typeof(ColumnNameAttribute), false).FirstOrDefault() as ColumnNameAttribute;
                    return columnNameAttribute != null && columnNameAttribute.Name == fieldName;
                });

                if (field != null)
                {
                    object val = ValueFromDb(field.Type, reader[i]);
                    field.SetValue(t, val);
                }
            }
        }

        return t;
    }

    private T ReadModernItem<T>(Microsoft.Data.Sqlite.SqliteDataReader reader)
        where T : new()
    {
        var ty = typeof(T);

        var t = new T();

        if (!this.cachedFields.TryGetValue(ty, out var fieldsDict))
        {
            var td = TypeDescription.Get(ty);

            fieldsDict = td.AllFields.ToDictionary(f => f.Name.ToLowerInvariant());
            this.cachedFields.Add(ty, fieldsDict);
        }

        for (int i = 0; i < reader.FieldCount; i++)
        {
            string fieldName = reader.GetName(i).ToLowerInvariant();
            if (fieldsDict.TryGetValue(fieldName, out FieldDescription? field))
            {
                object val = ValueFromDb(field.Type, reader[i]);
                field.SetValue(t, val);
            }
            else
            {
                // Try find by the column attribute, if applicable, and get the field with that column name.
                field = fieldsDict.Values.FirstOrDefault(f =>
                {
                    var columnNameAttribute = f.Property.GetCustomAttributes(typeof(ColumnNameAttribute), false).FirstOrDefault() as ColumnNameAttribute;
                    return columnNameAttribute != null && string.Equals(columnNameAttribute.Name, fieldName, StringComparison.OrdinalIgnoreCase);
                });

                if (field != null)
                {
                    object val = ValueFromDb(field.Type, reader[i]);
                    field.SetValue(t, val);
                }
            }
        }

        return t;
    }

    private static object? ValueFromDb(Type type, object value)
    {
        if (value is DBNull)
        {
            value = null;
        }
        if (type.IsEnum)
        {
            return Enum.ToObject(type, Convert.ToInt32(value));
        }
        else
        {
            return fromDbConverters[type].Invoke(value);
        }
    }

    private static object? ValueToDb(object? value)
    {
        if (value is null)
        {
            return value;
        }
        var t = value.GetType();
        if (t.IsEnum)
        {
            return (int)value;
        }
        else
        {
            return toDbConverters[t].Invoke(value);
        }
    }

    private static object ReadArray<T>(object obj, int size)
    {
        var raw = (byte[])obj;

        if (raw is null)
        {
            return null!;
        }

        var vs = new T[raw.Length / size];

        Buffer.BlockCopy(raw, 0, vs, 0, raw.Length);

        return vs;
    }

    private static byte[] WriteArray<T>(object obj, int size)
    {
        var ints = (T[])obj;

        if (ints is null)
        {
            return null!;
        }

        var newBytes = new byte[ints.Length * size];

        Buffer.BlockCopy(ints, 0, newBytes, 0, newBytes.Length);

        return newBytes;
    }

    private static string GetSqlType(Type type)
    {
        if (stringTypes.Contains(type))
        {
            return "text";
        }
        else if (type.IsEnum || integerTypes.Contains(type))
        {
            return "integer";
        }
        else if (realTypes.Contains(type))
        {
            return "real";
        }
        else
        {
            return "blob";
        }
    }

    private string AddSlashesIfNetworkShare(string file)
    {
        // If DB file is on a network share, add leading slashes.
        string regex = @"^[\\]{2}[^\\]";

        if (Regex.IsMatch(file, regex))
        {
            file = file.Insert(0, @"\\");
        }

        return file;
    }
}
