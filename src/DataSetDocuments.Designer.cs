//------------------------------------------------------------------------------
// The typed DataSet of the document store and its table adapters, in the shape the DataSet
// designer gives, written by hand with the members that Documents.cs uses.
//------------------------------------------------------------------------------
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace RenneMex
{
    public partial class DataSetDocuments : DataSet
    {
        public DataSetDocuments()
        {
            DataSetName = "DataSetDocuments";
            Tables.Add(new DocumentsListDataTable());
            Tables.Add(new DocumentTypesDataTable());
            Tables.Add(new UsersDataTable());
            Tables.Add(new DocumentsViewDataTable());
        }

        /// <summary>
        /// What the typed tables share: their columns, typed rows by index, and Count.
        /// </summary>
        public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            private Func<DataRowBuilder, TRow> newRow;

            protected TypedTable(string Name, Func<DataRowBuilder, TRow> NewRow, params object[] NamesAndTypes)
            {
                TableName = Name;
                newRow = NewRow;
                for (int i = 0; i < NamesAndTypes.Length; i += 2)
                    Columns.Add((string)NamesAndTypes[i], (Type)NamesAndTypes[i + 1]);
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public TRow this[int index]
            {
                get { return (TRow)Rows[index]; }
            }

            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return newRow(builder);
            }
        }

        public abstract class TypedRow : DataRow
        {
            protected TypedRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            protected T Get<T>(string Column)
            {
                try
                {
                    return (T)this[Column];
                }
                catch (InvalidCastException e)
                {
                    throw new StrongTypingException("The value for column '" + Column + "' in table '" + Table.TableName + "' is DBNull.", e);
                }
            }
        }

        public class DocumentsListDataTable : TypedTable<DocumentsListRow>
        {
            public DocumentsListDataTable()
                : base("DocumentsList", rb => new DocumentsListRow(rb),
                      "DocumentID", typeof(Guid), "Name", typeof(string), "Icon", typeof(Guid), "Type", typeof(string),
                      "Description", typeof(string), "ParentID", typeof(Guid), "ParentType", typeof(byte), "Owner", typeof(Guid),
                      "OwnerName", typeof(string), "OwnerNameCrypted", typeof(bool), "ParentName", typeof(string),
                      "ParentNameCrypted", typeof(bool), "ElementName", typeof(string), "FileSize", typeof(int), "Document", typeof(byte[]))
            {
                Columns["ElementName"].MaxLength = 255;
            }
        }

        public class DocumentsListRow : TypedRow
        {
            internal DocumentsListRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public Guid DocumentID { get { return Get<Guid>("DocumentID"); } }
            public string Name { get { return Get<string>("Name"); } }
            public Guid Icon { get { return Get<Guid>("Icon"); } }
            // Type and Description give "" for NULL, as the designer's NullValue (Empty) does.
            public string Type { get { return IsNull("Type") ? "" : (string)this["Type"]; } }
            public string Description { get { return IsNull("Description") ? "" : (string)this["Description"]; } }
            public Guid ParentID { get { return Get<Guid>("ParentID"); } }
            public Guid Owner { get { return Get<Guid>("Owner"); } }
            public string OwnerName { get { return Get<string>("OwnerName"); } set { this["OwnerName"] = value; } }
            public bool OwnerNameCrypted { get { return Get<bool>("OwnerNameCrypted"); } }
            public string ParentName { get { return Get<string>("ParentName"); } set { this["ParentName"] = value; } }
            public bool ParentNameCrypted { get { return Get<bool>("ParentNameCrypted"); } }
            public int FileSize { get { return Get<int>("FileSize"); } }
            public byte[] Document { get { return Get<byte[]>("Document"); } }

            public bool IsOwnerNameNull() { return IsNull("OwnerName"); }
            public bool IsOwnerNameCryptedNull() { return IsNull("OwnerNameCrypted"); }
            public bool IsParentNameNull() { return IsNull("ParentName"); }
        }

        public class DocumentTypesDataTable : TypedTable<DocumentTypesRow>
        {
            public DocumentTypesDataTable()
                : base("DocumentTypes", rb => new DocumentTypesRow(rb), "Type", typeof(string))
            {
            }
        }

        public class DocumentTypesRow : TypedRow
        {
            internal DocumentTypesRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public string Type { get { return Get<string>("Type"); } }
        }

        public class UsersDataTable : TypedTable<UsersRow>
        {
            public UsersDataTable()
                : base("Users", rb => new UsersRow(rb),
                      "UserID", typeof(Guid), "UserNr", typeof(int), "UserType", typeof(byte), "Firstname", typeof(string),
                      "Lastname", typeof(string), "Transponder", typeof(long), "key1", typeof(byte[]))
            {
                PrimaryKey = new DataColumn[] { Columns["UserID"] };
            }

            public UsersRow FindByUserID(Guid UserID)
            {
                return (UsersRow)Rows.Find(UserID);
            }
        }

        public class UsersRow : TypedRow
        {
            internal UsersRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public int UserNr { get { return Get<int>("UserNr"); } }
            public byte UserType { get { return Get<byte>("UserType"); } }
            public string Firstname { get { return Get<string>("Firstname"); } }
            public string Lastname { get { return Get<string>("Lastname"); } }
            public long Transponder { get { return Get<long>("Transponder"); } }
            public byte[] key1 { get { return Get<byte[]>("key1"); } }
        }

        public class DocumentsViewDataTable : TypedTable<DocumentsViewRow>
        {
            public DocumentsViewDataTable()
                : base("DocumentsView", rb => new DocumentsViewRow(rb),
                      "Data", typeof(byte[]), "ParentType", typeof(byte), "key2", typeof(byte[]))
            {
            }
        }

        public class DocumentsViewRow : TypedRow
        {
            internal DocumentsViewRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public byte[] Data { get { return Get<byte[]>("Data"); } }
            public byte ParentType { get { return Get<byte>("ParentType"); } }
            public byte[] key2 { get { return Get<byte[]>("key2"); } }

            public bool IsDataNull() { return IsNull("Data"); }
            public bool Iskey2Null() { return IsNull("key2"); }
        }
    }
}

