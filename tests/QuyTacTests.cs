using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Evlevan
{
    /// <summary>Cac quy tac ma cap nhat dua vao, tren kho ky bang khoa cua test.</summary>
    public class QuyTacTests
    {
        static Dictionary<string, byte[]> Ban1()
        {
            return new Dictionary<string, byte[]> { { "data/lon.pck", Thu.NgauNhien(5000, 10) }, { "a.txt", Thu.NgauNhien(700, 11) } };
        }

        [Fact]
        public void Manifest_ChuKy_ThuTuGoc_VaGocPhucVu()
        {
            string kho = Thu.Tam(), rong = Thu.Tam(), khac = Thu.Tam(), nguon = Thu.Tam();
            Thu.PhatHanh(kho, "1", Ban1(), new Dictionary<string, object> { { "nguon_manh", new[] { nguon } } });
            Kho khoMoi;
            Assert.Equal("1", BoCapNhat.TaiManifest(new Kho(rong + "|" + kho + "|" + khac), Thu.KhoaCong, out khoMoi).PhienBan);
            Assert.Equal(new[] { nguon, kho, rong, khac }, Enumerable.Range(0, khoMoi.SoGoc).Select(i => khoMoi.Chi(i).Goc));

            var k = new Kho(new[] { rong, kho });
            k.Doc("manifest.json");
            Assert.Equal(kho, k.Goc);

            string tep = Path.Combine(kho, "manifest.json");
            byte[] json = File.ReadAllBytes(tep);
            json[json.Length - 2] ^= 1;
            File.WriteAllBytes(tep, json);
            Exception e = Assert.ThrowsAny<Exception>(() => BoCapNhat.TaiManifest(new Kho(kho), Thu.KhoaCong, out khoMoi));
            Assert.Contains("Chữ ký bản cập nhật KHÔNG hợp lệ", e.Message);
        }

        [Fact]
        public void GocHttp_NhuGocThuMuc()
        {
            string kho = Thu.Tam(), game = Thu.Tam();
            Thu.PhatHanh(kho, "1", Ban1());
            var tam = new TcpListener(IPAddress.Loopback, 0);
            tam.Start();
            string goc = "http://127.0.0.1:" + ((IPEndPoint)tam.LocalEndpoint).Port + "/capnhat/";
            tam.Stop();
            var nghe = new HttpListener();
            nghe.Prefixes.Add(goc);
            nghe.Start();
            new Thread(() =>
            {
                while (nghe.IsListening)
                {
                    HttpListenerContext c = nghe.GetContext();
                    string f = Path.Combine(kho, c.Request.Url.AbsolutePath.Substring("/capnhat/".Length));
                    if (File.Exists(f)) { byte[] b = File.ReadAllBytes(f); c.Response.OutputStream.Write(b, 0, b.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                Thu.CapNhat(goc.TrimEnd('/'), game);
                Thu.KhopBan(game, Ban1());
            }
            finally { nghe.Close(); }
        }

        [Fact]
        public void GiuLai_KhongGhiDeKhongXoa()
        {
            string kho = Thu.Tam(), game = Thu.Tam();
            var giu = new Dictionary<string, object> { { "giu_lai", new[] { "cfg/*", "giu.txt" } } };
            var v1 = Ban1();
            v1["cfg/a.txt"] = Thu.NgauNhien(50, 12);
            v1["giu.txt"] = Thu.NgauNhien(60, 13);
            Thu.PhatHanh(kho, "1", v1, giu);
            Thu.CapNhat(kho, game);
            File.WriteAllText(Path.Combine(game, "cfg", "a.txt"), "cua toi");
            File.WriteAllText(Path.Combine(game, "giu.txt"), "cua toi");

            var v2 = Ban1();
            v2["giu.txt"] = Thu.NgauNhien(60, 14);
            Thu.PhatHanh(kho, "2", v2, giu);
            Thu.CapNhat(kho, game, true);
            Assert.Equal("cua toi", File.ReadAllText(Path.Combine(game, "cfg", "a.txt")));
            Assert.Equal("cua toi", File.ReadAllText(Path.Combine(game, "giu.txt")));
        }

        [Fact]
        public void KiemTra_TinTrangThai_KiemDayDuThiSua()
        {
            string kho = Thu.Tam(), game = Thu.Tam(), manh = Path.Combine(kho, "manh");
            Thu.PhatHanh(kho, "1", Ban1());
            Thu.CapNhat(kho, game);
            // Khong con manh nao trong kho: lan cap nhat thu hai khong duoc tai gi.
            Directory.Move(manh, manh + ".cat");
            Thu.CapNhat(kho, game);

            string tep = Path.Combine(game, "data", "lon.pck");
            byte[] b = File.ReadAllBytes(tep);
            b[2500] ^= 0xff;
            File.WriteAllBytes(tep, b);
            Thu.CapNhat(kho, game);
            Assert.Equal(b, File.ReadAllBytes(tep));

            Directory.Move(manh + ".cat", manh);
            Thu.CapNhat(kho, game, true);
            Thu.KhopBan(game, Ban1());
        }

        [Fact]
        public void LichSuSai_LanHaiVanRapDung()
        {
            string kho = Thu.Tam(), game = Thu.Tam();
            Thu.PhatHanh(kho, "1", Ban1());
            Thu.CapNhat(kho, game);
            // lich_su/1.json cung ma bam file nhung danh sach manh dao nguoc: khong khop voi file da cai.
            string ls = Path.Combine(kho, "lich_su", "1.json");
            var ser = new JavaScriptSerializer();
            var cu = (Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(ls));
            foreach (Dictionary<string, object> f in (object[])cu["file"]) Array.Reverse((object[])f["c"]);
            File.WriteAllText(ls, ser.Serialize(cu));

            var v2 = Ban1();
            v2["data/lon.pck"][4990] ^= 0xff;
            Thu.PhatHanh(kho, "2", v2);
            Thu.CapNhat(kho, game);
            Thu.KhopBan(game, v2);
        }

        [Fact]
        public void ManhHong_BaoLoiClientGoc()
        {
            string kho = Thu.Tam(), game = Thu.Tam();
            Thu.PhatHanh(kho, "1", Ban1(), new Dictionary<string, object> { { "client_goc", "https://tai.example/client" } });
            string mot = Directory.GetFiles(Path.Combine(kho, "manh"), "*", SearchOption.AllDirectories)[0];
            File.WriteAllBytes(mot, Thu.NgauNhien((int)new FileInfo(mot).Length, 15));
            Exception e = Assert.ThrowsAny<Exception>(() => Thu.CapNhat(kho, game));
            Assert.Contains("hãy tải lại client gốc tại https://tai.example/client", e.Message);
        }

        [Fact]
        public void TrangThai_LuuRoiDocLai_BoDongThieuTruong()
        {
            string game = Thu.Tam();
            var tt = new TrangThai(game) { PhienBan = "1.5.1.7" };
            tt.Tep["data/a.pck"] = new[] { "3", "44", "ab" };
            tt.Luu();
            File.AppendAllText(Path.Combine(game, ".evlevan", "trang_thai.txt"), "hong\t1\t2\nx\t1\t2\t3\t4\n", Encoding.UTF8);
            var doc = new TrangThai(game);
            Assert.Equal("1.5.1.7", doc.PhienBan);
            Assert.Equal(new[] { "data/a.pck" }, doc.Tep.Keys.ToArray());
            Assert.Equal(new[] { "3", "44", "ab" }, doc.Tep["data/a.pck"]);
        }

        [Fact]
        public void CaiDatGame_MucKeoTamNhinVaBong_ThamSoSauThang()
        {
            string game = Thu.Tam(), ini = Path.Combine(game, "element", "userdata", "systemsettings.ini");
            Assert.Equal(0, Thu.ChayExe(game, "--cai-dat-game --muc 0"));
            Assert.Contains("Sight=0", File.ReadAllText(ini));
            Assert.Contains("Shadow=0", File.ReadAllText(ini));
            Assert.Equal(0, Thu.ChayExe(game, "--cai-dat-game --muc 0 --tam-nhin 3 --bong 1"));
            Assert.Contains("Sight=3", File.ReadAllText(ini));
            Assert.Contains("Shadow=1", File.ReadAllText(ini));
        }
    }
}
