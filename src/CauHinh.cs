using System;
using System.Collections.Generic;
using System.IO;

namespace Evlevan
{
    internal static class CauHinh
    {
        public const string PHIEN_BAN = "1.3.2";

        // Danh sách gốc, thử lần lượt theo thứ tự. Mỗi phần tử: một gốc
        // `http[s]://.../capnhat/` hoặc `thư_mục`, phân cách bằng `|`
        // (đường dẫn Windows có dấu `:` nên không được dùng `:` làm dấu
        // phân cách).
        public const string KHO_MAC_DINH =
            "https://tai.mirror-one.example/capnhat/|https://pw.mirror-two.example/capnhat/|" +
            "https://dp.mirror-one.example/capnhat/|http://tai.mirror-one.example/capnhat/";

        // Tên game hiển thị cho người chơi.
        public const string TEN_GAME = "EVLEVAN";

        // Số luồng tải song song.
        public const int SO_LUONG_TAI = 4;

        // Bản dạng 1.5.1.N chỉ hiển thị số N; các bản khác giữ nguyên.
        public static string HienBan(string v)
        {
            if (string.IsNullOrEmpty(v)) return v;
            int cham = v.LastIndexOf('.');
            return v.StartsWith("1.5.1.") && cham >= 0 ? v.Substring(cham + 1) : v;
        }

        public static readonly string[] KHO_CU =
            { "https://pw.mirror-two.example/capnhat/", "https://pw.mirror-two.example/capnhat" };
    }

    /// Một đoạn của tệp.
    internal class Manh
    {
        public string H; public long S; public long CS; public int Nen;
    }

    internal class TepTin
    {
        public string P, H;
        public long S;
        public List<Manh> C = new List<Manh>();
    }

    internal class BanPhatHanh
    {
        public string PhienBan, ThuMucChay, Exe, ThamSo;
        public string LauncherPhienBan;    // version launcher trên server
        public string ClientGoc;           // client gốc server yêu cầu
        public int KichThuocManh;
        public List<string> NguonManh = new List<string>();
        public List<string> GiuLai = new List<string>();
        public List<TepTin> Files = new List<TepTin>();
        public TepTin Launcher;            // launcher trên server

        /// Trong manifest, "client_goc", "nguon_manh" và "phien_ban" của
        /// launcher là tùy chọn.
        private static TepTin DocTep(Dictionary<string, object> d)
        {
            TepTin t = new TepTin { P = (string)d["p"], H = (string)d["h"],
                                    S = Convert.ToInt64(d["s"]) };
            foreach (object mm in (object[])d["c"])
            {
                object[] m = (object[])mm;
                // Each chunk is an array [hash, size, CS, Nen], read by position.
                t.C.Add(new Manh { H = (string)m[0], S = Convert.ToInt64(m[1]),
                                   CS = Convert.ToInt64(m[2]), Nen = Convert.ToInt32(m[3]) });
            }
            return t;
        }

        public static BanPhatHanh Doc(byte[] json)
        {
            // The default maximum JSON length is too small for a large manifest, so it is raised
            // to Int32.MaxValue.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer
                          { MaxJsonLength = Int32.MaxValue, RecursionLimit = 64 };
            string s = System.Text.Encoding.UTF8.GetString(json);
            var root = (Dictionary<string, object>)ser.DeserializeObject(s);
            BanPhatHanh b = new BanPhatHanh();
            b.PhienBan = (string)root["phien_ban"];
            b.KichThuocManh = Convert.ToInt32(root["kich_thuoc_manh"]);
            var chay = (Dictionary<string, object>)root["chay"];
            b.ThuMucChay = (string)chay["thu_muc"];
            b.Exe = (string)chay["exe"];
            b.ThamSo = (string)chay["tham_so"];
            foreach (object g in (object[])root["giu_lai"])
                b.GiuLai.Add((string)g);
            var lau = (Dictionary<string, object>)root["launcher"];
            b.Launcher = DocTep(lau);
            // A launcher without "phien_ban" gets an empty string instead of null.
            b.LauncherPhienBan = lau.ContainsKey("phien_ban") ? (string)lau["phien_ban"] : "";
            // A missing "client_goc" is left as null, unlike the launcher version.
            b.ClientGoc = root.ContainsKey("client_goc") ? (string)root["client_goc"] : null;
            if (root.ContainsKey("nguon_manh"))
                foreach (object n in (object[])root["nguon_manh"])
                    b.NguonManh.Add((string)n);
            foreach (object f in (object[])root["file"])
                b.Files.Add(DocTep((Dictionary<string, object>)f));
            return b;
        }
    }

    /// Ghi nhật ký vào tệp Tep (nếu đã đặt), mỗi dòng kèm thời điểm.
    internal static class NhatKy
    {
        public static string Tep;
        private static readonly object khoa = new object();

        public static void Ghi(string s)
        {
            // The lock keeps lines from parallel download threads from interleaving.
            lock (khoa)
            {
                try
                {
                    // While Tep is unset, log lines are discarded without error.
                    if (Tep != null)
                        File.AppendAllText(Tep,
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine,
                            System.Text.Encoding.UTF8);
                }
                catch { }
            }
        }
    }

    /// Kho nguồn: danh sách gốc, mỗi gốc dạng "http[s]://host/capnhat/" hoặc
    /// "thư_mục". Khi đọc từ một gốc bị lỗi thì thử gốc kế tiếp.
    internal class Kho
    {
        private readonly string[] goc;

        // Gốc đang phục vụ. Một khi đã chuyển sang gốc khác thì các lần
        // đọc sau bắt đầu từ gốc đó.
        private volatile int uuTien;

