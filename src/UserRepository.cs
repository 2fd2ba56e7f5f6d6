/*
 * Stores and checks application users in the SQLite Users table. Each method opens its own
 * short-lived connection from App.ConnectionString. Passwords are hashed with BCrypt before an
 * insert or update, and login checks verify the given password against the stored hash. Apart from
 * a duplicate username on insert, database errors are written to the console and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using BCrypt.Net;

public class UserRepository
{
    /// <summary>
    /// The configuration argument is not used; every method takes its connection string from App.
    /// </summary>
    public UserRepository(IConfiguration configuration)
    {
    }

    /// <summary>
    /// BCrypt salts each hash, so hashing the same password twice gives different strings. Stored
    /// hashes can only be checked with Verify, never by comparing text.
    /// </summary>
    public async Task<bool> AddUserAsync(string username, string password, string role)
    {
        // Hash the password using BCrypt
        string passwordHash = BCrypt.Net.BCrypt.HashPassword(password);

        try
        {
            await using var connection = new SqliteConnection(RenviRio.App.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO Users (Username, PasswordHash, Role) VALUES ($u, $p, $r)";
            cmd.Parameters.AddWithValue("$u", username);
            cmd.Parameters.AddWithValue("$p", passwordHash);
            cmd.Parameters.AddWithValue("$r", role);

            await cmd.ExecuteNonQueryAsync();
            return true; // Success
        }
        catch (Exception ex) when (ex.Message.Contains("UNIQUE constraint failed"))
        {
            // A duplicate is recognised only by the text of SQLite's error message, and is
            // returned as false instead of being thrown.
            return false; // Username already exists
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error adding user: {ex.Message}");
            throw;
        }
    }

    public async Task<bool> UpdatePasswordAsync(string username, string newPassword)
    {
        string passwordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);

        try
        {
            await using var connection = new SqliteConnection(RenviRio.App.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE Users SET PasswordHash = $p WHERE Username = $u";
            cmd.Parameters.AddWithValue("$p", passwordHash);
            cmd.Parameters.AddWithValue("$u", username);

            int rows = await cmd.ExecuteNonQueryAsync();
            // False when no row has that username; the hash was computed anyway.
            return rows > 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating password: {ex.Message}");
            throw;
        }
    }

    public async Task<List<string>> GetAllUsernamesAsync()
    {
        var users = new List<string>();

        try
        {
            await using var connection = new SqliteConnection(RenviRio.App.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT Username FROM Users";

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // There is no ORDER BY, so the order of the returned names is not defined.
                users.Add(reader.GetString(0)); // Username is in column 0
            }

            return users;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error retrieving usernames: {ex.Message}");
            throw;
        }
    }

    public async Task<bool> ValidateUserAsync(string username, string password)
    {
        try
        {
            await using var connection = new SqliteConnection(RenviRio.App.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT PasswordHash FROM Users WHERE Username = $u";
            cmd.Parameters.AddWithValue("$u", username);

            var result = await cmd.ExecuteScalarAsync();

            // An unknown username returns false without calling Verify.
            if (result == null || result == DBNull.Value)
                return false;

            string storedHash = result.ToString();
            // Verify hashes the password with the salt and cost read from storedHash. A malformed
            // stored hash makes it throw, which is then logged and rethrown.
            return BCrypt.Net.BCrypt.Verify(password, storedHash);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error validating user: {ex.Message}");
            throw;
        }
    }

    public async Task<bool> DeleteUserAsync(string username)
    {
        try
        {
            await using var connection = new SqliteConnection(RenviRio.App.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM Users WHERE Username = $u";
            cmd.Parameters.AddWithValue("$u", username);

            int rows = await cmd.ExecuteNonQueryAsync();
            // True only if a row was removed; deleting a missing user returns false rather than
            // throwing.
            return rows > 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error deleting user: {ex.Message}");
            throw;
        }
    }
}
