/*
 * Opens a new connection for every call, runs one SQL statement on it, and disposes the connection
 * before returning. The result is either the rows loaded into a DataTable or the affected-row
 * count. Callers add parameter values through a callback instead of splicing them into the SQL
 * text.
 */
using System;
using System.Data;
using System.Threading.Tasks;

using Npgsql;

namespace ComputerSalesApp.Data;

internal static class Db
{
    public const string Schema = ConnectionSettings.Schema;

    public static NpgsqlConnection CreateConnection() => new(ConnectionSettings.ConnectionString);

    public static async Task<DataTable> QueryAsync(
        string sql,
        Action<NpgsqlParameterCollection>? configureParameters = null)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();

        using var command = new NpgsqlCommand(sql, connection);
        // The callback fills the parameters before the command runs; if it is null, the statement
        // runs with no parameters.
        configureParameters?.Invoke(command.Parameters);

        await using var reader = await command.ExecuteReaderAsync();
        var table = new DataTable();
        // Load reads every row before the reader and connection are disposed, so the table is
        // still usable after the method returns.
        table.Load(reader);

        return table;
    }

    public static async Task<int> ExecuteAsync(
        string sql,
        Action<NpgsqlParameterCollection>? configureParameters = null)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();

        using var command = new NpgsqlCommand(sql, connection);
        configureParameters?.Invoke(command.Parameters);

        return await command.ExecuteNonQueryAsync();
    }
}
