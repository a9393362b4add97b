using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Evlevan
{
    /// <summary>Moi cong viec cua chuong trinh mot test, chay nhu nguoi dung chay.</summary>
    public class CongViecTests
    {
        [Fact]
        public void CaiDatGame_GhiCaiDatVaGiuDongCuaGame()
        {
            string game = Thu.Tam(), ini = Path.Combine(game, "element", "userdata", "systemsettings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[Video]\r\nRenderWid=800\r\nGamma=7\r\n[Khac]\r\nX=1\r\n");
            Assert.Equal(0, Thu.ChayExe(game, "--cai-dat-game --do-phan-giai 1280x720 --toan-man-hinh --muc 3 --nhac 150"));
            string s = File.ReadAllText(ini);
            foreach (string k in new[] { "RenderWid=1280", "RenderHei=720", "FullScreen=1", "Level=3", "Sight=3", "Shadow=1", "MUSIC=100", "Gamma=7", "X=1" })
                Assert.Contains(k, s);
            Assert.DoesNotContain("800", s);

            Assert.Equal(1, Thu.ChayExe(game, "--cai-dat-game --do-phan-giai abc"));
            Assert.Contains("[cai-dat-game] LOI", File.ReadAllText(Path.Combine(game, ".evlevan", "launcher.log")));
        }

        [Fact]
        public void Chup_GhiHaiAnh()
        {
            string game = Thu.Tam(), anh = Path.Combine(game, "anh");
            Assert.Equal(0, Thu.ChayExe(game, "--chup " + anh));
            Assert.True(new FileInfo(Path.Combine(anh, "launcher.png")).Length > 0);
            Assert.True(new FileInfo(Path.Combine(anh, "cai-dat.png")).Length > 0);
        }

        [Fact]
        public void TuDong_KhoKhacKhoa_ChiVaoBanDaCai()
        {
            string game = Thu.Tam(), kho = Thu.Tam(), element = Path.Combine(game, "element");
            Thu.PhatHanh(kho, "2", new Dictionary<string, byte[]> { { "a.bin", Thu.NgauNhien(100, 1) } });
            Assert.Equal(1, Thu.ChayExe(game, "--tu-dong --vao-game --them-tham-so X", kho));
            Assert.False(Directory.Exists(element));

            File.WriteAllText(Path.Combine(game, ".evlevan", "trang_thai.txt"), "phien_ban=1\n");
            Directory.CreateDirectory(element);
            File.Copy(Path.Combine(Thu.Bin, "elementclient.exe"), Path.Combine(element, "elementclient.exe"));
            Assert.Equal(0, Thu.ChayExe(game, "--tu-dong --vao-game --them-tham-so X", kho));
            string dong = Thu.ChoGame(element);
            Assert.Equal("startbypatcher tghmphien:" + File.ReadAllLines(Path.Combine(game, ".evlevan", "phien"))[0] + " X", dong);
            Assert.False(File.Exists(Path.Combine(game, "a.bin")));
        }

        [Fact]
        public void CapNhat_CaiMoiRoiLenBan_VaoGame()
        {
            string game = Thu.Tam(), kho = Thu.Tam();
            var v1 = new Dictionary<string, byte[]>
            {
                { "element/elementclient.exe", File.ReadAllBytes(Path.Combine(Thu.Bin, "elementclient.exe")) },
                { "data/lon.pck", Thu.NgauNhien(5000, 2) }, { "data/bo.txt", Thu.NgauNhien(300, 3) }
            };
            Thu.PhatHanh(kho, "1", v1);
            Thu.CapNhat(kho, game);
            Thu.KhopBan(game, v1);

            var v2 = new Dictionary<string, byte[]>(v1);
            v2.Remove("data/bo.txt");
            byte[] lon = (byte[])v1["data/lon.pck"].Clone();
            lon[4900] ^= 0xff;
            v2["data/lon.pck"] = lon;
            v2["data/moi.txt"] = Thu.NgauNhien(2500, 4);
            Thu.PhatHanh(kho, "2", v2);
            BoCapNhat bc = Thu.CapNhat(kho, game);
            Thu.KhopBan(game, v2);
            Assert.False(File.Exists(Path.Combine(game, "data", "bo.txt")));
            Assert.Equal("2", new TrangThai(game).PhienBan);

            PhienChay.ChayGame(game, bc.Ban, null);
            Assert.Equal("startbypatcher game:evlevan tghmphien:" + File.ReadAllLines(Path.Combine(game, ".evlevan", "phien"))[0],
                         Thu.ChoGame(Path.Combine(game, "element")));

            // File rap sau dung lai manh cu cua file rap truoc no: lon -> moi -> z.
            var v3 = new Dictionary<string, byte[]>(v2);
            v3["data/lon.pck"] = Thu.NgauNhien(5000, 6);
            v3["data/moi.txt"] = lon.Take(1024).Concat(Thu.NgauNhien(1000, 7)).ToArray();
            v3["data/z.txt"] = v2["data/moi.txt"].Skip(1024).Take(1024).ToArray();
            Thu.PhatHanh(kho, "3", v3);
            Thu.CapNhat(kho, game);
            Thu.KhopBan(game, v3);
        }

        [Fact]
        public void CuaSo_CapNhatRoiVaoGame()
        {
            string game = Thu.Tam(), kho = Thu.Tam();
            var v1 = new Dictionary<string, byte[]> { { "data/a.pck", Thu.NgauNhien(3000, 5) } };
            Thu.PhatHanh(kho, "1", v1);
            // tormeto.ini canh exe dang chay, nhu chuong trinh doc; kho ky bang khoa khac nen bi tu choi.
            string ini = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "tormeto.ini");
            File.WriteAllText(ini, "thu_muc=" + game + "\r\nkho=" + kho + "\r\n");
            try
            {
                using (var cs = new CuaSo())
                {
                    cs.Show();
                    Kho khoMoi;
                    cs.NhanManifest(BoCapNhat.TaiManifest(new Kho(kho), Thu.KhoaCong, out khoMoi), khoMoi);
                    Assert.Equal("CẬP NHẬT", cs.nChinh.Chu);
                    cs.nChinh.Bam();
                    for (int i = 0; i < 1500 && cs.nChinh.Chu != "VÀO GAME"; i++) { Application.DoEvents(); Thread.Sleep(20); }
                    Assert.Equal("VÀO GAME", cs.nChinh.Chu);
                    Thu.KhopBan(game, v1);
                }
            }
            finally { File.Delete(ini); }
        }
    }
}
