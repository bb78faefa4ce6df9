// Stand-in for the Supabase C# client (Postgrest / Storage parts): works on a local PostgreSQL database and folder.
using System.Globalization;
using System.Reflection;
using Npgsql;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest
{
    /// <summary>
    /// This stub has only Get, Insert, Update and Delete, run as SQL through Npgsql; the library's
    /// Table also has filters, ordering and Upsert, sent to PostgREST over HTTP.
    /// </summary>
    public class Table<T> where T : BaseModel, new()
    {
        // Une colonne du modèle : nom SQL, propriété, et ce que disent les attributs.
        private sealed record ColumnMap(string Name, PropertyInfo Property, bool IsKey, bool OnInsert, bool OnUpdate);

        private static readonly string TableName = Quote(typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name);
        private static readonly List<ColumnMap> Columns = ReadColumns();

        private readonly string connectionString;

        internal Table(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public Task<ModeledResponse<T>> Get(CancellationToken ct = default)
        {
            // Unlike the library, which leaves row order to the server unless Order is called,
            // this stub sorts by the primary key columns.
            string sql = "SELECT * FROM " + TableName;
            var keys = Columns.Where(c => c.IsKey).Select(c => Quote(c.Name)).ToList();
            if (keys.Count > 0)
                sql += " ORDER BY " + string.Join(", ", keys);
            return Query(sql, new List<object>(), ct);
        }

        public Task<ModeledResponse<T>> Insert(T model, QueryOptions options = null, CancellationToken ct = default)
        {
            var values = new List<object>();
            var names = new List<string>();
            foreach (var c in Columns.Where(c => c.OnInsert))
            {
                names.Add(Quote(c.Name));
                values.Add(c.Property.GetValue(model));
            }
            string sql = names.Count == 0
                ? "INSERT INTO " + TableName + " DEFAULT VALUES RETURNING *"
                : "INSERT INTO " + TableName + " (" + string.Join(", ", names) + ") VALUES ("
                  + string.Join(", ", names.Select((_, i) => "$" + (i + 1))) + ") RETURNING *";
            return Query(sql, values, ct);
        }

        public Task<ModeledResponse<T>> Update(T model, QueryOptions options = null, CancellationToken ct = default)
        {
            var values = new List<object>();
            var sets = new List<string>();
            foreach (var c in Columns.Where(c => c.OnUpdate))
            {
                values.Add(c.Property.GetValue(model));
                sets.Add(Quote(c.Name) + " = $" + values.Count);
            }
            string sql = "UPDATE " + TableName + " SET " + string.Join(", ", sets) + WhereKey(model, values) + " RETURNING *";
            return Query(sql, values, ct);
        }

        public async Task Delete(T model, QueryOptions options = null, CancellationToken ct = default)
        {
            var values = new List<object>();
            string sql = "DELETE FROM " + TableName + WhereKey(model, values);
            await Run(sql, values, ct, async cmd => { await cmd.ExecuteNonQueryAsync(ct); return 0; });
        }

        // " WHERE pk = $n", les valeurs de clé ajoutées à values.
        private static string WhereKey(T model, List<object> values)
        {
            var parts = new List<string>();
            foreach (var c in Columns.Where(c => c.IsKey))
            {
                values.Add(c.Property.GetValue(model));
                parts.Add(Quote(c.Name) + " = $" + values.Count);
            }
            if (parts.Count == 0)
                throw new PostgrestException("No [PrimaryKey] on " + typeof(T).Name);
            return " WHERE " + string.Join(" AND ", parts);
        }

        private Task<ModeledResponse<T>> Query(string sql, List<object> values, CancellationToken ct)
        {
            return Run(sql, values, ct, async cmd =>
            {
                var models = new List<T>();
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var model = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var column = Columns.FirstOrDefault(c => string.Equals(c.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                        if (column != null)
                            column.Property.SetValue(model, ToPropertyType(reader.GetValue(i), column.Property.PropertyType));
                    }
                    models.Add(model);
                }
                return new ModeledResponse<T>(models);
            });
        }

        private async Task<TResult> Run<TResult>(string sql, List<object> values, CancellationToken ct, Func<NpgsqlCommand, Task<TResult>> action)
        {
            try
            {
                await using var connection = new NpgsqlConnection(connectionString);
                await connection.OpenAsync(ct);
                await using var cmd = new NpgsqlCommand(sql, connection);
                foreach (var value in values)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                return await action(cmd);
            }
            catch (NpgsqlException ex)
            {
                // PostgresException.MessageText = le message du serveur.
                throw new PostgrestException((ex as PostgresException)?.MessageText ?? ex.Message, ex);
            }
        }

        private static object ToPropertyType(object value, Type type)
        {
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is DateOnly date)
                value = date.ToDateTime(TimeOnly.MinValue);
            if (target.IsInstanceOfType(value))
                return value;
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static List<ColumnMap> ReadColumns()
        {
            var columns = new List<ColumnMap>();
            foreach (var p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var key = p.GetCustomAttribute<PrimaryKeyAttribute>();
                var column = p.GetCustomAttribute<ColumnAttribute>();
                if (key != null)
                    columns.Add(new ColumnMap(key.ColumnName ?? p.Name, p, true, key.ShouldInsert, false));
                else if (column != null)
                    columns.Add(new ColumnMap(column.ColumnName ?? p.Name, p, false, !column.IgnoreOnInsert, !column.IgnoreOnUpdate));
            }
            return columns;
        }

        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