namespace RenneMex.DataSetDocumentsTableAdapters
{
    /// <summary>
    /// What the table adapters share: the connection (on the setting when never set), the
    /// transaction their commands run in, and a closed connection opened for each call only.
    /// Parameters come as pairs of name and value.
    /// </summary>
    public abstract class TableAdapterBase : Component
    {
        private SqlConnection connection;

        public SqlConnection Connection
        {
            get
            {
                if (connection == null)
                    connection = new SqlConnection(Properties.Settings.Default.lannezoDB37ConnectionString);
                return connection;
            }
            set { connection = value; }
        }

        public SqlTransaction Transaction { get; set; }

        protected T Run<T>(string Sql, Func<SqlCommand, T> Execute, params object[] Parameters)
        {
            using (SqlCommand cmd = new SqlCommand(Sql, Connection, Transaction))
            {
                for (int i = 0; i < Parameters.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)Parameters[i], Parameters[i + 1] ?? DBNull.Value);

                bool close = Connection.State == ConnectionState.Closed;
                if (close)
                    Connection.Open();
                try
                {
                    return Execute(cmd);
                }
                finally
                {
                    if (close)
                        Connection.Close();
                }
            }
        }

        protected TTable Fill<TTable>(TTable Table, string Sql, params object[] Parameters) where TTable : DataTable
        {
            Table.Clear();
            return Run(Sql, cmd =>
            {
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    adapter.Fill(Table);
                return Table;
            }, Parameters);
        }

        protected int NonQuery(string Sql, params object[] Parameters)
        {
            return Run(Sql, cmd => cmd.ExecuteNonQuery(), Parameters);
        }

