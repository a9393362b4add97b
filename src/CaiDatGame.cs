using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Evlevan
{
    /// <summary>Cai dat cua chinh game (element\userdata\systemsettings.ini). Game cung ghi tep nay
    /// va giu nhieu khoa khac, nen Ghi chi doi cac khoa o day va giu nguyen moi dong con lai.</summary>
    internal class CaiDatGame
    {
        public static readonly string[] TEN_MUC = { "Rất thấp", "Thấp", "Trung bình", "Cao", "Rất cao" };
        public static readonly string[] TEN_TAM_NHIN = { "Rất gần", "Gần", "Vừa", "Xa", "Rất xa" };

        // Che do hien thi thuong gap; CacCheDo chi giu nhung che do vua man hinh chinh.
        static readonly Size[] CHE_DO =
        {
            new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 800), new Size(1280, 1024),
            new Size(1366, 768), new Size(1440, 900), new Size(1600, 900), new Size(1680, 1050), new Size(1920, 1080),
            new Size(1920, 1200), new Size(2560, 1440), new Size(3840, 2160)
        };

        public readonly string Tep;
        public int Rong, Cao, Muc, TamNhin, Nhac, AmThanh;
        public bool ToanManHinh, DongBo, Bong;

        public CaiDatGame(string thuMuc)
        {
            Tep = Path.Combine(thuMuc, "element", "userdata", "systemsettings.ini");
            MacDinh();
            if (!File.Exists(Tep)) return;
            var gt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string muc = "";
            foreach (string dong in File.ReadAllLines(Tep))
            {
                string d = dong.Trim();
                int i = d.IndexOf('='), so;
                if (d.StartsWith("[") && d.EndsWith("]")) muc = d.Substring(1, d.Length - 2).Trim();
                else if (i > 0 && int.TryParse(d.Substring(i + 1).Trim(), out so)) gt[muc + "/" + d.Substring(0, i).Trim()] = so;
            }
            // Thieu khoa hoac gia tri ngoai khoang thi giu mac dinh.
            Func<string, int, int, int, int> lay = (k, md, min, max) =>
            {
                int v;
                return gt.TryGetValue(k, out v) && v >= min && v <= max ? v : md;
            };
            Rong = lay("Video/RenderWid", Rong, 1, int.MaxValue);
            Cao = lay("Video/RenderHei", Cao, 1, int.MaxValue);
            ToanManHinh = lay("Video/FullScreen", ToanManHinh ? 1 : 0, 0, 1) == 1;
            DongBo = lay("Video/VerticalSync", DongBo ? 1 : 0, 0, 1) == 1;
            Muc = lay("Video/Level", Muc, 0, 4);
            TamNhin = lay("Video/Sight", TamNhin, 0, 4);
            Bong = lay("Video/Shadow", Bong ? 1 : 0, 0, 1) == 1;
            Nhac = lay("Audio/MUSIC", Nhac, 0, 100);
            AmThanh = lay("Audio/SFX", AmThanh, 0, 100);
        }

        public void MacDinh()
        {
            Rong = 1024; Cao = 768; ToanManHinh = false; DongBo = true;
            Muc = 2; TamNhin = 2; Bong = true; Nhac = 60; AmThanh = 80;
        }

        public void Ghi()
        {
            var dong = File.Exists(Tep) ? File.ReadAllLines(Tep).ToList() : new List<string>();
            Dat(dong, "Video", "RenderWid", Rong);
            Dat(dong, "Video", "RenderHei", Cao);
            Dat(dong, "Video", "FullScreen", ToanManHinh ? 1 : 0);
            Dat(dong, "Video", "VerticalSync", DongBo ? 1 : 0);
            Dat(dong, "Video", "Level", Muc);
            Dat(dong, "Video", "Sight", TamNhin);
            Dat(dong, "Video", "Shadow", Bong ? 1 : 0);
            Dat(dong, "Audio", "MUSIC", Nhac);
            Dat(dong, "Audio", "SFX", AmThanh);
            Directory.CreateDirectory(Path.GetDirectoryName(Tep));
            File.WriteAllLines(Tep, dong);
        }

        // Doi gia tri khoa trong muc; thieu khoa thi them vao cuoi muc, thieu muc thi them muc.
        static void Dat(List<string> dong, string muc, string khoa, int giaTri)
        {
            int i = dong.FindIndex(d => string.Equals(d.Trim(), "[" + muc + "]", StringComparison.OrdinalIgnoreCase));
            if (i < 0) { dong.Add("[" + muc + "]"); dong.Add(khoa + "=" + giaTri); return; }
            for (i++; i < dong.Count && !dong[i].TrimStart().StartsWith("["); i++)
            {
                int b = dong[i].IndexOf('=');
                if (b > 0 && string.Equals(dong[i].Substring(0, b).Trim(), khoa, StringComparison.OrdinalIgnoreCase))
                { dong[i] = khoa + "=" + giaTri; return; }
            }
            dong.Insert(i, khoa + "=" + giaTri);
        }

        public static void TaoMacDinhNeuThieu(string thuMuc)
        {
            var g = new CaiDatGame(thuMuc);
            if (!File.Exists(g.Tep)) g.Ghi();
        }

        public static List<Size> CacCheDo()
        {
            Size mh = Screen.PrimaryScreen.Bounds.Size;
            return CHE_DO.Concat(new[] { mh }).Distinct()
                         .Where(s => s.Width <= mh.Width && s.Height <= mh.Height)
                         .OrderBy(s => s.Width).ThenBy(s => s.Height).ToList();
        }
    }
}
