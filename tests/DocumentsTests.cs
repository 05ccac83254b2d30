/*
 * Tests the Documents class against a live SQL Server database named in the application
 * configuration. The tests cover counting, listing, type listing, encryption of stored content,
 * audit trail rows and transactions. xUnit builds a new instance for each test, so every test gets
 * a fresh static MekmCrypt.K, has service mode switched off, and inserts two users who share one
 * session GUID. The Add helper files documents under the second user by default, with the first
 * user as owner. Results are checked through the Documents API and by reading the Trace table
 * directly with Sql. Tests run one at a time because of the assembly attribute, which matters
 * because MekmCrypt.K and ServiceMode.Active are static and some tests change them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MekmAes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneMex.Tests
{
    /// <summary>
    /// Runs the calls of Documents on the SQL Server stand-in. Every test makes its own
    /// users and parents, so the shared database needs no cleaning.
    /// </summary>
    public class DocumentsTests : IDisposable
    {
        /// <summary>
        /// Read once and shared by docs, the Sql helper and every MekmDt the tests create.
        /// </summary>
        static readonly string Cs = ConfigurationManager.ConnectionStrings["RenneMex.Properties.Settings.lannezoDB37ConnectionString"].ConnectionString;
        /// <summary>
        /// The UTF-8 text is 21 bytes, which is why some tests pass a literal 21 where Add passes
        /// Content.Length.
        /// </summary>
        static readonly byte[] Content = Encoding.UTF8.GetBytes("content of a document");
        const MEKM3.DocumentTypes User = MEKM3.DocumentTypes.User;
        readonly Documents docs = new Documents(Cs, new MekmDB.MekmDt(Cs));
        /// <summary>
        /// Both users get this session, so queries by session see exactly this test's documents
        /// even though the database is shared.
        /// </summary>
        readonly Guid session = Guid.NewGuid(), owner, parent;

        public DocumentsTests()
        {
            // Every test needs a fresh key here because
            // UnCryptDocumentsList_DecryptsNamesWithAKeyAndShowsLabelsWithout sets it to null.
            MekmCrypt.K = NewKey();
            // Reset because a test turns service mode on.
            MEKM3.ServiceMode.Active = false;
            // The owner's UserNr 7 and names are what the list tests expect to see in OwnerName,
            // with and without service mode.
            owner = AddUser(2, 7, "", "Admin", false);
            // Only this user gets a key2, so AddDocument covers parents both with and without one.
            parent = AddUser(1, 8, "Erika", "Muster", true);
        }

        public void Dispose()
        {
            docs.Dispose();
        }

        /// <summary>
        /// Aes.Create makes a random key on creation, 32 bytes at the default 256-bit size.
        /// </summary>
        static byte[] NewKey()
        {
            using (Aes aes = Aes.Create())
                return aes.Key;
        }

        /// <summary>
        /// Parameters alternate name and value, so the loop steps by two; an odd count throws at
        /// Parameters[i + 1]. Execute runs before the connection is disposed, so a reader must be
        /// fully consumed inside it, as Trace does.
        /// </summary>
        static object Sql(string Text, Func<SqlCommand, object> Execute, params object[] Parameters)
        {
            using (SqlConnection c = new SqlConnection(Cs))
            using (SqlCommand cmd = new SqlCommand(Text, c))
            {
                for (int i = 0; i < Parameters.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)Parameters[i], Parameters[i + 1]);
                c.Open();
                return Execute(cmd);
            }
        }

        /// <summary>
        /// Writes the user row directly, without going through Documents. Both names are encrypted
        /// with the user's own key1 and stored as Base64. key2 is either a new random key or SQL
        /// NULL, and the object cast lets both branches of the conditional share a type.
        /// </summary>
        Guid AddUser(byte UserType, int UserNr, string Firstname, string Lastname, bool WithKey2)
        {
            Guid id = Guid.NewGuid();
            byte[] key1 = NewKey();
            using (MekmCrypt crypt = new MekmCrypt(key1))
                Sql("INSERT INTO Users (UserID, SessionID, UserNr, UserType, Firstname, Lastname, Crypted, Transponder, key1, key2) " +
                    "VALUES (@UserID, @SessionID, @UserNr, @UserType, @Firstname, @Lastname, 1, 255, @key1, @key2)", cmd => cmd.ExecuteNonQuery(),
                    "@UserID", id, "@SessionID", session, "@UserNr", UserNr, "@UserType", UserType, "@key1", key1,
                    "@Firstname", Convert.ToBase64String(crypt.Encrypt(Encoding.UTF8.GetBytes(Firstname))),
                    "@Lastname", Convert.ToBase64String(crypt.Encrypt(Encoding.UTF8.GetBytes(Lastname))),
                    "@key2", WithKey2 ? (object)NewKey() : System.Data.SqlTypes.SqlBinary.Null);
            return id;
        }

        /// <summary>
        /// Each call passes a new GUID as the second argument. Parent defaults to this test's
        /// parent user and the type to User; the description is "about " plus the name.
        /// </summary>
        Guid Add(string Name, string Type = "Scan", Guid? Parent = null, MEKM3.DocumentTypes ParentType = User)
        {
            return docs.AddDocument(ParentType, Guid.NewGuid(), Parent ?? parent, Name, Type, "about " + Name, Content, Content.Length, 3, owner);
        }

        /// <summary>
        /// Each row comes back as StepID|TraceAction|Field|OldValue|NewValue. A NULL column joins
        /// as empty text, so an insert with no old value reads like "|0|Documents.Name||a". The
        /// tests match action 0 for inserts, 1 for edits and 2 for deletes.
        /// </summary>
        static List<string> Trace(Guid ElementID)
        {
            return (List<string>)Sql("SELECT StepID, TraceAction, Field, OldValue, NewValue FROM Trace WHERE ElementID = @ElementID", cmd =>
            {
                List<string> rows = new List<string>();
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add(string.Join("|", r[0], r[1], r[2], r[3], r[4]));
                return rows;
            }, "@ElementID", ElementID);
        }

        /// <summary>
        /// Sorting makes the comparisons independent of the order in which the query returns rows.
        /// </summary>
        static string[] Names(DataSetDocuments.DocumentsListDataTable dt)
        {
            return dt.Select(r => r.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetDocumentTypes_TrimsAndSkipsBlanksAndDuplicates()
        {
            // Types with leading or trailing blanks, plus one made only of spaces.
            Add("a", " Scan");
            Add("b", "Scan ");
            Add("c", "   ");
            Add("d", "Letter");

            // The database is shared, so other tests' types may be present; the asserts check
            // membership rather than the whole set.
            SortedDictionary<string, int> types = docs.GetDocumentTypes();

            Assert.Contains("Scan", types.Keys);
            Assert.Contains("Letter", types.Keys);
            Assert.DoesNotContain("", types.Keys);
            Assert.DoesNotContain(" Scan", types.Keys);
        }

        [Fact]
        public void CountDocuments_LeavesDeletedOutAndGivesZeroForNone()
        {
            Add("a");
            // A deleted document keeps its row, but it must not be counted.
            docs.DeleteDocument(Add("b"), parent, owner);

            Assert.Equal(1, docs.CountDocuments(parent, MEKM3.TreeTypes.User));
            // A parent with no documents gives 0 rather than failing.
            Assert.Equal(0, docs.CountDocuments(Guid.NewGuid(), MEKM3.TreeTypes.User));
        }

        [Fact]
        public void CountDocumentsBySession_CountsTheDocumentsOfTheSessionsUsers()
        {
            Add("a");
            // This goes under the other user of the same session, so the session count is 2.
            Add("b", Parent: owner);

            Assert.Equal(2, docs.CountDocumentsBySession(session, MEKM3.TreeTypes.User));
        }

        [Fact]
        public void FillDocumentsByParentID_ShowsDeletedOnlyWithDeleted()
        {
            Add("a");
            docs.DeleteDocument(Add("b"), parent, owner);
            // The same table is reused. Each assertion sees only that call's rows, so a fill
            // replaces the earlier contents instead of appending to them.
            var dt = new DataSetDocuments.DocumentsListDataTable();

            docs.FillDocumentsByParentID(dt, parent, false, User);
            Assert.Equal(new[] { "a" }, Names(dt));
            docs.FillDocumentsByParentID(dt, parent, true, User);
            Assert.Equal(new[] { "a", "b" }, Names(dt));
        }

        [Fact]
        public void FillDocuments_FiltersBySessionTypeAndDeleted()
        {
            Add("a", "Scan");
            // The third positional argument is Parent, so b belongs to the owner.
            Add("b", "Letter", owner);
            docs.DeleteDocument(Add("c", "Scan"), parent, owner);
            var dt = new DataSetDocuments.DocumentsListDataTable();

            // A null type applies no type filter.
            docs.FillDocuments(dt, session, false, null, MEKM3.TreeTypes.User);
            Assert.Equal(new[] { "a", "b" }, Names(dt));
            docs.FillDocuments(dt, session, true, null, MEKM3.TreeTypes.User);
            Assert.Equal(new[] { "a", "b", "c" }, Names(dt));
            docs.FillDocuments(dt, session, false, "Scan", MEKM3.TreeTypes.User);
            Assert.Equal(new[] { "a" }, Names(dt));
            docs.FillDocuments(dt, session, true, "Scan", MEKM3.TreeTypes.User);
            Assert.Equal(new[] { "a", "c" }, Names(dt));
        }

        [Fact]
        public void FillInvoiceDocuments_PicksTheDateRangeAndType()
        {
            Guid invoice = Guid.NewGuid();
            Add("a", "Scan", invoice, MEKM3.DocumentTypes.Invoice);
            Add("b", "Letter", invoice, MEKM3.DocumentTypes.Invoice);
            var dt = new DataSetDocuments.DocumentsListDataTable();
            // The window of one day either side of now includes the documents just added. The
            // third call's window starts after now, so it must find nothing.
            DateTime now = DateTime.Now;

            docs.FillInvoiceDocuments(dt, invoice, null, now.AddDays(-1), now.AddDays(1));
            Assert.Equal(new[] { "a", "b" }, Names(dt));
            docs.FillInvoiceDocuments(dt, invoice, "Letter", now.AddDays(-1), now.AddDays(1));
            Assert.Equal(new[] { "b" }, Names(dt));
            docs.FillInvoiceDocuments(dt, invoice, null, now.AddDays(1), now.AddDays(2));
            Assert.Empty(dt);
        }

        [Fact]
        public void UnCryptDocumentsList_DecryptsNamesWithAKeyAndShowsLabelsWithout()
        {
            Add("a");
            var dt = new DataSetDocuments.DocumentsListDataTable();

            // With service mode off and a key set, the names come back decrypted.
            docs.FillDocumentsByParentID(dt, parent, false, User);
            Assert.Equal("Admin", dt[0].OwnerName);
            Assert.Equal("Erika Muster", dt[0].ParentName);

            // In service mode, the owner shows as a label built from UserNr 7 instead of the
            // decrypted name.
            MEKM3.ServiceMode.Active = true;
            docs.FillDocumentsByParentID(dt, parent, false, User);
            Assert.Equal("Softwareuser 7", dt[0].OwnerName);
            Assert.Equal("[00000000FF]", dt[0].ParentName);

            MEKM3.ServiceMode.Active = false;
            // Without a key, the owner still gets the label; the next test's constructor restores
            // K.
            MekmCrypt.K = null;
            docs.FillDocumentsByParentID(dt, parent, false, User);
            Assert.Equal("Softwareuser 7", dt[0].OwnerName);
        }

        [Fact]
        public void UnCryptDocumentsList_ShowsCryptedForAMissingUser()
        {
            var dt = new DataSetDocuments.DocumentsListDataTable();
            // Values follow the column order of DocumentsListDataTable. The row names the parent
            // user and a random owner GUID that has no Users row.
            dt.Rows.Add(Guid.NewGuid(), "a", Guid.Empty, "Scan", "", parent, (byte)1, Guid.NewGuid(), "x", true, "y", true, "a", 1, null);

            docs.UnCryptDocumentsList(dt);

            Assert.Equal("Crypted", dt[0].OwnerName);
            Assert.Equal("Erika Muster", dt[0].ParentName);
        }

        [Fact]
        public void AddDocument_EncryptsUserAndInvoiceContentAndAuditsTheInsert()
        {
            // This overload takes a TreeTypes and no document GUID; the parent here has a key2.
            Guid withKey2 = docs.AddDocument(MEKM3.TreeTypes.User, parent, "a", "Scan", "", Content, 21, 3, owner);
            Guid withoutKey2 = Add("b", Parent: owner);
            Guid invoice = Add("c", Parent: Guid.NewGuid(), ParentType: MEKM3.DocumentTypes.Invoice);
            // A type that is neither User nor Invoice, whose content is expected to be stored
            // unchanged.
            Guid other = Add("d", Parent: Guid.NewGuid(), ParentType: (MEKM3.DocumentTypes)9);

            foreach (Guid id in new[] { withKey2, withoutKey2, invoice })
            {
                // The raw row differs from the input while GetDocument returns the plain bytes, so
                // the content is stored encrypted.
                Assert.NotEqual(Content, docs.GetDocumentRow(id).Document);
                Assert.Equal(Content, docs.GetDocument(id));
            }
            Assert.Equal(Content, docs.GetDocumentRow(other).Document);
            Assert.Equal(Content, docs.GetDocument(other));

            List<string> trace = Trace(withKey2);
            // One insert writes five trace rows, all under a single StepID.
            Assert.Equal(5, trace.Count);
            Assert.Single(trace.Select(t => t.Split('|')[0]).Distinct());
            Assert.Contains(trace, t => t.EndsWith("|0|Documents.Name||a"));
            // An unknown id gives null instead of throwing.
            Assert.Null(docs.GetDocument(Guid.NewGuid()));
        }

        [Fact]
        public void EditDocument_AuditsOnlyChangedFieldsAndNothingForAnUnknownDocument()
        {
            Guid id = Add("a");
            Guid unknown = Guid.NewGuid();

            // Type and description match what Add stored, so only the name changes and only one
            // edit row is expected.
            docs.EditDocument(id, parent, "renamed", Guid.Empty, "Scan", "about a", owner);
            // An unknown document must write no trace rows.
            docs.EditDocument(unknown, parent, "x", Guid.Empty, "Scan", "", owner);

            Assert.Equal("renamed", docs.GetDocumentRow(id).Name);
            Assert.Single(Trace(id), t => t.Contains("|1|"));
            Assert.Contains(Trace(id), t => t.EndsWith("|1|Documents.Name|a|renamed"));
            Assert.Empty(Trace(unknown));

            // Type and description start as null. Editing them to values counts as two changes,
            // while the unchanged name adds none.
            Guid bare = docs.AddDocument(User, Guid.NewGuid(), parent, "b", null, null, Content, 21, 3, owner);
            docs.EditDocument(bare, parent, "b", Guid.Empty, "Scan", "described", owner);
            Assert.Equal(2, Trace(bare).Count(t => t.Contains("|1|")));
        }

        [Fact]
        public void DeleteDocument_KeepsTheRowAsDeletedAndAuditsIt()
        {
            Guid id = Add("a");
            Guid unknown = Guid.NewGuid();

            // Deleting one document writes four rows with action 2, and the row stays readable.
            docs.DeleteDocument(id, parent, owner);
            docs.DeleteDocument(unknown, parent, owner);

            Assert.NotNull(docs.GetDocumentRow(id));
            Assert.Equal(4, Trace(id).Count(t => t.Contains("|2|")));
            Assert.Empty(Trace(unknown));
        }

        [Fact]
        public void DeleteAllDocuments_AuditsAllInOneStep()
        {
            Guid a = Add("a"), b = Add("b"), c = Add("c", Parent: owner);

            // Deletes a and b under the parent. Eight rows sharing one StepID show that both
            // documents are audited in a single step.
            docs.DeleteAllDocuments(parent, User, owner);
            // This overload writes into a step the caller opened on a separate MekmDt and deletes
            // the owner's document c.
            using (MekmDB.MekmDt.ManualStep step = new MekmDB.MekmDt(Cs).AddManualStep(owner, MekmDB.MekmDt.TraceActions.Delete, MekmDB.MekmDt.Tables.Documents))
                docs.DeleteAllDocuments(step, owner, User, owner);

            // No undeleted documents remain for either user of the session.
            Assert.Equal(0, docs.CountDocumentsBySession(session, MEKM3.TreeTypes.User));
            List<string> deletes = Trace(a).Concat(Trace(b)).Where(t => t.Contains("|2|")).ToList();
            Assert.Equal(8, deletes.Count);
            Assert.Single(deletes.Select(t => t.Split('|')[0]).Distinct());
            Assert.Equal(4, Trace(c).Count(t => t.Contains("|2|")));
        }

        [Fact]
        public void GetDocumentRow_GivesTheRowOrNull()
        {
            Guid id = Add("a");

            Assert.Equal("about a", docs.GetDocumentRow(id).Description);
            Assert.Null(docs.GetDocumentRow(Guid.NewGuid()));
        }

        [Fact]
        public void Transaction_RunsTheCallsInTheCallersTransaction()
        {
            using (SqlConnection connection = new SqlConnection(Cs))
            {
                connection.Open();
                // Rollback runs first, then commit, on the same open connection.
                foreach (bool commit in new[] { false, true })
                {
                    Guid id;
                    using (SqlTransaction tr = connection.BeginTransaction())
                    using (Documents inner = new Documents(connection, new MekmDB.MekmDt(Cs)))
                    {
                        // Set before any call so that the insert and the read run inside tr.
                        inner.Transaction = tr;
                        id = inner.AddDocument(User, Guid.NewGuid(), parent, "a", "Scan", "", Content, 21, 3, owner);
                        // The read inside the transaction sees its own uncommitted insert.
                        Assert.Equal(Content, inner.GetDocument(id));
                        if (commit)
                            tr.Commit();
                        else
                            tr.Rollback();
                    }
                    // docs uses its own connection and reads only after the transaction has ended.
                    // The row exists only after a commit.
                    Assert.Equal(commit, docs.GetDocumentRow(id) != null);
                }
            }
        }

        [Fact]
        public void Dispose_LeavesTheCallersConnectionOpen()
        {
            using (SqlConnection connection = new SqlConnection(Cs))
            {
                connection.Open();
                // A Documents built on a caller's connection must leave it open when disposed.
                new Documents(connection, new MekmDB.MekmDt(Cs)).Dispose();

                Assert.Equal(System.Data.ConnectionState.Open, connection.State);
            }
        }
    }
}
