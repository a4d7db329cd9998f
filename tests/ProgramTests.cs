/*
 * Runs EasyCompact.exe from the test output folder, passing a database name plus "secret",
 * AES-encrypted and Base64-encoded. Each run must print exactly one line and end with the expected
 * exit code. Listing snapshots the folder's file names and bytes before and after, so any file
 * left behind or changed fails the test. CompactFresh writes a database file, runs the exe on it
 * and always deletes the file afterwards. Comparing printed lines requires success and each
 * refusal to print different text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EasyCompact.Tests
{
    // Runs EasyCompact.exe as its caller does, from the folder that the build copies it to.
    public class ProgramTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        // Encrypts as DecString decrypts, with the password and salt literals of Program.cs.
        private static string Encrypt(string text)
        {
            // Key and IV come from one derived stream in order: the first 32 bytes, then the next
            // 16. Swapping the two calls changes both values.
            var dk = new Rfc2898DeriveBytes("DECRYPTION_PASSWORD_PLACEHOLDER", Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            using (var aes = Aes.Create())
            {
                aes.Key = dk.GetBytes(32);
                aes.IV = dk.GetBytes(16);
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // Aes defaults to CBC with PKCS7 padding, so the 11 bytes of "a.mdbsecret" become
                // one 16-byte block, which is 24 Base64 characters.
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        private static string Listing()
        {
            // Sorting makes the snapshot independent of enumeration order, and Base64 contents
            // catch changed bytes as well as added or removed files.
            return string.Join("\n", Directory.GetFiles(Folder).OrderBy(f => f)
                .Select(f => Path.GetFileName(f) + " " + Convert.ToBase64String(File.ReadAllBytes(f))));
        }

        // Returns the one line the run prints; it must exit with exitCode.
        private static string Run(string argument, int exitCode = 0)
        {
            var start = new ProcessStartInfo(Path.Combine(Folder, "EasyCompact.exe"), argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Reading to the end before WaitForExit stops the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(exitCode, process.ExitCode);
                // RemoveEmptyEntries drops the text after the final newline, so a single WriteLine
                // yields one entry.
                string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Single(lines);
                return lines[0];
            }
        }

        private static string CompactFresh(string database)
        {
            // The contents include the name, so each database's bytes differ.
            File.WriteAllBytes(Path.Combine(Folder, database), Encoding.ASCII.GetBytes("database " + database));
            try
            {
                string before = Listing();
                string line = Run(Encrypt(database + "secret"));
                Assert.Equal(before, Listing());
                return line;
            }
            finally
            {
                File.Delete(Path.Combine(Folder, database));
            }
        }

        [Fact]
        public void CompactsTheDatabaseBesideTheExeAndPutsItBack()
        {
            string success = CompactFresh("a.mdb");
            // z.mdb is never created, so this run must fail with exit code 1 and print a line
            // different from the success line.
            Assert.NotEqual(Run(Encrypt("z.mdbsecret"), 1), success);
        }

        [Fact]
        public void EachRefusalLeavesTheFolderAsItWasAndPrintsItsOwnLine()
        {
            string before = Listing();
            string[] lines =
            {
                Run(""),
                Run("not-base64!"),
                Run(Encrypt("abc")),
                Run(Encrypt("z.mdbsecret"), 1)
            };
            Assert.Equal(before, Listing());
            // Four refusal lines and one success line must give five distinct values; if two
            // printed the same text, Distinct would give four and the test would fail.
            Assert.Equal(5, lines.Concat(new[] { CompactFresh("b.mdb") }).Distinct().Count());
        }
    }
}
