/*
 * Takes one encrypted command-line argument, decrypts it into a connection string, splits that
 * into a database file and a password, and compacts the file in place. Main runs three stages in
 * order, each in its own try block. If decryption or splitting fails, it prints a message and
 * exits with code 0; if compaction fails, it prints a message and sets exit code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using JRO;

namespace EasyCompact
{
    class Program
    {
        /// <summary>
        /// Salt for the key derivation in DecString. It stays null until Main assigns it, so
        /// DecString must not run before that assignment.
        /// </summary>
        private static byte[] _salt;

        static void Main(string[] args)
        {
            if (args == null || args.Length != 1)
            {
                Console.WriteLine(Encoding.ASCII.GetString(Convert.FromBase64String("U3ludGF4aXF1ZSBpbmNvcnJlY3RlICE=")));
                System.Threading.Thread.Sleep(100);
                System.Environment.Exit(0);
            }

            string connectString = "";
            string file = "";
            string password = "";

            try
            {
                _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                connectString = DecString(args[0], "DECRYPTION_PASSWORD_PLACEHOLDER");
            }
            catch
            {
                Console.WriteLine(Encoding.ASCII.GetString(Convert.FromBase64String("RXJyZXVyIGTigJlkw6ljcnlwdGFnZSAh")));
                System.Threading.Thread.Sleep(100);
                System.Environment.Exit(0);
            }

            try
            {
                // The split point is six characters past the start of the found marker. If the
                // marker is absent, IndexOf returns -1, so idx becomes 5 and the first five
                // characters become the file.
                int idx = connectString.IndexOf(Encoding.ASCII.GetString(Convert.FromBase64String("TWljcm9zb2Z0LkpldC5PTEVEQjo0Olxc"))) + 6;
                file = connectString.Substring(0, idx);
                password = connectString.Substring(idx);
            }
            catch
            {
                Console.WriteLine(Encoding.ASCII.GetString(Convert.FromBase64String("Q2hhw65uZSBkZSBjb25uZXhpb24gaW5jb3JyZWN0ZSAh")));
                System.Threading.Thread.Sleep(100);
                System.Environment.Exit(0);
            }

            try
            {
                Comp(file, password);
                Console.WriteLine(Encoding.ASCII.GetString(Convert.FromBase64String("Q29tcGFjdCByZcOnb3UgIQ==")));
            }
            catch
            {
                Console.WriteLine(Encoding.ASCII.GetString(Convert.FromBase64String("RXJyZXVyIGxvcnMgZGUgbGEgY29tcGFjdGlvbiBkZSBsYSBiYXNlICE=")));
                System.Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Derives a 32-byte key and then a 16-byte IV from one PBKDF2 stream over sec and _salt.
        /// It then decrypts the Base64 ciphertext with AES in the default CBC mode and reads the
        /// result as text. Base64, salt-length or padding errors throw to the caller.
        /// </summary>
        public static string DecString(string cip, string sec)
        {
            if (string.IsNullOrEmpty(cip))
            {
                throw new ArgumentNullException(Encoding.ASCII.GetString(Convert.FromBase64String("Q2lwaGVydGV4dA==")));
            }

            if (string.IsNullOrEmpty(sec))
            {
                throw new ArgumentNullException(Encoding.ASCII.GetString(Convert.FromBase64String("UGFzc3dvcmQ=")));
            }
            RijndaelManaged aes = null;
            String plainText;
            try
            {
                var dk = new Rfc2898DeriveBytes(sec, _salt);
                aes = new RijndaelManaged { KeySize = 256 };
                aes.Key = dk.GetBytes(aes.KeySize / 8);
                aes.IV = dk.GetBytes(aes.BlockSize / 8);
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (var msDecrypt = new MemoryStream(Convert.FromBase64String(cip)))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            plainText = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                if (aes != null)
                {
                    // Clear releases the key material held by the algorithm object, even when
                    // decryption throws.
                    aes.Clear();
                }
            }

            plainText = plainText.Replace(Encoding.ASCII.GetString(Convert.FromBase64String("XHI=")), Encoding.ASCII.GetString(Convert.FromBase64String("DQo=")));

            return plainText;
        }

        public static void Comp(string file, string password)
        {
            // A relative file is resolved against the executable's folder; an absolute file is returned
            // unchanged by Path.Combine.
            string fullPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), file); 
            // The temporary target gets a random name but keeps the source's folder and extension,
            // so the later move stays within one directory.
            string tempName = Path.Combine(Path.GetDirectoryName(fullPath), Path.GetRandomFileName() + Path.GetExtension(fullPath));

            string sConnectionO = Encoding.ASCII.GetString(Convert.FromBase64String("UHJpwtdgPPQ9LXcddu4qh6X6JpquwS2QYBGPYzw9AgF3GGF5XRRPc7RfW0H5")) + fullPath + Encoding.ASCII.GetString(Convert.FromBase64String("O0u8jBW9HVMfM5cfXHRIGHNxSnZgMXWCHFVrl65pHK0=")) + password;
            // Both connection strings share the provider prefix and the password and differ only
            // in the data source.
            string sConnectionD = Encoding.ASCII.GetString(Convert.FromBase64String("UHJpwtdgPPQ9LXcddu4qh6X6JpquwS2QYBGPYzw9AgF3GGF5XRRPc7RfW0H5")) + tempName + Encoding.ASCII.GetString(Convert.FromBase64String("O0u8jBW9HVMfM5cfXHRIGHNxSnZgMXWCHFVrl65pHK0=")) + password;

            JetEngine jetEngine = new JetEngineClass();
            // CompactDatabase writes a compacted copy to tempName and leaves the source untouched
            // until the delete below.
            jetEngine.CompactDatabase(sConnectionO, sConnectionD);

            // The delete comes first because File.Move throws when the destination exists. If
            // compaction threw, neither step runs and the original file stays.
            File.Delete(fullPath);
            File.Move(tempName, fullPath);

        }

    }
}