        private static bool LaWeb(string g)
        {
            return g.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || g.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static string ChuanHoa(string g)
        {
            g = g.Trim();
            if (!LaWeb(g)) return g;
            // Web roots need a trailing slash because DocTu joins root and rel by plain
            // concatenation; folder roots are left as given because they go through Path.Combine.
            if (!g.EndsWith("/")) g = g + "/";
            return g;
        }

        public Kho(string g) : this(g.Split('|')) { }

        public Kho(IEnumerable<string> ds)
        {
            List<string> goc = new List<string>();
            foreach (string g in ds)
            {
                if (String.IsNullOrWhiteSpace(g)) continue;
                string chuan = ChuanHoa(g);
                // Duplicates are dropped after normalising, so "host/capnhat" and "host/capnhat/"
                // count as one root and a failing root is not tried twice in one read.
                if (!goc.Contains(chuan)) goc.Add(chuan);
            }
            if (goc.Count == 0) throw new ArgumentException("kho trống");
            this.goc = goc.ToArray();
        }

        public string Goc { get { return goc[uuTien]; } }
        public int SoGoc { get { return goc.Length; } }

        // Kho chỉ gồm một gốc: không bao giờ chuyển.
        public Kho Chi(int i) { return new Kho(new[] { goc[i] }); }

        // Kho gồm các thư mục cho trước rồi mới tới các gốc đã có (gốc
        // đang phục vụ đứng đầu).
        public Kho NoiTruoc(IEnumerable<string> truoc)
        {
            List<string> ds = new List<string>(truoc);
            ds.Add(Goc);
            // Goc is added twice on purpose; the constructor drops the duplicate, so the result is
            // the given folders, then the serving root, then the other roots in their original
            // order.
            ds.AddRange(goc);
            return new Kho(ds);
        }

        public byte[] Doc(string rel)
        {
            // Thử lần lượt từng gốc, bắt đầu từ gốc đang phục vụ; gốc nào
            // đọc được thì trở thành gốc phục vụ.
            int bat_dau = uuTien;
            Exception cuoi = null;
            for (int k = 0; k < goc.Length; k++)
            {
                // Start at the serving root and wrap around, so each root is tried exactly once
                // per read; with 4 roots and uuTien = 2 the order is 2, 3, 0, 1.
                int i = (bat_dau + k) % goc.Length;
                try
                {
                    byte[] dat = DocTu(goc[i], rel);
                    if (i != uuTien)
                    {
                        // A successful read from any other root makes it the serving root, so
                        // later reads (and Goc) start there instead of retrying the failed one
                        // first.
                        uuTien = i;
                        NhatKy.Ghi("kho: dung " + goc[i]);
                    }
                    return dat;
                }
                catch (Exception e)
                {
                    cuoi = e;
                    // With a single root there is nothing to switch to, so the failure is left to
                    // the caller to report.
                    if (goc.Length > 1)
                        NhatKy.Ghi("kho " + goc[i] + " loi (" + rel + "): " + e.Message);
                }
            }
            // Every root failed: rethrow the last root's exception. The constructor guarantees at
            // least one root, so cuoi is set by this point.
            throw cuoi;
        }

        private static byte[] DocTu(string goc, string rel)
        {
            if (!LaWeb(goc))
                return File.ReadAllBytes(Path.Combine(goc, rel.Replace('/', '\\')));
            var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(goc + rel);
            r.UserAgent = "TormeTo/" + CauHinh.PHIEN_BAN;
            r.Timeout = 15000;
            r.ReadWriteTimeout = 60000;
            r.AutomaticDecompression = System.Net.DecompressionMethods.GZip;
            using (var ph = (System.Net.HttpWebResponse)r.GetResponse())
            using (var st = ph.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// Trạng thái cục bộ trong thư mục máy chơi (.evlevan\trang_thai.txt):
    /// phiên bản, và với mỗi tệp là kích thước, thời gian sửa và mã băm.
    internal class TrangThai
    {
        private readonly string path;
        public string PhienBan = "";
        public Dictionary<string, string[]> Tep =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public TrangThai(string thuMuc)
        {
            path = Path.Combine(thuMuc, ".evlevan", "trang_thai.txt");
            if (!File.Exists(path)) return;
            foreach (string dong in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                if (dong.StartsWith("phien_ban="))
                {
                    // 10 is the length of "phien_ban=", so only the value after the key is kept.
                    PhienBan = dong.Substring(10);
                    continue;
                }
                string[] f = dong.Split('\t');
                // Lines that do not have exactly four tab-separated fields are skipped; a repeated
                // path keeps its last entry.
                if (f.Length == 4) Tep[f[0]] = new[] { f[1], f[2], f[3] };
            }
        }

        public void Luu()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new System.Text.StringBuilder();
            sb.Append("phien_ban=").Append(PhienBan).Append('\n');
            foreach (KeyValuePair<string, string[]> kv in Tep)
                sb.Append(kv.Key).Append('\t').Append(kv.Value[0]).Append('\t')
                  .Append(kv.Value[1]).Append('\t').Append(kv.Value[2]).Append('\n');
            // Writing to a ".tam" file and then moving it means a failed write never leaves a
            // half-written state file behind.
            File.WriteAllText(path + ".tam", sb.ToString(), System.Text.Encoding.UTF8);
            // File.Move fails if the target exists, so the old file is deleted first; if the
            // process stops between the two steps, only the ".tam" file remains.
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tam", path);
        }

        public void Dat(string p, FileInfo fi, string h)
        {
            // Stores size, modified time as UTC ticks, and hash, in the same order that Luu writes
            // them and the constructor reads them back.
            Tep[p] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), h };
        }
    }

    internal class BaoTienDo
    {
        public string Buoc = "";
        public string ChiTiet = "";
        public long Xong;
        public long Tong;
        public double TocDo;
    }
}
