/*
 * Builds a signed update store for tests and drives the launcher the way a user would. PhatHanh
 * cuts each file into 1024-byte chunks stored under manh/<first two hex chars>/<hash>, deflating
 * every other chunk. It then writes manifest.json, a copy in lich_su and a base64 signature made
 * with the shared key Khoa. CapNhat reads that manifest back through BoCapNhat.TaiManifest using
 * the public key KhoaCong and applies it to a game folder, and KhopBan checks the resulting bytes.
 * ChayExe runs a copy of TormeTo.exe with its own tormeto.ini, and ChoGame polls for chay.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Evlevan
{
    /// <summary>Tro giup cho test: kho ky bang khoa rieng cua test, chay TormeTo.exe nhu nguoi dung.</summary>
    static class Thu
    {
        /// <summary>
        /// A new 2048-bit key is made for each test process, so a store signed here verifies only
        /// against the KhoaCong of that same process.
        /// </summary>
        public static readonly RSACryptoServiceProvider Khoa = new RSACryptoServiceProvider(2048);
        public static readonly string KhoaCong = Khoa.ToXmlString(false);
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Tam()
        {
            // The Guid in "N" format is 32 hex characters without dashes, so every call gets its
            // own folder.
            string d = Path.Combine(Path.GetTempPath(), "tormeto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Sha(byte[] b)
        {
            // Lowercase hex with dashes removed, for example bytes AB-01 become "ab01"; chunk file
            // names use this form.
            using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] NgauNhien(int n, int hat)
        {
            byte[] b = new byte[n];
            // A seeded Random gives the same bytes for the same (n, hat), so test data repeats
            // across runs.
            new Random(hat).NextBytes(b);
            return b;
        }

        /// <summary>Ghi mot ban vao kho: manh (xen ke nen deflate), manifest.json, manifest.sig, lich_su.</summary>
        public static void PhatHanh(string kho, string phienBan, Dictionary<string, byte[]> tep, Dictionary<string, object> them = null)
        {
            const int kt = 1024;
            var files = new List<object>();
            int so = 0;
            foreach (var kv in tep)
            {
                var c = new List<object>();
                for (int o = 0; o < kv.Value.Length; o += kt)
                {
                    byte[] m = kv.Value.Skip(o).Take(kt).ToArray();
                    // The counter so runs across all files, so the alternation continues over file
                    // boundaries: two 1500-byte files give chunks that are compressed, plain,
                    // compressed, plain.
                    bool nen = so++ % 2 == 0;
                    byte[] luu = m;
                    if (nen)
                        using (var ms = new MemoryStream())
                        {
                            // The DeflateStream must be disposed before ms.ToArray() so its final
                            // block is flushed into ms.
                            using (var d = new DeflateStream(ms, CompressionMode.Compress)) d.Write(m, 0, m.Length);
                            luu = ms.ToArray();
                        }
                    // Chunks are named by the hash of their uncompressed bytes, and the first two
                    // hex characters select the subfolder.
                    string h = Sha(m), thu = Path.Combine(kho, "manh", h.Substring(0, 2));
                    Directory.CreateDirectory(thu);
                    File.WriteAllBytes(Path.Combine(thu, h), luu);
                    // Each chunk record holds the hash, the raw length, the stored length and a
                    // compressed flag of 1 or 0.
                    c.Add(new object[] { h, m.Length, luu.Length, nen ? 1 : 0 });
                }
                files.Add(new Dictionary<string, object> { { "p", kv.Key }, { "h", Sha(kv.Value) }, { "s", kv.Value.Length }, { "c", c } });
            }
            // The launcher entry hashes the running test host executable and lists no chunks.
            byte[] exe = File.ReadAllBytes(Application.ExecutablePath);
            var man = new Dictionary<string, object>
            {
                { "phien_ban", phienBan }, { "kich_thuoc_manh", kt }, { "giu_lai", new string[0] }, { "file", files },
                { "chay", new Dictionary<string, object> { { "thu_muc", "element" }, { "exe", "element/elementclient.exe" }, { "tham_so", "startbypatcher game:evlevan" } } },
                { "launcher", new Dictionary<string, object> { { "p", "TormeTo.exe" }, { "h", Sha(exe) }, { "s", exe.Length }, { "c", new object[0] } } }
            };
            // Keys in them replace or add top-level manifest keys after the defaults are set.
            if (them != null) foreach (var kv in them) man[kv.Key] = kv.Value;
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(man));
            Directory.CreateDirectory(Path.Combine(kho, "lich_su"));
            File.WriteAllBytes(Path.Combine(kho, "manifest.json"), json);
            File.WriteAllBytes(Path.Combine(kho, "lich_su", phienBan + ".json"), json);
            // The signature covers exactly the json bytes written to disk; the lock serialises use
            // of the shared key.
            lock (Khoa) File.WriteAllText(Path.Combine(kho, "manifest.sig"), Convert.ToBase64String(Khoa.SignData(json, "SHA256")));
        }

        /// <summary>Doc manifest sau buoc kiem chu ky nhu TuDong, roi cap nhat thu muc game.</summary>
        public static BoCapNhat CapNhat(string kho, string game, bool dayDu = false)
        {
            Kho khoMoi;
            // KhoMoi comes from the out parameter of TaiManifest and must be set before CapNhat
            // runs.
            var bc = new BoCapNhat { ThuMuc = game, Ban = BoCapNhat.TaiManifest(new Kho(kho), KhoaCong, out khoMoi) };
            bc.KhoMoi = khoMoi;
            bc.CapNhat(dayDu);
            return bc;
        }

        public static void KhopBan(string game, Dictionary<string, byte[]> tep)
        {
            // Only the listed files are compared; any other files in game are not checked.
            foreach (var kv in tep) Assert.Equal(kv.Value, File.ReadAllBytes(Path.Combine(game, kv.Key)));
        }

        /// <summary>Chay ban sao TormeTo.exe voi tormeto.ini rieng (thu_muc = game, kho neu co).</summary>
        public static int ChayExe(string game, string thamSo, string kho = null)
        {
            string d = Tam();
            // The pattern also copies companion files whose names start with TormeTo.exe.
            foreach (string f in Directory.GetFiles(Bin, "TormeTo.exe*")) File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(d, "tormeto.ini"), "thu_muc=" + game + "\r\n" + (kho != null ? "kho=" + kho + "\r\n" : ""));
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(d, "TormeTo.exe"), thamSo) { UseShellExecute = false }))
            {
                // The test fails if the process has not exited within 120 seconds.
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        /// <summary>Cho ban thay elementclient ghi chay.txt; tra ve dong lenh no nhan.</summary>
        public static string ChoGame(string thuMucChay)
        {
            string tep = Path.Combine(thuMucChay, "chay.txt");
            // Polls up to 300 times at 100 ms, about 30 seconds; if chay.txt never appears, the
            // read below throws.
            for (int i = 0; i < 300 && !File.Exists(tep); i++) Thread.Sleep(100);
            return File.ReadAllLines(tep)[0];
        }
    }
}
