// Stand-in for the Supabase C# client (Postgrest / Storage parts): works on a local PostgreSQL database and folder.
namespace Supabase.Postgrest
{
    public class QueryOptions
    {
    }
}

namespace Supabase.Postgrest.Models
{
    /// <summary>
    /// Empty in this stub; the library's BaseModel also offers Update and Delete on the model
    /// itself.
    /// </summary>
    public abstract class BaseModel
    {
    }
}

namespace Supabase.Postgrest.Responses
{
    public class ModeledResponse<T>
    {
        internal ModeledResponse(List<T> models)
        {
            Models = models;
        }

        public List<T> Models { get; }

        public T Model => Models.FirstOrDefault();
    }
}

namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        // columnName null : nom de la propriété.
        public PrimaryKeyAttribute(string columnName = null, bool shouldInsert = false)
        {
            ColumnName = columnName;
            ShouldInsert = shouldInsert;
        }

        public string ColumnName { get; }
        public bool ShouldInsert { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        // columnName null : nom de la propriété.
        public ColumnAttribute(string columnName = null, bool ignoreOnInsert = false, bool ignoreOnUpdate = false)
        {
            ColumnName = columnName;
            IgnoreOnInsert = ignoreOnInsert;
            IgnoreOnUpdate = ignoreOnUpdate;
        }

        public string ColumnName { get; }
        public bool IgnoreOnInsert { get; }
        public bool IgnoreOnUpdate { get; }
    }
}

namespace Supabase.Postgrest.Exceptions
{
    public class PostgrestException : Exception
    {
        public PostgrestException(string message) : base(message)
        {
        }

        public PostgrestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
