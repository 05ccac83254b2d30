using System.Data.SqlClient;

namespace MEKM3
{
    /// <summary>
    /// Parent kinds in the program's tree. A value is cast through byte into
    /// <see cref="DocumentTypes"/>, so equal numbers mean the same kind.
    /// </summary>
    public enum TreeTypes : byte
    {
        User = 1
    }

    /// <summary>
    /// Parent kinds of a document, stored in Documents.ParentType.
    /// </summary>
    public enum DocumentTypes : byte
    {
        User = 1,
        Invoice = 2
    }

    public static class ServiceMode
    {
        /// <summary>
        /// While set, lists show labels instead of decrypted names.
        /// </summary>
        public static bool Active { get; set; }
    }

    public static class SqlEx
    {
        /// <summary>
        /// A new, closed connection on the string. Source names the calling file.
        /// </summary>
        public static SqlConnection NewSqlConnection(string ConnectionString, string Source)
        {
            return new SqlConnection(ConnectionString);
        }
    }
}
