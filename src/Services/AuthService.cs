/*
 * Checks a login and password by calling the schema's fn_authenticate_user function with both
 * values as parameters. Its first result row becomes a UserSession, and the method returns null
 * when no row comes back.
 */
using ComputerSalesApp.Data;
using ComputerSalesApp.Models;
using Npgsql;

namespace ComputerSalesApp.Services;

internal sealed class AuthService
{
    public async Task<UserSession?> AuthenticateAsync(string login, string password)
    {
        var sql = $@"
select
    user_id,
    login,
    role::text as role,
    customer_id
from {ConnectionSettings.FullName("fn_authenticate_user")}(@login, @password);";

        await using var connection = Db.CreateConnection();
        await connection.OpenAsync();

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("login", login);
        command.Parameters.AddWithValue("password", password);

        await using var reader = await command.ExecuteReaderAsync();
        // Only the first row is read; any later rows are ignored.
        if (!await reader.ReadAsync())
            return null;

        // The query casts role to text so GetString can read it, and a null customer_id becomes a
        // null CustomerId because GetInt32 would throw on it.
        return new UserSession
        {
            UserId = reader.GetInt32(reader.GetOrdinal("user_id")),
            Login = reader.GetString(reader.GetOrdinal("login")),
            Role = reader.GetString(reader.GetOrdinal("role")),
            CustomerId = reader.IsDBNull(reader.GetOrdinal("customer_id"))
                ? null
                : reader.GetInt32(reader.GetOrdinal("customer_id"))
        };
    }
}
