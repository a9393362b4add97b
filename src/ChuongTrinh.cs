/*
 * Starts the launcher: it sets up networking, then picks one of three windowless modes from
 * command-line flags or opens the main window. TuDong reads the release manifest and updates the
 * game, and can then launch it. CaiDatDongLenh edits the game settings, and Chup saves the window
 * and the settings dialog as PNG files. The update and settings modes log to .evlevan\launcher.log
 * in the game folder and return 0 or 1 as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Evlevan
{
    internal static class ChuongTrinh
    {
        /// <summary>
        /// RSA public key in XML form, passed to BoCapNhat.TaiManifest when the release manifest is
        /// read in automatic mode.
        /// </summary>
        internal const string HpManifestSig = "<RSAKeyValue><Modulus>pFY7vxjneVGgGMpQ/KZySu0cf7+qcOXh3DiUOTbihx/YUyN5lPjuoMgqCPzHPMYnP26KyDAS2Hw8yCGEjyT5k+d7PIuZjptJbADf2VZK3ww1DXjoIh8s/gJ7fX3k9/Yce0MAUEQP+JgGKagn6BXK+bg0NzLuMjSv95U4Gx1lJE/aXPtoWU0LlX3/h29WsNl96XJVWYTdsi8+ocNtnwj1Ytn9Lgiankgyaj+0PowvLRAk2tSHoZ36r8HDD+MHT1MVLHcbWHlA84JcIKL424MgPd3fuGdFAEYEOlsfoC+6I9p9Jk3FA8umn5WcIQhDiBlNkf10u1DLvTmhn3xISG2bINec5S26bvm0goVn/7LymngILvOtSYzPlzTWgB8VO/bH4B28YaQhnSGTfVzASRkbxaMkihfnCapgGMm9HmPbwFnUhMiEXlLZzXCOByewW70W1kwyy6vFIHfUeIu6CUq7v5/Db7REGLHnhRpXUOxEfcf0XKd3pazYB5fqc4mq85+1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment, both for the window and for the
        /// DrawToBitmap calls in Chup.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Yeu cau TLS 1.2/1.3 + tang so ket noi song song
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
            // The connection limit per host defaults to 2 for client apps; raising it to 16 lets
            // parallel downloads to one host run together.
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            // Flags are checked in order, so --tu-dong wins over --cai-dat-game, which wins over
            // --chup; any other arguments open the window.
            var tham = args.ToList();
            if (tham.Contains("--tu-dong")) return TuDong(tham);
            if (tham.Contains("--cai-dat-game")) return CaiDatDongLenh(tham);
            if (tham.Contains("--chup")) return Chup(tham);
            Application.EnableVisualStyles();
            Application.Run(new CuaSo());
            return 0;
        }

        /// <summary>
        /// Returns the argument after flag k, or null when k is absent or last, e.g. ["--kho"]
        /// gives null and ["--kho","X"] gives "X"; a following flag would be returned as the value.
        /// </summary>
        private static string Lay(List<string> a, string k)
        {
            int i = a.IndexOf(k);
            return (i >= 0 && i + 1 < a.Count) ? a[i + 1] : null;
        }

        /// <summary>
        /// Che do tu dong (khong hien giao dien):
        ///   --tu-dong [--kho URL] [--thu-muc DIR] [--vao-game] [--them-tham-so TS] [--kiem-day-du] [--khong-tu-cap-nhat]
        /// Cap nhat + vao game, ghi nhat ky o .evlevan\launcher.log.
        /// Ket qua: ERRORLEVEL 0 = thanh cong, 1 = loi.
        ///
        /// Khong tai duoc manifest thi chi vao game voi ban dang cai (neu co va co --vao-game).
        /// </summary>
        private static int TuDong(List<string> a)
        {
            var cd = new CaiDat();
            // Command-line values take precedence over tormeto.ini and the defaults in CaiDat.
            string kho = Lay(a, "--kho") ?? cd.Kho;
            string thuMuc = Lay(a, "--thu-muc") ?? cd.ThuMuc;
            bool vaoGame = a.Contains("--vao-game");
            string themThamSo = Lay(a, "--them-tham-so");
            Directory.CreateDirectory(Path.Combine(thuMuc, ".evlevan"));
            // The log path is set before the first NhatKy.Ghi call, so every entry from this run
            // goes to the game folder.
            NhatKy.Tep = Path.Combine(thuMuc, ".evlevan", "launcher.log");

            // Doc manifest phat hanh tu kho.
            Kho khoMoi; BanPhatHanh banPH;
            try
            {
                // Besides the release, TaiManifest hands back khoMoi through the out parameter,
                // and the updater below is given it.
                banPH = BoCapNhat.TaiManifest(new Kho(kho), HpManifestSig, out khoMoi);
                NhatKy.Ghi("[tu-dong] manifest " + banPH.PhienBan + " tu " + kho);
            }
            catch (Exception e)
            {
                NhatKy.Ghi("[tu-dong] khong tai duoc manifest: " + e.Message);
                var ttHostLoi = new TrangThai(thuMuc);
                // The fallback runs only when --vao-game was given, TrangThai reports an installed
                // version and the default client exe exists; ChayGame with a null release uses
                // element\elementclient.exe and startbypatcher.
                if (vaoGame && ttHostLoi.PhienBan != "" && File.Exists(Path.Combine(thuMuc, "element", "elementclient.exe")))
                {
                    NhatKy.Ghi("[tu-dong] vao ban da cai " + ttHostLoi.PhienBan);
                    try { PhienChay.ChayGame(thuMuc, null, themThamSo); return 0; }
                    catch (Exception ex) { NhatKy.Ghi("[tu-dong] LOI vao game: " + ex.Message); return 1; }
                }
                return 1; // khong co ban cai/khong tai duoc manifest -> khong vao game
            }

            try
            {
                // In this mode a launcher version mismatch is only logged; no self-update is
                // performed.
                if (!a.Contains("--khong-tu-cap-nhat") && BoCapNhat.CanTuCapNhat(banPH))
                    NhatKy.Ghi("[tu-dong] launcher khac ban phat hanh (bo qua tu cap nhat o che do tu dong)");
                var bc = new BoCapNhat { ThuMuc = thuMuc, KhoMoi = khoMoi, Ban = banPH };
                // Holds the byte count at the last log entry; the lambda captures it and updates
                // it.
                long moc = 0;
                bc.TienDo = p =>
                {
                    if (p.Tong <= 0) return;
                    // Logs after more than 256 MiB of progress since the last entry, or at
                    // completion: an entry at 300 MiB sets moc to 300 MiB, so the next one comes
                    // past 556 MiB or at the end.
                    if (p.Xong - moc > 256L * 1024 * 1024 || p.Xong == p.Tong)
                    { moc = p.Xong; NhatKy.Ghi(string.Format("[tien do] {0} {1:0.0}% {2}", p.Buoc, 100.0 * p.Xong / p.Tong, p.ChiTiet)); }
                };
                // Passing true (--kiem-day-du) asks the updater for a full check.
                bc.CapNhat(a.Contains("--kiem-day-du"));
                // The game starts only after CapNhat returns; an exception from either step is
                // logged and gives exit code 1.
                if (vaoGame) PhienChay.ChayGame(thuMuc, banPH, themThamSo);
                return 0;
            }
            catch (Exception e)
            {
                NhatKy.Ghi("[tu-dong] LOI: " + e);
                return 1;
            }
        }

        /// <summary>
        /// Cau hinh game bang dong lenh cho script/chup: --cai-dat-game --thu-muc D [--do-phan-giai RxC]
        ///   [--cua-so|--toan-man-hinh] [--dong-bo 0|1] [--muc 0-4] [--tam-nhin 0-4] [--bong 0|1] [--nhac 0-100] [--am-thanh 0-100]
        /// </summary>
        private static int CaiDatDongLenh(List<string> a)
        {
            var cd = new CaiDat();
            string thuMuc = Lay(a, "--thu-muc") ?? cd.ThuMuc;
            Directory.CreateDirectory(Path.Combine(thuMuc, ".evlevan"));
            NhatKy.Tep = Path.Combine(thuMuc, ".evlevan", "launcher.log");
            try
            {
                // The settings are loaded from the game folder, only the fields named by flags
                // change, and Ghi writes them back.
                var cfg = new CaiDatGame(thuMuc);
                string v;
                // "1920X1080" is lowercased and split into 1920 and 1080; a malformed value throws
                // and is caught below, giving 1.
                if ((v = Lay(a, "--do-phan-giai")) != null)
                { var p = v.ToLowerInvariant().Split('x'); cfg.Rong = int.Parse(p[0]); cfg.Cao = int.Parse(p[1]); }
                if (a.Contains("--cua-so")) cfg.ToanManHinh = false;
                // If both window flags are given, full screen wins because it is applied last.
                if (a.Contains("--toan-man-hinh")) cfg.ToanManHinh = true;
                if ((v = Lay(a, "--dong-bo")) != null) cfg.DongBo = v != "0";
                // --muc is clamped to 0-4 and also sets TamNhin and Bong, e.g. 7 becomes 4 with
                // shadows on and 0 turns shadows off; the later --tam-nhin and --bong lines
                // override it.
                if ((v = Lay(a, "--muc")) != null) { cfg.Muc = Math.Max(0, Math.Min(4, int.Parse(v))); cfg.TamNhin = cfg.Muc; cfg.Bong = cfg.Muc > 0; }
                if ((v = Lay(a, "--tam-nhin")) != null) cfg.TamNhin = Math.Max(0, Math.Min(4, int.Parse(v)));
                if ((v = Lay(a, "--bong")) != null) cfg.Bong = v != "0";
                // Volumes are clamped to 0-100, e.g. 150 becomes 100.
                if ((v = Lay(a, "--nhac")) != null) cfg.Nhac = Math.Max(0, Math.Min(100, int.Parse(v)));
                if ((v = Lay(a, "--am-thanh")) != null) cfg.AmThanh = Math.Max(0, Math.Min(100, int.Parse(v)));
                cfg.Ghi();
                return 0;
            }
            catch (Exception e) { NhatKy.Ghi("[cai-dat-game] LOI: " + e); return 1; }
        }

        /// <summary>Chup cua so chinh va hop cai dat ra PNG de kiem tra giao dien: --chup THUMUC [--thu-muc D].</summary>
        private static int Chup(List<string> a)
        {
            string thu = Lay(a, "--chup");
            if (thu == null) return 1; // thieu THUMUC sau --chup -> loi
            Directory.CreateDirectory(thu);
            // The game folder is only used to load the settings shown in the dialog.
            string td = Lay(a, "--thu-muc") ?? new CaiDat().ThuMuc;
            using (var cs = new CuaSo())
            {
                // The form is rendered to a bitmap of its own size without being shown.
                using (var bmp = new Bitmap(cs.Width, cs.Height)) { cs.DrawToBitmap(bmp, new Rectangle(0, 0, cs.Width, cs.Height)); bmp.Save(Path.Combine(thu, "launcher.png")); }
            }
            // Hop cai dat
            using (var hc = new HopCaiDat(new CaiDatGame(td), null))
            using (var bmp = new Bitmap(hc.Width, hc.Height)) { hc.DrawToBitmap(bmp, new Rectangle(0, 0, hc.Width, hc.Height)); bmp.Save(Path.Combine(thu, "cai-dat.png")); }
            return 0;
        }
    }

    /// <summary>
    /// Plain data holder; Bam is the action to invoke, and Bat and Hien start true.
    /// </summary>
    internal class Nut
    {
        public Rectangle O;
        public string Chu;
        public bool Re;
        public Action Bam;
        public int Kieu;
        public bool Bat = true;
        public bool Hien = true;
    }
}