        protected object Scalar(string Sql, params object[] Parameters)
        {
            return Run(Sql, cmd => cmd.ExecuteScalar(), Parameters);
        }
    }

    public class DocumentsListTableAdapter : TableAdapterBase
    {
        private const string Select = "SELECT d.DocumentID, d.Name, d.Icon, d.Type, d.Description, d.ParentID, d.ParentType, d.Owner, " +
            "o.Lastname AS OwnerName, o.Crypted AS OwnerNameCrypted, p.Lastname AS ParentName, p.Crypted AS ParentNameCrypted, " +
            "d.Name AS ElementName, d.FileSize, d.Data AS Document " +
            "FROM Documents d LEFT JOIN Users o ON o.UserID = d.Owner LEFT JOIN Users p ON p.UserID = d.ParentID ";
        private const string ByParent = "WHERE d.ParentID = @ParentID AND d.ParentType = @ParentType";
        private const string BySession = "WHERE p.SessionID = @SessionID AND d.ParentType = @ParentType";
        private const string NotDeleted = " AND d.Deleted = 0";
        private const string OfType = " AND d.Type = @Type";
        private const string Invoice = "WHERE d.ParentID = @ParentID AND d.ParentType = @ParentType AND d.Deleted = 0 " +
            "AND d.Created >= @StartDate AND d.Created <= @EndDate";

        public int? CountByParentID(Guid ParentID, byte ParentType)
        {
            return (int?)Scalar("SELECT COUNT(*) FROM Documents d " + ByParent + NotDeleted, "@ParentID", ParentID, "@ParentType", ParentType);
        }

        public int? CountBySession(Guid SessionID, byte ParentType)
        {
            return (int?)Scalar("SELECT COUNT(*) FROM Documents d INNER JOIN Users p ON p.UserID = d.ParentID " + BySession + NotDeleted,
                "@SessionID", SessionID, "@ParentType", ParentType);
        }

        public DataSetDocuments.DocumentsListDataTable GetDataByDocumentID(Guid DocumentID)
        {
            return Fill(new DataSetDocuments.DocumentsListDataTable(), Select + "WHERE d.DocumentID = @DocumentID", "@DocumentID", DocumentID);
        }

        public DataSetDocuments.DocumentsListDataTable GetDataByParentID(Guid ParentID, byte ParentType)
        {
            return Fill(new DataSetDocuments.DocumentsListDataTable(), Select + ByParent + NotDeleted, "@ParentID", ParentID, "@ParentType", ParentType);
        }

        public void FillByParentID(DataSetDocuments.DocumentsListDataTable dt, Guid ParentID, byte ParentType)
        {
            Fill(dt, Select + ByParent + NotDeleted, "@ParentID", ParentID, "@ParentType", ParentType);
        }

        public void FillByParentID_WithDeleted(DataSetDocuments.DocumentsListDataTable dt, Guid ParentID, byte ParentType)
        {
            Fill(dt, Select + ByParent, "@ParentID", ParentID, "@ParentType", ParentType);
        }

        public void FillBySession(DataSetDocuments.DocumentsListDataTable dt, Guid SessionID, byte ParentType)
        {
            Fill(dt, Select + BySession + NotDeleted, "@SessionID", SessionID, "@ParentType", ParentType);
        }

        public void FillBySession_WithDeleted(DataSetDocuments.DocumentsListDataTable dt, Guid SessionID, byte ParentType)
        {
            Fill(dt, Select + BySession, "@SessionID", SessionID, "@ParentType", ParentType);
        }

        public void FillBySession_Filtered(DataSetDocuments.DocumentsListDataTable dt, Guid SessionID, string Type, byte ParentType)
        {
            Fill(dt, Select + BySession + NotDeleted + OfType, "@SessionID", SessionID, "@ParentType", ParentType, "@Type", Type);
        }

        public void FillBySession_WithDeleted_Filtered(DataSetDocuments.DocumentsListDataTable dt, Guid SessionID, string Type, byte ParentType)
        {
            Fill(dt, Select + BySession + OfType, "@SessionID", SessionID, "@ParentType", ParentType, "@Type", Type);
        }

        public void FillInvoiceBySession(DataSetDocuments.DocumentsListDataTable dt, Guid ModulSessionID, byte ParentType, DateTime StartDate, DateTime EndDate)
        {
            Fill(dt, Select + Invoice, "@ParentID", ModulSessionID, "@ParentType", ParentType, "@StartDate", StartDate, "@EndDate", EndDate);
        }

        public void FillInvoiceBySession_Filtered(DataSetDocuments.DocumentsListDataTable dt, Guid ModulSessionID, string Type, byte ParentType, DateTime StartDate, DateTime EndDate)
        {
            Fill(dt, Select + Invoice + OfType, "@ParentID", ModulSessionID, "@ParentType", ParentType, "@StartDate", StartDate, "@EndDate", EndDate, "@Type", Type);
        }
    }

    public class DocumentsTableAdapter : TableAdapterBase
    {
        public int AddDocument(Guid DocumentID, string Name, Guid Icon, string Type, string Description, Guid ParentID,
            byte ParentType, Guid Owner, byte[] Data, int FileSize, int FileSizeCompressed)
        {
            return NonQuery("INSERT INTO Documents (DocumentID, Name, Icon, Type, Description, ParentID, ParentType, Owner, Data, FileSize, FileSizeCompressed) " +
                "VALUES (@DocumentID, @Name, @Icon, @Type, @Description, @ParentID, @ParentType, @Owner, @Data, @FileSize, @FileSizeCompressed)",
                "@DocumentID", DocumentID, "@Name", Name, "@Icon", Icon, "@Type", Type, "@Description", Description, "@ParentID", ParentID,
                "@ParentType", ParentType, "@Owner", Owner, "@Data", (object)Data ?? SqlBinary.Null, "@FileSize", FileSize, "@FileSizeCompressed", FileSizeCompressed);
        }

        public int EditDocument(string Name, Guid Icon, string Type, string Description, Guid DocumentID)
        {
            return NonQuery("UPDATE Documents SET Name = @Name, Icon = @Icon, Type = @Type, Description = @Description WHERE DocumentID = @DocumentID",
                "@Name", Name, "@Icon", Icon, "@Type", Type, "@Description", Description, "@DocumentID", DocumentID);
        }

        public int DeleteDocument(Guid DeletedBy, Guid DocumentID)
        {
            return NonQuery("UPDATE Documents SET Deleted = 1, DeletedBy = @DeletedBy WHERE DocumentID = @DocumentID AND Deleted = 0",
                "@DeletedBy", DeletedBy, "@DocumentID", DocumentID);
        }

        public int DeleteAllDocumentsByParentID(Guid DeletedBy, Guid ParentID)
        {
            return NonQuery("UPDATE Documents SET Deleted = 1, DeletedBy = @DeletedBy WHERE ParentID = @ParentID AND Deleted = 0",
                "@DeletedBy", DeletedBy, "@ParentID", ParentID);
        }
    }

    public class DocumentsTypesTableAdapter : TableAdapterBase
    {
        public DataSetDocuments.DocumentTypesDataTable GetData()
        {
            return Fill(new DataSetDocuments.DocumentTypesDataTable(), "SELECT DISTINCT Type FROM Documents WHERE Type IS NOT NULL AND Deleted = 0");
        }
    }

    public class UsersTableAdapter : TableAdapterBase
    {
        public DataSetDocuments.UsersDataTable GetData()
        {
            return Fill(new DataSetDocuments.UsersDataTable(), "SELECT UserID, UserNr, UserType, Firstname, Lastname, Transponder, key1 FROM Users");
        }

        public byte[] GetKey2(Guid UserID)
        {
            return Scalar("SELECT key2 FROM Users WHERE UserID = @UserID", "@UserID", UserID) as byte[];
        }
    }

    public class DocumentsViewTableAdapter : TableAdapterBase
    {
        public DataSetDocuments.DocumentsViewDataTable GetData(Guid DocumentID)
        {
            return Fill(new DataSetDocuments.DocumentsViewDataTable(), "SELECT d.Data, d.ParentType, u.key2 " +
                "FROM Documents d LEFT JOIN Users u ON u.UserID = d.ParentID WHERE d.DocumentID = @DocumentID", "@DocumentID", DocumentID);
        }
    }
}
