/*
 * Runs one round trip through the document store for the file named by the only argument. A new
 * user row is written first, and its ID then serves as both parent and owner of the stored zip.
 * The list, the read-back and the byte comparison all use that ID and the document ID that
 * AddDocument returns. The exit code is 0 on a match, 1 on a difference and 2 on wrong usage.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MekmAes;
using RenneMex;

namespace Example
{
    /// <summary>
    /// Stores the file named on the command line for a sample user, lists the user's documents,
    /// reads the file back and unzips it into the folder "unzipped".
    /// </summary>
    class Program
    {
        static byte[] NewKey()
        {
            using (Aes aes = Aes.Create())
                return aes.Key;
        }

        static string Crypt(byte[] Key, string Text)
        {
            using (MekmCrypt crypt = new MekmCrypt(Key))
                return Convert.ToBase64String(crypt.Encrypt(Encoding.UTF8.GetBytes(Text)));
        }

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe FILE");
                return 2;
            }
            string cs = ConfigurationManager.ConnectionStrings["RenneMex.Properties.Settings.lannezoDB37ConnectionString"].ConnectionString;

            // The program loads its default key; each user has key1 for the names and key2 for the content.
            MekmCrypt.K = NewKey();
            Guid user = Guid.NewGuid();
            byte[] key1 = NewKey();
            using (SqlConnection connection = new SqlConnection(cs))
            using (SqlCommand cmd = new SqlCommand("INSERT INTO Users (UserID, UserNr, UserType, Firstname, Lastname, Crypted, key1, key2) " +
                "VALUES (@UserID, 1, 1, @Firstname, @Lastname, 1, @key1, @key2)", connection))
            {
                cmd.Parameters.AddWithValue("@UserID", user);
                // Stored as Base64 of IV plus ciphertext: "Erika" is 5 UTF-8 bytes, padded to one
                // 16-byte block, and with the 16-byte IV gives 32 bytes, which is 44 Base64
                // characters.
                cmd.Parameters.AddWithValue("@Firstname", Crypt(key1, "Erika"));
                cmd.Parameters.AddWithValue("@Lastname", Crypt(key1, "Mustermann"));
                cmd.Parameters.AddWithValue("@key1", key1);
                // key2 is kept only in this row; the DocumentsView query fetches it again by
                // joining Users on the document's ParentID.
                cmd.Parameters.AddWithValue("@key2", NewKey());
                connection.Open();
                cmd.ExecuteNonQuery();
            }
            Console.WriteLine("added user " + user);

            string name = Path.GetFileName(args[0]);
            byte[] input = File.ReadAllBytes(args[0]);
            byte[] zip = LannezoZipDocuments.GetZipArray(args[0]);
            Console.WriteLine("zipped " + name + ": " + input.Length + " -> " + zip.Length + " bytes");

            using (Documents docs = new Documents(cs, new MekmDB.MekmDt(cs)))
            {
                // TreeTypes.User and DocumentTypes.User are both 1, so the listing by
                // DocumentTypes.User below finds this document under the same parent.
                Guid id = docs.AddDocument(MEKM3.TreeTypes.User, user, name, "Example", "stored by the example",
                    zip, input.Length, zip.Length, user);
                Console.WriteLine("stored document " + id);

                DataSetDocuments.DocumentsListDataTable list = new DataSetDocuments.DocumentsListDataTable();
                docs.FillDocumentsByParentID(list, user, false, MEKM3.DocumentTypes.User);
                foreach (DataSetDocuments.DocumentsListRow row in list)
                    Console.WriteLine("listed: " + row.Name + " (" + row.Type + ", " + row.FileSize + " bytes) owner " + row.OwnerName);

                byte[] back = docs.GetDocument(id);
                string file;
                using (LannezoZipDocuments zips = new LannezoZipDocuments())
                    file = zips.UnZipArray(null, back, Path.Combine("unzipped", name), true, false);
                // The input was read before zipping, so a match shows that zip, store, read and
                // unzip together returned the original bytes.
                bool same = File.ReadAllBytes(file).SequenceEqual(input);
                Console.WriteLine("unzipped to " + Path.GetFullPath(file) + (same ? ", equal to the input" : ", DIFFERENT from the input"));
                return same ? 0 : 1;
            }
        }
    }
}
