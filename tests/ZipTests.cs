/*
 * Tests LannezoZipDocuments: static helpers that zip and unzip in memory, and instance methods
 * that write files into a RenneMex folder under the system temp path. Archives are read back with
 * SharpZipLib's ZipFile through Entry, which also requires exactly one entry. The instance tests
 * rely on construction and disposal removing files, but not subfolders, from that folder, so the
 * class joins the TempFolder collection and xUnit won't run it alongside other members of that
 * collection. The password tests answer the real frmEnterPassword dialog from a WinForms timer.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RenneMex.Tests
{
    [Collection("TempFolder")]
    public class ZipTests
    {
        static readonly string Temp = Path.Combine(Path.GetTempPath(), "RenneMex");
        /// <summary>
        /// The test assembly's own file serves as a real file on disk to zip.
        /// </summary>
        static readonly string Dll = typeof(ZipTests).Assembly.Location;
        /// <summary>
        /// Filled by UnZipAnswering with each dialog's prompt, then read by the test after the call
        /// returns.
        /// </summary>
        static readonly List<string> Labels = new List<string>();

        static ZipEntry Entry(byte[] Zip)
        {
            using (ZipFile z = new ZipFile(new MemoryStream(Zip)))
                return z.Cast<ZipEntry>().Single();
        }

        static byte[] Bytes(string Text)
        {
            return Encoding.UTF8.GetBytes(Text);
        }

        [Fact]
        public void ZipBytesOrStream()
        {
            // The entry keeps only the file name, with the folder part removed.
            Assert.Equal("a.txt", Entry(LannezoZipDocuments.GetZipArray(Bytes("a"), "x/y/a.txt")).Name);
            // The stream overload, here with 70000 zero bytes.
            Assert.Equal("b", Entry(LannezoZipDocuments.GetZipArray(new MemoryStream(new byte[70000]), "b")).Name);
        }

        [Fact]
        public void ZipFileAesOnlyWithPassword()
        {
            // Null and empty passwords both give a plain entry; only a non-empty one gives AES
            // with a 256-bit key.
            foreach (string pw in new[] { null, "", "pw" })
            {
                ZipEntry e = Entry(LannezoZipDocuments.GetZipArray(Dll, pw));
                Assert.Equal("RenneMex.Tests.dll", e.Name);
                Assert.Equal(pw == "pw", e.IsCrypted);
                Assert.Equal(pw == "pw" ? 256 : 0, e.AESKeySize);
            }
        }

        [Fact]
        public void UnZipToBytes()
        {
            // Both a short text and a 120000-byte buffer must round-trip unchanged.
            foreach (byte[] data in new[] { Bytes("hello"), new byte[120000] })
                Assert.Equal(data, LannezoZipDocuments.UnZipArray(LannezoZipDocuments.GetZipArray(data, "d"), "d"));
        }

        [Fact]
        public void SizeMismatchOrEmptyArchiveGivesNull()
        {
            byte[] bad = LannezoZipDocuments.GetZipArray(Bytes("hello"), "e.txt");
            // Raises the Zip64 sizes of the local and the central header.
            bad[39]++;
            // Per the ZIP format, the four bytes six from the end of the end-of-central-directory
            // record hold the central directory's offset.
            bad[BitConverter.ToInt32(bad, bad.Length - 6) + 55]++;
            // An end-of-central-directory record with no entries and no comment, 22 bytes in all.
            byte[] empty = Bytes("PK\x05\x06" + new string('\0', 18));
            using (var z = new LannezoZipDocuments())
            {
                foreach (byte[] zip in new[] { bad, empty })
                {
                    Assert.Null(LannezoZipDocuments.UnZipArray(zip, "e.txt"));
                    Assert.Null(z.UnZipArray(null, zip, "e.txt", false, false));
                }
                // A failed extraction must leave no file behind.
                Assert.Empty(Directory.GetFiles(Temp));
            }
        }

        [Fact]
        public void UnZipToFileNaming()
        {
            byte[] zip = LannezoZipDocuments.GetZipArray(Bytes("pdf"), "a.pdf");
            string a = Path.Combine(Temp, "a.pdf");
            using (var z = new LannezoZipDocuments())
            {
                // The last argument true makes the file read-only. A second extraction with the
                // fourth argument false avoids the taken name by adding "(1)", while true reuses
                // the original path.
                Assert.Equal(a, z.UnZipArray(null, zip, "a.pdf", false, true));
                Assert.True(File.GetAttributes(a).HasFlag(FileAttributes.ReadOnly));
                Assert.Equal(Path.Combine(Temp, "a(1).pdf"), z.UnZipArray(null, zip, "a.pdf", false, false));
                Assert.Equal(a, z.UnZipArray(null, zip, "a.pdf", true, false));
                Assert.Equal("pdf", File.ReadAllText(a));
            }
        }

        [Fact]
        public void SaveNaming()
        {
            string f = Path.Combine(Temp, "s", "f.pdf");
            using (var z = new LannezoZipDocuments())
            {
                // Save also creates the missing subfolder s.
                Assert.Equal(f, z.Save(Bytes("1"), f, true, true));
                Assert.True(File.GetAttributes(f).HasFlag(FileAttributes.ReadOnly));
                Assert.Equal(Path.Combine(Temp, "s", "f(1).pdf"), z.Save(Bytes("2"), f, false, false));
                // With the third argument true, the read-only file is overwritten, as the content
                // "3" shows.
                Assert.Equal(f, z.Save(Bytes("3"), f, true, false));
                Assert.Equal("3", File.ReadAllText(f));
            }
            // Clearing the temp folder removes only files, so the test deletes its own subfolder.
            Directory.Delete(Path.Combine(Temp, "s"), true);
        }

        [Fact]
        public void TempFolderCleared()
        {
            string kept = Path.Combine(Directory.CreateDirectory(Path.Combine(Temp, "sub")).FullName, "k");
            File.WriteAllText(kept, "k");
            File.WriteAllText(Path.Combine(Temp, "old"), "o");
            using (var z = new LannezoZipDocuments())
            {
                // The constructor has already removed the loose file "old".
                Assert.Empty(Directory.GetFiles(Temp));
                // A bare file name is saved into the temp folder.
                Assert.Equal(Path.Combine(Temp, "new"), z.Save(Bytes("n"), "new", false, true));
            }
            // Disposing removes files again but keeps the file in the subfolder.
            Assert.Empty(Directory.GetFiles(Temp));
            Assert.True(File.Exists(kept));
            Directory.Delete(Path.Combine(Temp, "sub"), true);
        }

        // A timer on this thread types each answer into the real dialog.
        static string UnZipAnswering(params string[] Answers)
        {
            Labels.Clear();
            // The timer can tick again before an answered dialog closes; remembering it prevents
            // answering the same dialog twice.
            Form last = null;
            // A Windows Forms timer ticks on this thread through the message loop, which keeps
            // running while the modal dialog is shown.
            using (Timer t = new Timer { Interval = 100 })
            {
                t.Tick += (s, e) =>
                {
                    Form f = Application.OpenForms.OfType<frmEnterPassword>().FirstOrDefault(o => o != last && o.Visible);
                    if (f == null)
                        return;
                    last = f;
                    Labels.Add(f.Controls.OfType<Label>().Single().Text);
                    // The answers are used in order, and a null answer presses Cancel instead of
                    // OK.
                    f.Controls.OfType<TextBox>().Single().Text = Answers[Labels.Count - 1];
                    (Answers[Labels.Count - 1] == null ? f.CancelButton : f.AcceptButton).PerformClick();
                };
                t.Start();
                // The archive is encrypted with "pw", so extraction must ask for the password; the
                // timer is disposed after the call returns.
                return new LannezoZipDocuments().UnZipArray(null, LannezoZipDocuments.GetZipArray(Dll, "pw"), "p", false, false);
            }
        }

        [Fact]
        public void WrongPasswordAsksAgain()
        {
            // A wrong first answer leads to a second prompt, and the right one extracts the
            // original bytes.
            Assert.Equal(File.ReadAllBytes(Dll), File.ReadAllBytes(UnZipAnswering("wrong", "pw")));
            Assert.Equal(2, Labels.Count);
            // The second prompt's text differs from the first.
            Assert.NotEqual(Labels[0], Labels[1]);
        }

        [Fact]
        public void CancelGivesEmpty()
        {
            // Cancelling the dialog gives an empty string instead of a path.
            Assert.Equal("", UnZipAnswering((string)null));
        }
    }
}
