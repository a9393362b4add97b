/*
 * Brings an install folder up to the release described by a signed manifest, reusing bytes already
 * on disk wherever it can. The manifest is fetched from the first root that yields a valid RSA
 * signature. Each listed file is then checked against saved state or hashed, and the files that
 * differ are rebuilt in fixed-size chunks identified by SHA-256. Chunks found in existing files
 * are read from there; the rest are downloaded by worker threads into a temporary folder, or
 * written straight to a single-chunk target. Each file is assembled into a side file and swapped
 * in, or extended in place when its leading chunks already match, and files no longer listed are
 * deleted. Progress flows through one shared report object to TienDo, and Huy cancels between
 * chunks.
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
using System.Windows.Forms;

namespace Evlevan
{
    /// <summary>Bộ cập nhật: tìm những phần đã đổi, giữ lại, tải phần mới, ráp lại đúng file.</summary>
    class BoCapNhat
    {
        /// <summary>
        /// Install root; every manifest path is resolved against it by DuongDan, and the saved
        /// state and the download folder live under it.
        /// </summary>
        public string ThuMuc;
        /// <summary>
        /// Store read for chunk downloads and for older release manifests under lich_su/.
        /// </summary>
        public Kho KhoMoi;
        /// <summary>
        /// Release to reach; it must be set before KiemTra, CapNhat or the launcher methods run.
        /// </summary>
        public BanPhatHanh Ban;
        /// <summary>
        /// Receives the one shared report object, refilled on every call, so a handler that keeps
        /// the reference later sees newer values; during downloads it is invoked from worker
        /// threads.
        /// </summary>
        public Action<BaoTienDo> TienDo = delegate { };
        /// <summary>
        /// Volatile so download threads see a cancel request; it is polled between chunks and
        /// surfaces as OperationCanceledException.
        /// </summary>
        public volatile bool Huy;
        readonly BaoTienDo bao = new BaoTienDo();

        /// <summary>
        /// Lowercase two digits per byte, the form compared with manifest hashes by ordinal string
        /// equality; for example bytes 0A FF give "0aff".
        /// </summary>
        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Hashes only the first n bytes of the array.
        /// </summary>
        public static string Sha(byte[] b, int n)
        {
            using (SHA256 s = SHA256.Create())
                return Hex(s.ComputeHash(b, 0, n));
        }

        /// <summary>
        /// Manifest paths use forward slashes; for example "data/a.pak" becomes ThuMuc\data\a.pak.
        /// </summary>
        string DuongDan(string p)
        {
            return Path.Combine(ThuMuc, p.Replace('/', '\\'));
        }

        /// <summary>
        /// Holds downloaded chunks named by their hash; it survives an interrupted run so ManhDaTai
        /// can reuse them, and it is removed only at the end of a completed update.
        /// </summary>
        string ThuMucTai { get { return Path.Combine(ThuMuc, ".evlevan", "tai"); } }

        /// <summary>
        /// Updates the shared report in place and then notifies TienDo.
        /// </summary>
        void Bao(string buoc, string chiTiet, long xong, long tong)
        {
            bao.Buoc = buoc;
            bao.ChiTiet = chiTiet;
            bao.Xong = xong;
            bao.Tong = tong;
            TienDo(bao);
        }

        /// <summary>Tải manifest và kiểm chữ ký bằng khóa công khai.</summary>
        public static BanPhatHanh TaiManifest(Kho kho, string khoaCong)
        {
            // Convenience overload that discards the reordered chunk store.
            Kho khoMoi;
            return TaiManifest(kho, khoaCong, out khoMoi);
        }

        public static BanPhatHanh TaiManifest(Kho kho, string khoaCong, out Kho khoManh)
        {
            // Thử lần lượt từng GOC; GOC nào không cho được manifest có chữ ký hợp lệ
            // thì chuyển sang GOC kế tiếp.
            Exception loi = null;
            // On success the loop returns at once, so later roots are read only when earlier ones
            // fail.
            for (int b = 0; b < kho.SoGoc; b++)
            {
                Kho d = kho.Chi(b); // GOC hỏng thì thử GOC khác
                try
                {
                    BanPhatHanh ban = TaiManifestMot(d, khoaCong);
                    NhatKy.Ghi("manifest " + ban.PhienBan + " tu " + d.Goc +
                               (ban.NguonManh.Count > 0 ? ", nguon manh: " + string.Join(" ", ban.NguonManh) : ""));
                    // GOC vừa cho manifest đứng đầu, các GOC còn lại theo sau;
                    // nguồn mảnh manifest chỉ định được đặt trước hết.
                    List<string> dsKho = new List<string>();
                    dsKho.Add(d.Goc);
                    for (int i = 0; i < kho.SoGoc; i++)
                        if (i != b) dsKho.Add(kho.Chi(i).Goc);
                    khoManh = new Kho(dsKho).NoiTruoc(ban.NguonManh);
                    return ban;
                }
                catch (Exception ex)
                {
                    loi = ex;
                    NhatKy.Ghi("khong doc duoc manifest tu " + d.Goc + ": " + ex.Message);
                }
            }
            // Reached only when no root succeeded; the error from the last root tried is rethrown.
            throw loi;
        }

        static BanPhatHanh TaiManifestMot(Kho kho, string khoaCong)
        {
            byte[] dl = kho.Doc("manifest.json");
            // The signature file holds base64 text; surrounding whitespace is trimmed before
            // decoding.
            byte[] chuKy = Convert.FromBase64String(Encoding.ASCII.GetString(kho.Doc("manifest.sig")).Trim());
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being stored in a machine key container.
                r.PersistKeyInCsp = false;
                r.FromXmlString(khoaCong);
                // The signature covers the raw manifest bytes, and parsing happens only after the
                // check passes, so a manifest that fails verification is never interpreted.
                if (!r.VerifyData(dl, "SHA256", chuKy))
                    throw new Exception("Chữ ký bản cập nhật KHÔNG hợp lệ – từ chối cập nhật.");
            }
            return BanPhatHanh.Doc(dl);
        }

        /// <summary>
        /// Băm cả file theo từng mảnh dài <paramref name="kt"/>; muốn thì ghi luôn mã băm
        /// và vị trí của từng mảnh vào chỉ mục.
        /// </summary>
        string BamFile(string path, int kt, Dictionary<string, long> chiMuc, List<string> theoThuTu,
                       ref long daXong, long tong, string ten)
        {
            // The whole-file hash is fed incrementally, while each chunk is hashed on its own to
            // build the index.
            using (SHA256 bamManh = SHA256.Create()) // mã băm từng mảnh
            using (SHA256 caFile = SHA256.Create()) // tổng cả file
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                // Chunk boundaries fall at multiples of kt, so they line up with the manifest's
                // chunk list when kt is the release chunk size.
                byte[] dem = new byte[kt];
                long vi = 0;
                while (true)
                {
                    // DocDu fills the whole buffer unless the stream ends, so a short read from
                    // the OS cannot shift later chunk boundaries.
                    int n = DocDu(f, dem, kt);
                    if (n <= 0) break;
                    caFile.TransformBlock(dem, 0, n, null, 0);
                    if (chiMuc != null)
                    {
                        string ma = Hex(bamManh.ComputeHash(dem, 0, n));
                        // For a repeated chunk only its first offset is indexed, while theoThuTu
                        // records every chunk in order, duplicates included.
                        if (!chiMuc.ContainsKey(ma)) chiMuc[ma] = vi;
                        if (theoThuTu != null) theoThuTu.Add(ma);
                    }
                    vi += n;
                    daXong += n;
                    Bao("Đang kiểm tra file", ten, daXong, tong);
                    if (Huy) throw new OperationCanceledException();
                    // A short chunk means end of file, which saves one extra read; an empty file
                    // breaks out on the first pass and yields the hash of empty input.
                    if (n < kt) break;
                }
                // A zero-length final block closes the running hash without adding data.
                caFile.TransformFinalBlock(dem, 0, 0);
                return Hex(caFile.Hash);
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; the result is below n only
        /// when the stream ends.
        /// </summary>
        static int DocDu(Stream s, byte[] b, int n)
        {
            int da = 0;
            while (da < n)
            {
                int doc = s.Read(b, da, n - da);
                if (doc <= 0) break;
                da += doc;
            }
            return da;
        }

        /// <summary>Kiểm những file đã có sẵn: file nào đủ rồi thì giữ, không băm hay tải lại.</summary>
        public List<TepTin> KiemTra(bool dayDu, TrangThai tt)
        {
            // Returns the files that must be rebuilt; files confirmed correct are recorded in tt.
            List<TepTin> can = new List<TepTin>();
            long tong = 0, daXong = 0;

            var canBam = new List<TepTin>();
            foreach (TepTin f in Ban.Files)
            {
                string path = DuongDan(f.P);
                FileInfo fi = new FileInfo(path);
                // File nằm trong danh sách giữ lại thì không đụng tới
                if (fi.Exists && GiuLai(f.P)) continue;
                // Thiếu file hoặc khác kích thước là chắc chắn phải cập nhật, khỏi băm.
                if (!fi.Exists || fi.Length != f.S) { can.Add(f); continue; }
                // Trạng thái đã lưu cùng mã băm và cùng kích thước thì coi như đúng
                string[] cu;
                // Saved state is skipped when dayDu is set; a state entry holds the length at
                // index 0 and the hash at index 2.
                if (!dayDu && tt.Tep.TryGetValue(f.P, out cu))
                {
                    // A matching hash with a differing recorded length is not trusted either way
                    // and falls through to hashing.
                    if (cu[2] == f.H && cu[0] == fi.Length.ToString()) continue;
                    if (cu[2] != f.H) { can.Add(f); continue; }                     // chắc chắn cũ
                }
                canBam.Add(f);
                // Only bytes that will actually be hashed count toward the progress total.
                tong += f.S;
            }

            // Còn lại thì băm để biết chắc.
            foreach (TepTin f in canBam)
            {
                string path = DuongDan(f.P);
                string m = BamFile(path, Ban.KichThuocManh, null, null, ref daXong, tong, f.P);
                // Recording the verified hash lets the next run skip hashing this file.
                if (m == f.H) tt.Dat(f.P, new FileInfo(path), m); else can.Add(f);
            }
            return can;
        }

        /// <summary>Tải một mảnh, thử tối đa 4 lần; giải nén nếu cần rồi kiểm kích thước và mã băm.</summary>
        byte[] TaiManh(Manh m)
        {
            Exception loi = null;
            // Waits 1, 2, 3 and 4 seconds after successive failures, about 10 seconds in all
            // before giving up.
            for (int lan = 0; lan < 4; lan++)
            {
                try
                {
                    // Chunks are fanned out by the first two hex characters of their hash, as in
                    // manh/ab/abcd….
                    byte[] raw = KhoMoi.Doc("manh/" + m.H.Substring(0, 2) + "/" + m.H);
                    byte[] dung = raw;
                    // Nen value 1 marks a raw Deflate payload; the output stream is pre-sized to
                    // the expected uncompressed length.
                    if (m.Nen == 1)
                    {
                        using (MemoryStream vao = new MemoryStream(raw))
                        using (DeflateStream giai = new DeflateStream(vao, CompressionMode.Decompress))
                        using (MemoryStream ra = new MemoryStream((int)m.S))
                        {
                            giai.CopyTo(ra);
                            dung = ra.ToArray();
                        }
                    }
                    // Size and hash are checked on the uncompressed bytes; a mismatch counts as a
                    // failed attempt and is retried.
                    if (dung.Length != m.S || Sha(dung, dung.Length) != m.H)
                        throw new Exception("mảnh " + m.H.Substring(0, 12) + " sai mã băm");
                    return dung;
                }
                catch (Exception ex)
                {
                    loi = ex;
                    NhatKy.Ghi("tai manh loi (lan " + (lan + 1) + "): " + ex.Message);
                    Thread.Sleep(1000 * (lan + 1));
                }
            }
            if (!string.IsNullOrEmpty(Ban.ClientGoc))
                throw new Exception("Không tải được bản cập nhật cho file này (" +
                                    (loi != null ? loi.Message : "") + "). Client có thể bị hỏng hoặc không phải bản gốc: " +
                                    "hãy tải lại client gốc tại " + Ban.ClientGoc);
            throw new Exception("Không tải được mảnh dữ liệu: " + (loi != null ? loi.Message : ""));
        }

        /// <summary>Chạy bộ cập nhật. Có thể bỏ dở giữa chừng; lần sau tiếp tục.</summary>
        public void CapNhat(bool dayDu)
        {
            // The first pass trusts the installed release (tinBanCu is the opposite of dayDu); a
            // LoiRapFile reruns once with that trust off so every existing file is hashed, while
            // any other exception, or a second LoiRapFile, propagates.
            try
            {
                CapNhatMot(dayDu, !dayDu);
            }
            catch (LoiRapFile ex)
            {
                // Tin vào bản đã cài mà ráp sai thì làm lại, lần này đọc kiểm các file cũ.
                NhatKy.Ghi("rap file sai khi tin ban da cai (" + ex.Message + ") -> lam lai, doc kiem file cu");
                CapNhatMot(dayDu, false);
            }
        }

        void CapNhatMot(bool dayDu, bool tinBanCu)
        {
            // State is reloaded on each pass so a retry starts from what the failed pass saved.
            TrangThai tt = new TrangThai(ThuMuc);
            Directory.CreateDirectory(ThuMucTai);
            NhatKy.Ghi("cap nhat: ban " + Ban.PhienBan + ", da cai " + tt.PhienBan +
                       ", day du=" + dayDu + ", tin ban cu=" + tinBanCu);

            List<TepTin> can = KiemTra(dayDu, tt);
            // Saved right after checking, so hashes verified here persist even if later steps
            // fail.
            tt.Luu();

            // Mảnh đã có sẵn trong các file trên đĩa: mã băm -> (file, vị trí)
            var coSan = new Dictionary<string, KeyValuePair<string, long>>();
            // Số mảnh đầu file đã đúng, khỏi ghi lại
            var tienTo = new Dictionary<string, int>();
            Dictionary<string, TepTin> tepCu = null;
            // The shortcut applies only on a trusting pass with work to do and a known installed
            // version different from the target.
            if (tinBanCu && can.Count > 0 && !string.IsNullOrEmpty(tt.PhienBan) && tt.PhienBan != Ban.PhienBan)
            {
                try
                {
                    // Any read or parse failure is only logged, and every file is then hashed
                    // instead.
                    var cu = BanPhatHanh.Doc(KhoMoi.Doc("lich_su/" + tt.PhienBan + ".json"));
                    // Bản cũ chỉ dùng được khi cùng kích thước mảnh.
                    if (cu.KichThuocManh == Ban.KichThuocManh)
                    {
                        tepCu = new Dictionary<string, TepTin>(StringComparer.OrdinalIgnoreCase);
                        foreach (TepTin cuf in cu.Files) tepCu[cuf.P] = cuf;
                    }
                }
                catch (Exception ex)
                {
                    NhatKy.Ghi("khong doc duoc lich_su/" + tt.PhienBan + ".json: " + ex.Message);
                }
            }

            // File còn y như bản đã cài thì lấy danh sách mảnh từ bản đó, khỏi băm lại.
            Func<TepTin, TepTin> banCuCua = f =>
            {
                TepTin fb;
                string[] ghi;
                // An old entry is used only when the saved hash for the path equals the old
                // release's hash and the size on disk matches the old size.
                if (tepCu == null || !tepCu.TryGetValue(f.P, out fb) || !tt.Tep.TryGetValue(f.P, out ghi) || ghi[2] != fb.H)
                    return null;
                FileInfo fi = new FileInfo(DuongDan(f.P));
                if (!fi.Exists || fi.Length != fb.S) return null;
                return fb;
            };

            // Only files that will really be hashed add to this progress total.
            long tongBam = 0, daBam = 0;
            foreach (TepTin f in can)
            {
                FileInfo fi = new FileInfo(DuongDan(f.P));
                if (fi.Exists && banCuCua(f) == null) tongBam += fi.Length;
            }

            foreach (TepTin f in can)
            {
                string path = DuongDan(f.P);
                // A missing file keeps no prefix and offers no chunks to other files.
                if (!File.Exists(path)) { tienTo[f.P] = 0; continue; }
                var chiMuc = new Dictionary<string, long>();
                var theoThuTu = new List<string>();
                TepTin fb = banCuCua(f);
                if (fb != null)
                {
                    // Offsets come from summing the old release's chunk sizes instead of reading
                    // the file.
                    long vi = 0;
                    foreach (Manh m in fb.C)
                    {
                        if (!chiMuc.ContainsKey(m.H)) chiMuc[m.H] = vi;
                        theoThuTu.Add(m.H);
                        vi += m.S;
                    }
                }
                else
                {
                    BamFile(path, Ban.KichThuocManh, chiMuc, theoThuTu, ref daBam, tongBam, f.P);
                }
                // Across all files, the first file seen for a hash becomes its source.
                foreach (KeyValuePair<string, long> kv in chiMuc)
                    if (!coSan.ContainsKey(kv.Key)) coSan[kv.Key] = new KeyValuePair<string, long>(path, kv.Value);
                int dau = 0;
                // Counts leading chunks that match and are full-sized, so a short final chunk is
                // never kept; for example old A B C against new A B D gives 2.
                while (dau < theoThuTu.Count && dau < f.C.Count && theoThuTu[dau] == f.C[dau].H && f.C[dau].S == Ban.KichThuocManh)
                    dau++;
                tienTo[f.P] = dau;
            }

            // Mảnh không có sẵn trên đĩa và chưa tải thì phải tải
            var canTai = new Dictionary<string, Manh>();
            // Each hash is downloaded once, and only if no file on disk has it and the download
            // folder does not already hold a copy of the right size.
            foreach (TepTin f in can)
                foreach (Manh m in f.C)
                    if (!coSan.ContainsKey(m.H) && !canTai.ContainsKey(m.H) && !ManhDaTai(m))
                        canTai[m.H] = m;
            // Download progress is measured in the chunks' CS values, the same unit TaiSongSong
            // adds as each chunk completes.
            long byteTai = canTai.Values.Sum(m => m.CS);
            // Space needed is the downloaded chunk sizes plus the full size of every rebuilt file,
            // with a 512 MiB margin added below; for example 1 GiB of chunks and 3 GiB of files
            // need 4.5 GiB free.
            long canCho = canTai.Values.Sum(m => m.S) + can.Sum(f => f.S);

            DriveInfo o = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ThuMuc)));
            if (o.AvailableFreeSpace < canCho + (512L << 20))
                throw new Exception(string.Format("Ổ {0} không đủ chỗ: cần khoảng {1:N1} GB, còn {2:N1} GB.",
                                                  o.Name, canCho / 1073741824.0, o.AvailableFreeSpace / 1073741824.0));

            // File đang làm nguồn cho mảnh có sẵn thì không được ghi đè sớm.
            var tepNguon = new HashSet<string>(coSan.Values.Select(v => v.Key), StringComparer.OrdinalIgnoreCase);
            // File chỉ gồm một mảnh phải tải: tải xong ghi thẳng ra đích.
            var ghiThang = new Dictionary<string, List<TepTin>>();
            var vanCanTai = new HashSet<string>();
            foreach (TepTin f in can)
            {
                // Direct writing needs one chunk covering the whole file, no kept prefix, a chunk
                // that is being downloaded, and a file that no other file reads chunks from.
                if (f.C.Count == 1 && f.C[0].S == f.S && tienTo[f.P] == 0 && canTai.ContainsKey(f.C[0].H) && !tepNguon.Contains(DuongDan(f.P)))
                {
                    List<TepTin> ds;
                    if (!ghiThang.TryGetValue(f.C[0].H, out ds)) ghiThang[f.C[0].H] = ds = new List<TepTin>();
                    ds.Add(f);
                }
                else
                {
                    // Every chunk of a file that is assembled normally must remain available in
                    // the download folder.
                    foreach (Manh m in f.C) vanCanTai.Add(m.H);
                }
            }
            var daGhiThang = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Trả về true khi mảnh vẫn phải lưu lại để ráp file khác.
            Func<Manh, byte[], bool> xuLy = (m, b) =>
            {
                List<TepTin> ds;
                if (!ghiThang.TryGetValue(m.H, out ds)) return true;
                foreach (TepTin f in ds)
                {
                    GhiThang(f, b);
                    lock (daGhiThang) daGhiThang.Add(f.P);
                }
                // A chunk written directly is still saved when some file assembled normally also
                // needs it.
                return vanCanTai.Contains(m.H);
            };

            NhatKy.Ghi("can cap nhat " + can.Count + " file, tai " + canTai.Count + " manh (" + byteTai +
                       " byte), ghi thang " + ghiThang.Values.Sum(l => l.Count) + " file");
            Stopwatch dongHo = Stopwatch.StartNew();
            TaiSongSong(canTai.Values.ToList(), byteTai, xuLy);
            NhatKy.Ghi(string.Format("tai xong {0} manh sau {1:0.0}s", canTai.Count, dongHo.Elapsed.TotalSeconds));
            dongHo.Restart();

            long tongRap = can.Sum(f => f.S);
            long daRap = 0;
            Stopwatch mocLuu = Stopwatch.StartNew();
            try
            {
                foreach (TepTin f in can)
                {
                    if (Huy) throw new OperationCanceledException();
                    // Directly written files count as done but are still recorded in the state
                    // below.
                    if (daGhiThang.Contains(f.P)) daRap += f.S;
                    else RapFile(f, coSan, tienTo[f.P], ref daRap, tongRap, vanCanTai);
                    // The manifest hash is recorded without rehashing, since RapFile already
                    // checked every chunk it wrote.
                    tt.Dat(f.P, new FileInfo(DuongDan(f.P)), f.H);
                    // Saving about every two seconds, plus the save in the finally block, lets a
                    // cancelled or failed run resume without redoing finished files.
                    if (mocLuu.ElapsedMilliseconds >= 2000)
                    {
                        tt.Luu();
                        mocLuu.Restart();
                    }
                }
            }
            finally
            {
                try { tt.Luu(); }
                catch (Exception ex) { NhatKy.Ghi("luu trang thai loi: " + ex.Message); }
            }
            NhatKy.Ghi(string.Format("rap xong {0} file sau {1:0.0}s", can.Count, dongHo.Elapsed.TotalSeconds));

            // Xóa những file không còn trong bản phát hành.
            var conDung = new HashSet<string>(Ban.Files.Select(f => f.P), StringComparer.OrdinalIgnoreCase);
            // Iterates over a copy because entries are removed inside the loop; an entry is
            // dropped even when the delete itself failed.
            foreach (string p in tt.Tep.Keys.ToList())
            {
                if (conDung.Contains(p) || GiuLai(p)) continue;
                try
                {
                    string path = DuongDan(p);
                    if (File.Exists(path)) File.Delete(path);
                    NhatKy.Ghi("xoa file cu: " + p);
                }
                catch (Exception ex)
                {
                    NhatKy.Ghi("khong xoa duoc " + p + ": " + ex.Message);
                }
                tt.Tep.Remove(p);
            }
            // The new version is recorded only after every file is rebuilt and stale files are
            // handled.
            tt.PhienBan = Ban.PhienBan;
            tt.Luu();
            try { Directory.Delete(ThuMucTai, true); } catch { }
            Bao("Hoàn tất", "Phiên bản " + Ban.PhienBan, 1, 1);
            NhatKy.Ghi("xong, phien ban " + Ban.PhienBan);
        }

        bool GiuLai(string p)
        {
            foreach (string k in Ban.GiuLai)
            {
                string mau = k.Replace('\\', '/');
                if (mau.EndsWith("/*")
                        ? p.Replace('\\', '/').StartsWith(mau.Substring(0, mau.Length - 1), StringComparison.OrdinalIgnoreCase)
                        : string.Equals(p, mau, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        string TepManh(string h)
        {
            return Path.Combine(ThuMucTai, h);
        }

        /// <summary>
        /// Checks only existence and length; content is verified again when the chunk is used in
        /// RapFile.
        /// </summary>
        bool ManhDaTai(Manh m)
        {
            FileInfo fi = new FileInfo(TepManh(m.H));
            return fi.Exists && fi.Length == m.S;
        }

        /// <summary>
        /// The bytes go to a side file first, so the old file stays intact until the write
        /// finishes; the read-only attribute is cleared before deleting it. A size mismatch raises
        /// LoiRapFile, which makes CapNhat retry.
        /// </summary>
        void GhiThang(TepTin f, byte[] b)
        {
            if (b.Length != f.S)
                throw new LoiRapFile("File " + f.P + " sai kích thước.");
            string path = DuongDan(f.P);
            string moi = path + ".evlevan_moi";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(moi, b);
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            File.Move(moi, path);
        }

        /// <summary>Tải các mảnh bằng 4 luồng; mảnh nào <paramref name="xuLy"/> cần giữ thì lưu vào thư mục tải.</summary>
        void TaiSongSong(List<Manh> ds, long tong, Func<Manh, byte[], bool> xuLy)
        {
            // With nothing to download, no threads are started.
            if (ds.Count == 0) return;
            long xong = 0;
            // Starts at -1 so the first Increment yields 0; each worker claims the next unclaimed
            // index.
            int chiSo = -1;
            // Once any error is recorded, each worker stops before claiming another chunk, and the
            // error is rethrown after all threads join.
            Exception loi = null;
            Stopwatch dong = Stopwatch.StartNew();
            long moc = 0;
            double mocGiay = 0;
            ThreadStart chay = delegate
            {
                while (loi == null && !Huy)
                {
                    int i = Interlocked.Increment(ref chiSo);
                    if (i >= ds.Count) return;
                    try
                    {
                        Manh m = ds[i];
                        byte[] dl = TaiManh(m);
                        if (xuLy == null || xuLy(m, dl))
                        {
                            // The thread id in the temporary name keeps concurrent writers of the
                            // same hash apart; if the final file already exists, the extra copy is
                            // deleted.
                            string tam = TepManh(m.H) + ".tam" + Thread.CurrentThread.ManagedThreadId;
                            File.WriteAllBytes(tam, dl);
                            if (File.Exists(TepManh(m.H))) File.Delete(tam);
                            else File.Move(tam, TepManh(m.H));
                        }
                        long da = Interlocked.Add(ref xong, m.CS);
                        // The lock serializes progress reports and the speed estimate, which is
                        // refreshed at most once a second; for example 3 MB over 1.5 seconds
                        // reports 2 MB/s.
                        lock (bao)
                        {
                            double giay = dong.Elapsed.TotalSeconds;
                            if (giay - mocGiay >= 1)
                            {
                                bao.TocDo = (da - moc) / (giay - mocGiay);
                                moc = da;
                                mocGiay = giay;
                            }
                            Bao("Đang tải dữ liệu", (i + 1) + "/" + ds.Count + " mảnh", da, tong);
                        }
                    }
                    catch (Exception ex)
                    {
                        loi = ex;
                    }
                }
            };
            var luong = new List<Thread>();
            // All workers share the same index counter, so each chunk is fetched by exactly one of
            // them.
            for (int b = 0; b < CauHinh.SO_LUONG_TAI; b++)
            {
                Thread t = new Thread(chay);
                t.IsBackground = true;
                t.Start();
                luong.Add(t);
            }
            foreach (Thread t in luong) t.Join();
            bao.TocDo = 0;
            // Cancellation is reported ahead of any recorded download error.
            if (Huy) throw new OperationCanceledException();
            if (loi != null) throw loi;
        }

        /// <summary>Ráp một file từ mảnh đã tải và mảnh có sẵn trên đĩa; phần đầu đã đúng thì giữ nguyên.</summary>
        void RapFile(TepTin f, Dictionary<string, KeyValuePair<string, long>> coSan, int tienTo, ref long xong, long tong, HashSet<string> conCan)
        {
            string path = DuongDan(f.P);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Byte length of the kept prefix; for example 2 kept chunks of 4 MiB keep the first 8
            // MiB.
            long dauGiu = (long)tienTo * Ban.KichThuocManh;
            // Ghi tiếp vào chính file khi phần đầu đã đúng, trừ khi phần sau của nó còn làm nguồn mảnh.
            bool taiCho = tienTo > 0 && File.Exists(path);
            if (taiCho)
            {
                // In-place writing is abandoned when a later chunk must be read from this same
                // file at or beyond the prefix and has not been downloaded, because truncation
                // would destroy it.
                for (int i = tienTo; i < f.C.Count; i++)
                {
                    KeyValuePair<string, long> nguon;
                    if (!ManhDaTai(f.C[i]) && coSan.TryGetValue(f.C[i].H, out nguon)
                        && string.Equals(nguon.Key, path, StringComparison.OrdinalIgnoreCase) && nguon.Value >= dauGiu)
                    {
                        taiCho = false;
                        break;
                    }
                }
            }
            // Mảnh cũ ở phần sắp bị ghi đè mà file khác còn cần, file mới lại không có,
            // thì chép sang thư mục tải trước, kẻo file ráp sau đọc phải dữ liệu mới.
            foreach (KeyValuePair<string, KeyValuePair<string, long>> kv in coSan)
            {
                // Copies are skipped for chunks sourced from another file, chunks inside a kept
                // in-place prefix, chunks no normally assembled file needs, chunks this file
                // keeps, and chunks already in the download folder.
                if (!string.Equals(kv.Value.Key, path, StringComparison.OrdinalIgnoreCase) || (taiCho && kv.Value.Value < dauGiu)
                    || !conCan.Contains(kv.Key) || f.C.Any(m => m.H == kv.Key) || File.Exists(TepManh(kv.Key)))
                    continue;
                // The last chunk in a file may be shorter than the chunk size, so the copy stops
                // at end of file.
                byte[] cu = new byte[Math.Min(Ban.KichThuocManh, new FileInfo(path).Length - kv.Value.Value)];
                using (FileStream vao = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    vao.Position = kv.Value.Value;
                    DocDu(vao, cu, cu.Length);
                }
                File.WriteAllBytes(TepManh(kv.Key), cu);
            }
            string dich = taiCho ? path : path + ".evlevan_moi";
            // Buffer is the file size clamped between 4 KiB and 1 MiB; a 10,000-byte file gets
            // 10,000 bytes and a 100-byte file gets 4096.
            int demGhi = (int)Math.Max(4096, Math.Min(f.S, 1 << 20));
            using (FileStream ra = new FileStream(dich, taiCho ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite, FileShare.Read, demGhi))
            {
                int batDau = 0;
                if (taiCho)
                {
                    // Cuts the file to the kept prefix and appends from there, counting the kept
                    // bytes as done.
                    ra.SetLength(dauGiu);
                    ra.Position = dauGiu;
                    batDau = tienTo;
                    xong += dauGiu;
                }
                for (int i = batDau; i < f.C.Count; i++)
                {
                    Manh m = f.C[i];
                    byte[] dl;
                    // A downloaded copy is preferred over reading from a file on disk.
                    if (ManhDaTai(m))
                    {
                        dl = File.ReadAllBytes(TepManh(m.H));
                    }
                    else
                    {
                        KeyValuePair<string, long> nguon;
                        if (!coSan.TryGetValue(m.H, out nguon))
                            throw new Exception("thiếu mảnh " + m.H.Substring(0, 12));
                        dl = new byte[m.S];
                        using (FileStream vao = new FileStream(nguon.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            vao.Position = nguon.Value;
                            if (DocDu(vao, dl, (int)m.S) != m.S)
                                throw new LoiRapFile("đọc mảnh cũ lỗi: " + f.P);
                        }
                    }
                    // A corrupt downloaded copy is deleted so the retry pass fetches it again.
                    if (dl.Length != m.S || Sha(dl, dl.Length) != m.H)
                    {
                        if (ManhDaTai(m))
                        {
                            try { File.Delete(TepManh(m.H)); } catch { }
                        }
                        throw new LoiRapFile("File " + f.P + ": mảnh " + i + " sai mã băm.");
                    }
                    ra.Write(dl, 0, dl.Length);
                    xong += m.S;
                    Bao("Đang cài đặt", f.P, xong, tong);
                    if (Huy) throw new OperationCanceledException();
                }
                // Trims any bytes left beyond the new size.
                ra.SetLength(f.S);
                // Files of 1 MiB or more are flushed through to the disk.
                if (f.S >= 1 << 20) ra.Flush(true); else ra.Flush();
            }
            if (new FileInfo(dich).Length != f.S)
            {
                // A bad side file is removed; an in-place file is left for the retry pass to hash.
                if (!taiCho) File.Delete(dich);
                throw new LoiRapFile("File " + f.P + " sai kích thước sau khi ráp.");
            }
            if (!taiCho)
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                File.Move(dich, path);
            }
            // Mảnh của file mới thì từ nay đọc ở vị trí mới trong file.
            long viMoi = 0;
            // Chunks of the new file that were sourced from this path now point at their new
            // offsets, so files assembled later read the right bytes.
            foreach (Manh m in f.C)
            {
                KeyValuePair<string, long> cu;
                if (coSan.TryGetValue(m.H, out cu) && string.Equals(cu.Key, path, StringComparison.OrdinalIgnoreCase))
                    coSan[m.H] = new KeyValuePair<string, long>(path, viMoi);
                viMoi += m.S;
            }
        }

        /// <summary>
        /// True when the running executable's hash differs from the launcher hash in the manifest.
        /// </summary>
        public static bool CanTuCapNhat(BanPhatHanh b)
        {
            string exe = Application.ExecutablePath;
            using (SHA256 s = SHA256.Create())
            using (FileStream f = File.OpenRead(exe))
                return Hex(s.ComputeHash(f)) != b.Launcher.H;
        }

        /// <summary>
        /// Builds the launcher from its chunk list into a ".tai" file, checks the whole-file hash,
        /// and only then replaces the target.
        /// </summary>
        public void TaiLauncherVao(string dich)
        {
            string tam = dich + ".tai";
            using (FileStream ra = new FileStream(tam, FileMode.Create))
            {
                foreach (Manh m in Ban.Launcher.C)
                {
                    byte[] dl = TaiManh(m);
                    ra.Write(dl, 0, dl.Length);
                }
            }
            string ma;
            using (SHA256 s = SHA256.Create())
            using (FileStream f = File.OpenRead(tam))
                ma = Hex(s.ComputeHash(f));
            if (ma != Ban.Launcher.H)
            {
                File.Delete(tam);
                throw new Exception("Launcher mới sai mã băm.");
            }
            if (File.Exists(dich))
            {
                File.SetAttributes(dich, FileAttributes.Normal);
                File.Delete(dich);
            }
            File.Move(tam, dich);
        }

        /// <summary>
        /// Builds and checks the new launcher beside the running executable, then starts a hidden
        /// script that pauses, moves it over the executable, restarts it and deletes itself; the
        /// move can succeed only once this process has exited.
        /// </summary>
        public void TuCapNhat()
        {
            string exe = Application.ExecutablePath;
            string moi = exe + ".moi";
            using (FileStream ra = new FileStream(moi, FileMode.Create))
            {
                foreach (Manh m in Ban.Launcher.C)
                {
                    byte[] dl = TaiManh(m);
                    ra.Write(dl, 0, dl.Length);
                }
            }
            string ma;
            using (SHA256 s = SHA256.Create())
            using (FileStream f = File.OpenRead(moi))
                ma = Hex(s.ComputeHash(f));
            if (ma != Ban.Launcher.H)
            {
                File.Delete(moi);
                throw new Exception("Launcher mới sai mã băm.");
            }
            // Chờ launcher thoát, thay file rồi mở lại.
            string exeBat = exe.Replace("%", "%%");
            string moiBat = moi.Replace("%", "%%");
            string cmd = Path.Combine(Path.GetTempPath(), "evlevan_doi_launcher.cmd");
            File.WriteAllText(cmd, "@echo off\r\nping -n 3 127.0.0.1 >nul\r\nmove /y \"" + moiBat + "\" \"" + exeBat +
                                   "\" >nul\r\nstart \"\" \"" + exeBat + "\"\r\ndel \"%~f0\"\r\n", Encoding.Default);
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
        }

        /// <summary>
        /// The failure type that CapNhat catches to rerun the update with every existing file
        /// hashed.
        /// </summary>
        class LoiRapFile : Exception
        {
            public LoiRapFile(string s) : base(s) { }
        }
    }
}
