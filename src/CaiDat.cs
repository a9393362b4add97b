using System;
using System.IO;
using System.Windows.Forms;

namespace Evlevan
{
    /// <summary>tormeto.ini canh exe: kho (danh sach host cap nhat, ngan bang '|')
    /// va thu_muc (thu muc game). Khong co tep thi dung gia tri mac dinh.</summary>
    internal class CaiDat
    {
        /// <summary>
        /// Hosts are tried as a '|'-separated list; only a value that differs from this default is
        /// written back to tormeto.ini by Luu.
        /// </summary>
        private const string KHO_MAC_DINH = "https://tai.capnhat-game.example/capnhat/|https://pw.guong-game.example/capnhat/|https://dp.capnhat-game.example/capnhat/|http://tai.capnhat-game.example/capnhat/";

        public string ThuMuc;
        public string Kho = KHO_MAC_DINH;
        private readonly string tep;

        public CaiDat()
        {
            string dv = Path.GetDirectoryName(Application.ExecutablePath);
            tep = Path.Combine(dv, "tormeto.ini");
            // An "element" folder next to the exe means the launcher sits inside the game folder;
            // otherwise the game is expected in a EVLEVAN subfolder. An ini value of thu_muc
            // overrides either choice.
            ThuMuc = Directory.Exists(Path.Combine(dv, "element")) ? dv
                     : Path.Combine(dv, "EVLEVAN");
            if (!File.Exists(tep)) return;
            foreach (string dong in File.ReadAllLines(tep, System.Text.Encoding.UTF8))
            {
                int i = dong.IndexOf('=');
                // Lines without '=' or with an empty key (i == 0) are skipped, so comments and
                // blank lines are harmless.
                if (i <= 0) continue;
                string khoa = dong.Substring(0, i).Trim().ToLowerInvariant();
                string val = dong.Substring(i + 1).Trim();
                // A kho value listed in CauHinh.KHO_CU is ignored, so an ini still holding a
                // retired host list falls back to the default.
                if (khoa == "kho" && val != "" && Array.IndexOf(CauHinh.KHO_CU, val) < 0) Kho = val;
                else if (khoa == "thu_muc" && val != "") ThuMuc = val;
            }
        }

        public void Luu()
        {
            try
            {
                // Any write error is swallowed; settings simply stay unsaved.
                File.WriteAllText(tep,
                    (Kho != KHO_MAC_DINH ? "kho=" + Kho + "\r\n" : "") +
                    "thu_muc=" + ThuMuc + "\r\n", System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>
    /// Phien chay: moi lan vao game sinh ma ngau nhien + ghi .evlevan/phien (ma + thoi gian cap).
    /// Ma duoc truyen cho game qua tham so dong lenh.
    /// </summary>
    internal static class PhienChay
    {
        public static string Tao(string thuMuc)
        {
            // 16 random bytes give a 32-character lowercase hex code, e.g. bytes 0x0a,0xff become
            // "0aff".
            byte[] b = new byte[16];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(b);
            var sb = new System.Text.StringBuilder(32);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            string ma = sb.ToString();
            // Seconds since the Unix epoch in UTC, written after the code so the file has two
            // lines: code, then issue time.
            long giay = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string d = Path.Combine(thuMuc, ".evlevan");
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "phien"), ma + "\n" + giay + "\n",
                              System.Text.Encoding.ASCII);
            return ma;
        }

        public static void ChayGame(string thuMuc, BanPhatHanh ban, string themThamSo)
        {
            // Without a manifest the fixed element\elementclient.exe path is used; manifest paths
            // may use '/' and are converted to Windows separators.
            string exe = Path.Combine(thuMuc, ban != null ? ban.Exe.Replace('/', '\\') : @"element\elementclient.exe");
            string wd = Path.Combine(thuMuc, ban != null ? ban.ThuMucChay : "element");
            if (!File.Exists(exe)) throw new FileNotFoundException("Không thấy " + exe);
            // Chua co cau hinh game thi tao cau hinh mac dinh.
            try { CaiDatGame.TaoMacDinhNeuThieu(thuMuc); }
            catch (Exception e) { NhatKy.Ghi("khong ghi duoc cau hinh mac dinh: " + e.Message); }
            // A fresh code is generated and written to disk on every launch, before the process
            // starts, so the game always sees the code matching the file.
            string ts = (ban != null ? ban.ThamSo : "startbypatcher") + " tghmphien:" + Tao(thuMuc);
            if (!string.IsNullOrEmpty(themThamSo)) ts += " " + themThamSo;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, ts)
            { WorkingDirectory = wd, UseShellExecute = false });
            NhatKy.Ghi("vao game: " + exe + " (ma phien moi)");
        }
    }
}
