/*
 * Shows a borderless settings window that loads values from a CaiDatGame object into a list of
 * on-screen rows, lets the user change them by mouse, wheel or keys, and writes them back through
 * Ghi on save. Each row is one of three kinds: a choice list with arrows, an on/off switch, or a
 * 0..100 slider. The rows are stacked from fixed layout constants, and the painting code and the
 * hit-testing code both use the same rectangles. Mouse handlers record hover and drag state in
 * fields, and the paint pass reads those fields. Clicking empty space drags the window.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Evlevan
{
    /// <summary>
    /// One settings row: Kieu 0 uses Ds and Chi, Kieu 1 uses Bat, and Kieu 2 uses GiaTri; the other
    /// fields are ignored for that kind.
    /// </summary>
    class HangCaiDat
    {
        public string Nhan; public int Kieu; public string[] Ds;
        public int Chi;        // kieu chon
        public bool Bat;       // kieu bat tat
        public int GiaTri;     // kieu truot 0..100
        /// <summary>
        /// O is both the hit area and the drawing box; Trai and Phai are the 32-pixel arrow zones
        /// at its two ends, and only choice rows use them.
        /// </summary>
        public Rectangle O, Trai, Phai;
        /// <summary>
        /// Only DoiChon invokes this, so values set directly (loading, defaults) do not trigger it.
        /// </summary>
        public Action Doi;     // goi khi chon thay doi
    }

    class HopCaiDat : Form
    {
        static readonly Color VANG = Color.FromArgb(255, 214, 120);
        /// <summary>
        /// Rows start at Y0 and are BUOC apart, so the eighth row sits at 78 + 7*41 = 365 and ends
        /// at 395, just above the footer text at 408.
        /// </summary>
        const int X_NHAN = 36, X_O = 262, W_O = 282, Y0 = 78, BUOC = 41;

        readonly CaiDatGame g;
        readonly Image nen;
        readonly List<Size> cheDo;
        readonly List<HangCaiDat> hang = new List<HangCaiDat>();
        readonly HangCaiDat hRes, hMan, hMuc, hTam, hBong, hDong, hNhac, hAm;
        readonly List<Nut> nuts = new List<Nut>();

        /// <summary>
        /// Set while a slider is held down; while set, mouse moves only update that slider and
        /// mouse-up ends the drag without pressing a button.
        /// </summary>
        HangCaiDat dangKeo;                // thanh truot dang keo
        /// <summary>
        /// reMui is -1 over the left arrow zone, 1 over the right one, and 0 elsewhere or when
        /// reHang is null.
        /// </summary>
        HangCaiDat reHang; int reMui;      // re xuong / re mui ten
        readonly bool gameDangMo;

        /// <summary>
        /// Used together in BamXuong to hand a click on empty space to Windows as a caption drag,
        /// which moves the borderless form.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        public HopCaiDat(CaiDatGame g, Image nen)
        {
            this.g = g; this.nen = nen;
            Text = "Cài đặt game – EVLEVAN";
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(580, 506);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; DoubleBuffered = true;
            BackColor = Color.Black;
            KeyPreview = true;

            // game dang mo thi khong ghi de duoc: game ghi lai khi thoat
            string exe = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(g.Tep)), "elementclient.exe");
            // The game executable is taken to be two folders above the settings file; a running
            // elementclient from that path sets gameDangMo, which only changes the footer warning.
            foreach (Process p in Process.GetProcessesByName("elementclient"))
            {
                // MainModule can throw for processes this one may not inspect; such processes are
                // skipped.
                try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) gameDangMo = true; }
                catch { }
            }

            cheDo = CaiDatGame.CacCheDo();
            Size moc = new Size(g.Rong, g.Cao);
            // The current size is added if the standard list lacks it, so NapTuMoHinh can find it;
            // the list is re-sorted by width, then height.
            if (!cheDo.Contains(moc))
            {
                cheDo.Add(moc);
                cheDo.Sort((x, y) => x.Width == y.Width ? x.Height.CompareTo(y.Height) : x.Width.CompareTo(y.Width));
            }
            hRes = Them("Độ phân giải", 0, cheDo.Select(s => s.Width + " × " + s.Height).ToArray());
            hMan = Them("Chế độ hiển thị", 0, new[] { "Cửa sổ", "Toàn màn hình" });
            hMuc = Them("Chất lượng đồ hoạ", 0, CaiDatGame.TEN_MUC);
            hTam = Them("Tầm nhìn", 0, CaiDatGame.TEN_TAM_NHIN);
            hBong = Them("Bóng đổ", 1);
            hDong = Them("Đồng bộ dọc (VSync)", 1);
            hNhac = Them("Nhạc nền", 2);
            hAm = Them("Âm thanh hiệu ứng", 2);
            // doi muc thi keo tam nhin/bong theo muc
            hMuc.Doi = () => { hTam.Chi = hMuc.Chi; hBong.Bat = hMuc.Chi > 0; };
            // Loading sets Chi and Bat directly, so hMuc.Doi does not overwrite the saved view
            // distance and shadow values here.
            NapTuMoHinh();

            // nut
            ThemNut(new Rectangle(ClientSize.Width - 44, 14, 28, 28), "✕", 2, Close);
            // Resets the model, then reloads the rows from it; nothing is written to disk until
            // LƯU.
            ThemNut(new Rectangle(X_NHAN, 452, 110, 34), "Mặc định", 1, () => { g.MacDinh(); NapTuMoHinh(); Invalidate(); });
            ThemNut(new Rectangle(ClientSize.Width - X_NHAN - 150 - 12 - 100, 452, 100, 34), "Huỷ", 1, Close);
            ThemNut(new Rectangle(ClientSize.Width - X_NHAN - 150, 446, 150, 46), "LƯU", 0, Luu);

            MouseDown += (s, e) => BamXuong(e);
            MouseMove += (s, e) => Di(e);
            // Buttons act on release, so BamXuong ignores presses on them; only a visible, enabled
            // button under the pointer runs its action.
            MouseUp += (s, e) =>
            {
                if (dangKeo != null) { dangKeo = null; return; }
                Nut n = nuts.FirstOrDefault(x => x.Hien && x.Bat && x.O.Contains(e.Location));
                if (n != null && n.Bam != null) n.Bam();
            };
            // Wheel up steps a choice back and wheel down steps it forward without wrapping;
            // sliders move by 5, clamped to 0..100; switches ignore the wheel.
            MouseWheel += (s, e) =>
            {
                HangCaiDat h = hang.FirstOrDefault(x => x.O.Contains(e.Location));
                if (h == null) return;
                if (h.Kieu == 0) DoiChon(h, e.Delta > 0 ? -1 : 1, false);
                else if (h.Kieu == 2) { h.GiaTri = Math.Max(0, Math.Min(100, h.GiaTri + (e.Delta > 0 ? 5 : -5))); Invalidate(); }
            };
            // KeyPreview lets the form see Escape and Enter before any child control.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) Close();
                else if (e.KeyCode == Keys.Return) Luu();
            };
        }

        HangCaiDat Them(string nhan, int kieu, string[] ds = null)
        {
            // For example, the third row (Count 2) gets y = 78 + 2*41 = 160.
            int y = Y0 + hang.Count * BUOC;
            HangCaiDat h = new HangCaiDat { Nhan = nhan, Kieu = kieu, Ds = ds, O = new Rectangle(X_O, y, W_O, 30) };
            h.Trai = new Rectangle(h.O.X, h.O.Y, 32, h.O.Height);
            h.Phai = new Rectangle(h.O.Right - 32, h.O.Y, 32, h.O.Height);
            // Arrow zones are computed from the full-width box first; a switch then gets a smaller
            // 120x24 box moved 3 pixels down.
            if (kieu == 1) h.O = new Rectangle(X_O, y + 3, 120, 24);
            hang.Add(h);
            return h;
        }
        Nut ThemNut(Rectangle o, string chu, int kieu, Action bam)
        {
            Nut n = new Nut { O = o, Chu = chu, Kieu = kieu, Bam = bam }; nuts.Add(n); return n;
        }

        void NapTuMoHinh()
        {
            // IndexOf returns -1 if the model's size is not in the list (for example after
            // MacDinh), which falls back to the first mode.
            hRes.Chi = Math.Max(0, cheDo.IndexOf(new Size(g.Rong, g.Cao)));
            hMan.Chi = g.ToanManHinh ? 1 : 0;
            hMuc.Chi = g.Muc; hTam.Chi = g.TamNhin;
            hBong.Bat = g.Bong; hDong.Bat = g.DongBo;
            hNhac.GiaTri = g.Nhac; hAm.GiaTri = g.AmThanh;
        }

        void Luu()
        {
            // Copies every row into the model before writing, so the model holds these values even
            // if Ghi then fails.
            Size r = cheDo[hRes.Chi];
            g.Rong = r.Width; g.Cao = r.Height; g.ToanManHinh = hMan.Chi == 1;
            g.Muc = hMuc.Chi; g.TamNhin = hTam.Chi; g.Bong = hBong.Bat; g.DongBo = hDong.Bat;
            g.Nhac = hNhac.GiaTri; g.AmThanh = hAm.GiaTri;
            // On success the dialog closes with OK; on failure the error is logged and shown, and
            // the form stays open.
            try { g.Ghi(); DialogResult = DialogResult.OK; Close(); }
            catch (Exception e)
            {
                NhatKy.Ghi("ghi cai dat loi: " + e);
                MessageBox.Show(this, "Không lưu được cài đặt: " + e.Message, Text);
            }
        }

        // ----------------------------------------------------------- tuong tac

        void DoiChon(HangCaiDat h, int buoc, bool vong)
        {
            // Wrapping example: n = 3, Chi = 2, buoc = +1 gives 3 % 3 = 0; the extra + n keeps -1
            // at 2. Without wrapping the value is clamped, and an unchanged index skips Doi and
            // the repaint.
            int n = h.Ds.Length;
            int chiMoi = h.Chi + buoc;
            chiMoi = vong ? ((chiMoi % n) + n) % n : Math.Max(0, Math.Min(n - 1, chiMoi));
            if (chiMoi == h.Chi) return;
            h.Chi = chiMoi;
            if (h.Doi != null) h.Doi();
            Invalidate();
        }

        void DatTruot(HangCaiDat h, int x)
        {
            // Maps x onto the track drawn by VeTruot, which starts at O.X + 8 and is O.Width - 70
            // = 212 pixels long; x = O.X + 114 gives 100*106/212 = 50.
            h.GiaTri = Math.Max(0, Math.Min(100, (int)Math.Round(100.0 * (x - h.O.X - 8) / (h.O.Width - 70))));
            Invalidate();
        }

        void BamXuong(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (nuts.Any(n => n.Hien && n.O.Contains(e.Location))) return;
            HangCaiDat h = hang.FirstOrDefault(x => x.O.Contains(e.Location));
            // 0xA1 with wParam 2 is WM_NCLBUTTONDOWN on HTCAPTION, so Windows moves the window as
            // if its title bar were dragged.
            if (h == null) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); return; }
            // The left arrow steps back and the right arrow steps forward, both clamped; a click
            // on the value text between them steps forward and wraps from the last entry to the
            // first.
            if (h.Kieu == 0) DoiChon(h, h.Trai.Contains(e.Location) ? -1 : 1, !h.Trai.Contains(e.Location) && !h.Phai.Contains(e.Location));
            else if (h.Kieu == 1) { h.Bat = !h.Bat; Invalidate(); }
            else { dangKeo = h; DatTruot(h, e.X); }
        }

        void Di(MouseEventArgs e)
        {
            // While dragging, hover state is frozen so the slider keeps its glow even when the
            // pointer leaves the row.
            if (dangKeo != null) { DatTruot(dangKeo, e.X); return; }
            bool dirty = false;
            foreach (Nut n in nuts)
            {
                bool re = n.Hien && n.O.Contains(e.Location);
                if (re != n.Re) { n.Re = re; dirty = true; }
            }
            HangCaiDat h = hang.FirstOrDefault(x => x.O.Contains(e.Location));
            int mui = h == null ? 0 : h.Trai.Contains(e.Location) ? -1 : h.Phai.Contains(e.Location) ? 1 : 0;
            if (h != reHang || mui != reMui) { reHang = h; reMui = mui; dirty = true; }
            // A hand cursor shows over any row and over enabled buttons; hovering a disabled
            // button keeps the default cursor.
            Cursor = (h != null || nuts.Any(n => n.Re && n.Bat)) ? Cursors.Hand : Cursors.Default;
            if (dirty) Invalidate();
        }

        // --------------------------------------------------------------- ve

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            gr.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int rong = ClientSize.Width, cao = ClientSize.Height;

            if (nen != null)
            {
                // The scale picks the larger ratio, so the image covers the form; it is then
                // enlarged 15% and centred, cropping the edges, before a dark overlay is drawn on
                // top.
                float ti = Math.Max((float)rong / nen.Width, (float)cao / nen.Height) * 1.15f;
                float w = nen.Width * ti, h = nen.Height * ti;
                gr.DrawImage(nen, (rong - w) / 2, (cao - h) / 2, w, h);
                using (SolidBrush toi = new SolidBrush(Color.FromArgb(205, 8, 11, 17))) gr.FillRectangle(toi, 0, 0, rong, cao);
            }
            else using (LinearGradientBrush tGoc = new LinearGradientBrush(new Rectangle(0, 0, rong, cao), Color.FromArgb(22, 28, 40), Color.FromArgb(8, 10, 16), 90f))
                    gr.FillRectangle(tGoc, 0, 0, rong, cao);

            // Two rounded frames: an outer gold border and a fainter inner one inset 4 pixels.
            using (GraphicsPath khung = CuaSo.BoGoc(new Rectangle(1, 1, rong - 3, cao - 3), 10))
            using (Pen p = new Pen(Color.FromArgb(200, 214, 160, 70), 1.6f)) gr.DrawPath(p, khung);
            using (GraphicsPath khung2 = CuaSo.BoGoc(new Rectangle(5, 5, rong - 11, cao - 11), 8))
            using (Pen p = new Pen(Color.FromArgb(60, 255, 214, 120), 1.0f)) gr.DrawPath(p, khung2);

            using (Font f = new Font("Georgia", 16f, FontStyle.Bold))
                CuaSo.ChuBong(gr, "CÀI ĐẶT GAME", f, VANG, 32, 20);
            using (Pen v = new Pen(Color.FromArgb(120, 255, 214, 120))) gr.DrawLine(v, 32, 58, rong - X_NHAN, 58);

            using (Font fNhan = new Font("Segoe UI", 10f))
            using (Font fO = new Font("Segoe UI Semibold", 10f))
                foreach (HangCaiDat h in hang)
                {
                    // A switch's box is already 3 pixels lower, so its label needs a smaller
                    // offset to line up with the other labels.
                    CuaSo.ChuBong(gr, h.Nhan, fNhan, Color.FromArgb(232, 232, 236), X_NHAN, h.O.Y + (h.Kieu == 1 ? 1 : 5));
                    if (h.Kieu == 0) VeChon(gr, h, fO);
                    else if (h.Kieu == 1) VeBat(gr, h, fO);
                    else VeTruot(gr, h, fO);
                }

            // When the game is running, the warning is drawn in orange because the game rewrites
            // this file when it exits.
            string ghi = gameDangMo
                ? "Game đang mở: hãy tắt game trước, nếu không game sẽ ghi đè cài đặt này khi thoát."
                : "Áp dụng từ lần vào game sau. Trong game vẫn đổi được ở mục Hệ thống.";
            using (Font fGhi = new Font("Segoe UI", 8.5f))
            {
                CuaSo.ChuBong(gr, ghi, fGhi, gameDangMo ? Color.FromArgb(255, 170, 90) : Color.FromArgb(170, 176, 186), X_NHAN, 408);
                CuaSo.ChuBong(gr, "Lưu vào element\\userdata\\systemsettings.ini", fGhi, Color.FromArgb(120, 126, 136), X_NHAN, 425);
            }

            // Buttons are drawn last so they sit above everything else.
            foreach (Nut n in nuts) if (n.Hien) CuaSo.VeNut(gr, n);
        }

        void VeKhung(Graphics gr, Rectangle r, bool re)
        {
            using (GraphicsPath hop = CuaSo.BoGoc(r, 6))
            {
                using (SolidBrush nen = new SolidBrush(Color.FromArgb(re ? 215 : 180, 18, 24, 36))) gr.FillPath(nen, hop);
                using (Pen vien = new Pen(Color.FromArgb(re ? 230 : 140, 255, 214, 120), 1.2f)) gr.DrawPath(vien, hop);
            }
        }

        void VeChon(Graphics gr, HangCaiDat h, Font f)
        {
            bool re = reHang == h;
            VeKhung(gr, h.O, re);
            using (Font tenMui = new Font("Segoe UI", 17f, FontStyle.Bold))
            using (StringFormat cc = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // An arrow is dimmed at the matching end of the list and turns white when hovered;
                // mid-list values keep both arrows gold.
                bool coTrai = h.Chi > 0, coPhai = h.Chi < h.Ds.Length - 1;
                using (SolidBrush nut = new SolidBrush(coTrai ? (re && reMui == -1 ? Color.White : VANG) : Color.FromArgb(70, 200, 200, 200)))
                    gr.DrawString("‹", tenMui, nut, new RectangleF(h.Trai.X, h.Trai.Y - 2, h.Trai.Width, h.Trai.Height), cc);
                using (SolidBrush nut = new SolidBrush(coPhai ? (re && reMui == 1 ? Color.White : VANG) : Color.FromArgb(70, 200, 200, 200)))
                    gr.DrawString("›", tenMui, nut, new RectangleF(h.Phai.X, h.Phai.Y - 2, h.Phai.Width, h.Phai.Height), cc);
                using (SolidBrush chu = new SolidBrush(Color.White))
                    gr.DrawString(h.Ds[h.Chi], f, chu, new RectangleF(h.Trai.Right, h.O.Y, h.Phai.X - h.Trai.Right, h.O.Height), cc);
            }
        }

        void VeBat(Graphics gr, HangCaiDat h, Font f)
        {
            Rectangle vien = new Rectangle(h.O.X, h.O.Y, 52, h.O.Height);
            using (GraphicsPath thanh = CuaSo.BoGoc(vien, vien.Height / 2))
            {
                if (h.Bat) using (LinearGradientBrush t = new LinearGradientBrush(vien, Color.FromArgb(255, 222, 130), Color.FromArgb(184, 112, 20), 90f)) gr.FillPath(t, thanh);
                else using (SolidBrush t = new SolidBrush(Color.FromArgb(200, 52, 56, 64))) gr.FillPath(t, thanh);
                using (Pen vien2 = new Pen(h.Bat ? Color.FromArgb(110, 60, 10) : Color.FromArgb(reHang == h ? 230 : 140, 255, 214, 120), 1.2f)) gr.DrawPath(vien2, thanh);
            }
            // The knob is 6 pixels shorter than the pill (18 for a 24-high switch) and sits 3
            // pixels in from the left or right end.
            int dk = vien.Height - 6;
            int x = h.Bat ? vien.Right - dk - 3 : vien.X + 3;
            using (SolidBrush cham = new SolidBrush(h.Bat ? Color.FromArgb(255, 252, 240) : Color.FromArgb(170, 170, 176)))
                gr.FillEllipse(cham, x, vien.Y + 3, dk, dk);
            CuaSo.ChuBong(gr, h.Bat ? "Bật" : "Tắt", f, h.Bat ? VANG : Color.FromArgb(180, 180, 186), vien.Right + 10, vien.Y + 2);
        }

        void VeTruot(Graphics gr, HangCaiDat h, Font f)
        {
            int x0 = h.O.X + 8, dai = h.O.Width - 70, yThe = h.O.Y + h.O.Height / 2;
            Rectangle rach = new Rectangle(x0, yThe - 3, dai, 6);
            using (GraphicsPath de = CuaSo.BoGoc(rach, 3))
            using (SolidBrush rong = new SolidBrush(Color.FromArgb(200, 40, 44, 52)))
                gr.FillPath(rong, de);
            // Fill length is proportional to GiaTri, so 50 on the 212-pixel track ends at x0 +
            // 106.
            int xCuoi = x0 + (int)(dai * h.GiaTri / 100.0);
            // Fills under 2 pixels are skipped; the brush rectangle is kept at least 2 wide.
            if (xCuoi - x0 >= 2)
                using (GraphicsPath thanh = CuaSo.BoGoc(new Rectangle(x0, yThe - 3, xCuoi - x0, 6), 3))
                using (LinearGradientBrush t = new LinearGradientBrush(new Rectangle(x0, yThe - 3, Math.Max(2, xCuoi - x0), 6), Color.FromArgb(184, 112, 20), Color.FromArgb(255, 222, 130), 0f))
                    gr.FillPath(t, thanh);
            // The glow appears while the row is hovered or while its slider is being dragged.
            bool nong = reHang == h || dangKeo == h;
            if (nong)
                using (SolidBrush quang = new SolidBrush(Color.FromArgb(70, 255, 220, 120)))
                    gr.FillEllipse(quang, xCuoi - 12, yThe - 12, 24, 24);
            using (LinearGradientBrush cc = new LinearGradientBrush(new Rectangle(xCuoi - 8, yThe - 8, 16, 16), Color.FromArgb(255, 250, 220), Color.FromArgb(214, 150, 40), 90f))
                gr.FillEllipse(cc, xCuoi - 8, yThe - 8, 16, 16);
            using (Pen v = new Pen(Color.FromArgb(110, 60, 10), 1.2f)) gr.DrawEllipse(v, xCuoi - 8, yThe - 8, 16, 16);
            CuaSo.ChuBong(gr, h.GiaTri.ToString(), f, Color.White, x0 + dai + 18, h.O.Y + 5);
        }
    }
}
