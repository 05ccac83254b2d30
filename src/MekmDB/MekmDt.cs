/*
 * Records audit entries in memory and writes them as Trace rows only when a step is disposed.
 * MekmDt just holds the connection string and passes it to each step that AddManualStep creates. A
 * step is created, filled through AddManualTrace and then disposed. Every row it writes shares one
 * new step ID and the step's user, action and table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace MekmDB
{
    /// <summary>
    /// The audit trail. Each <see cref="ManualStep"/> collects entries and writes them to the Trace
    /// table under one step ID when it is disposed, on a connection of its own.
    /// </summary>
    public class MekmDt
    {
        /// <summary>
        /// Stored as byte in Trace.TraceAction: Insert 0, Update 1, Delete 2, so reordering changes
        /// the stored numbers.
        /// </summary>
        public enum TraceActions : byte { Insert, Update, Delete }

        public enum Tables : byte { Documents }

        private string connectionString;

        public MekmDt(string ConnectionString)
        {
            connectionString = ConnectionString;
        }

        public ManualStep AddManualStep(Guid User, TraceActions Action, Tables Table)
        {
            return new ManualStep(connectionString, User, Action, Table);
        }

        public class ManualStep : IDisposable
        {
            private string connectionString;
            private Guid user;
            private TraceActions action;
            private Tables table;
            /// <summary>
            /// Each entry holds Field, ElementID, ParentID, old text and new text, in the index
            /// order that Dispose reads.
            /// </summary>
            private List<object[]> entries = new List<object[]>();

            internal ManualStep(string ConnectionString, Guid User, TraceActions Action, Tables Table)
            {
                connectionString = ConnectionString;
                user = User;
                action = Action;
                table = Table;
            }

            public void AddManualTrace(string Field, Guid ElementID, Guid ParentID, object OldValue, object NewValue)
            {
                entries.Add(new object[] { Field, ElementID, ParentID, Text(OldValue), Text(NewValue) });
            }

            private static object Text(object Value)
            {
                // Null becomes DBNull so the row gets SQL NULL; the invariant culture keeps values
                // stable, so 1.5 is always written as "1.5", never "1,5".
                return Value == null ? DBNull.Value : (object)Convert.ToString(Value, CultureInfo.InvariantCulture);
            }

            public void Dispose()
            {
                // A step without entries opens no connection and writes nothing.
                if (entries.Count == 0)
                    return;

                Guid stepID = Guid.NewGuid();
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // Rows are inserted one by one on one connection; if an insert throws, the
                    // rows before it stay and the entries are not cleared.
                    foreach (object[] entry in entries)
                    {
                        using (SqlCommand cmd = new SqlCommand("INSERT INTO Trace (StepID, UserID, TraceAction, TraceTable, Field, ElementID, ParentID, OldValue, NewValue) " +
                            "VALUES (@StepID, @UserID, @TraceAction, @TraceTable, @Field, @ElementID, @ParentID, @OldValue, @NewValue)", connection))
                        {
                            cmd.Parameters.AddWithValue("@StepID", stepID);
                            cmd.Parameters.AddWithValue("@UserID", user);
                            cmd.Parameters.AddWithValue("@TraceAction", (byte)action);
                            cmd.Parameters.AddWithValue("@TraceTable", (byte)table);
                            cmd.Parameters.AddWithValue("@Field", entry[0]);
                            cmd.Parameters.AddWithValue("@ElementID", entry[1]);
                            cmd.Parameters.AddWithValue("@ParentID", entry[2]);
                            cmd.Parameters.AddWithValue("@OldValue", entry[3]);
                            cmd.Parameters.AddWithValue("@NewValue", entry[4]);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                // Clearing makes a second Dispose return at the empty check instead of writing the
                // rows again.
                entries.Clear();
            }
        }
    }
}
