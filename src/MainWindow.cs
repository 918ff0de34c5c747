/*
 * Runs a WPF wizard that installs, repairs, updates or uninstalls a product described by a
 * Manifest, using files from an open ZipArchive. The constructor picks the route: a null archive
 * means uninstall only; otherwise a found previous install leads either to the maintenance page or
 * to the welcome page. Git shows one page panel and resets the buttons, and Ileri_Click and
 * Geri_Click move between pages from the current Sayfa value. Baslat runs Motor on a background
 * task and marshals its stage, progress and line events back to the UI thread. Bitir then fills
 * the final page from the Motor counters and warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BravoTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sayfa names the page panels that Git switches between. Is holds the job chosen for
        /// Baslat and Bitir.
        /// </summary>
        enum Sayfa { Hos, Soz, Sec, Haz, Kur, Son, Bakim, Kaldir }
        enum Is { Kurulum, Onarim, Kaldirma }

        /// <summary>
        /// Built once through Firca, so these shared brushes are frozen and immutable.
        /// </summary>
        static readonly System.Windows.Media.SolidColorBrush Mavi = Firca("#1793C7");
        static readonly System.Windows.Media.SolidColorBrush Gri = Firca("#C5D3DF");
        static readonly System.Windows.Media.SolidColorBrush Soluk = Firca("#8A9CAD");
        static readonly System.Windows.Media.SolidColorBrush Koyu = Firca("#0B3A52");
        static readonly System.Windows.Media.SolidColorBrush YesilF = Firca("#1F8A4C");

        /// <summary>
        /// A null paket puts the window in uninstall-only mode (see yalnizKaldirma). The archive is
        /// disposed in OnClosed.
        /// </summary>
        readonly Manifest m;
        readonly ZipArchive paket;
        readonly Motor motor;
        readonly Gunluk log = new Gunluk();
        /// <summary>
        /// Null when no earlier install was found. Every use on the maintenance, uninstall and
        /// repair routes assumes a value here.
        /// </summary>
        readonly OncekiKurulum onceki;
        readonly bool yalnizKaldirma;
        /// <summary>
        /// One entry per header step built by AdimlariKur. cizgi is the connector to the previous
        /// step and is null for the first step.
        /// </summary>
        readonly List<(Border ust, TextBlock sayi, TextBlock ad, Border cizgi)> adimlar = new List<(Border, TextBlock, TextBlock, Border)>();
        /// <summary>
        /// One entry per progress stage built by AsamalariKur, indexed by the stage number that
        /// Motor reports.
        /// </summary>
        readonly List<(System.Windows.Shapes.Ellipse dot, TextBlock ad, TextBlock sayac)> asamalar = new List<(System.Windows.Shapes.Ellipse, TextBlock, TextBlock)>();
        /// <summary>
        /// Holds at most the last four log lines shown on the progress page (see MiniGunluk).
        /// </summary>
        readonly Queue<string> miniGunluk = new Queue<string>();
        Sayfa sayfa;
        Is yapilacak;
        /// <summary>
        /// calisiyor blocks closing while Motor runs. bitti makes AdimGoster draw the active step
        /// as done rather than current.
        /// </summary>
        bool calisiyor, bitti;
        /// <summary>
        /// The stage index last passed to AsamaGoster, so the pulse animation starts only when the
        /// stage changes.
        /// </summary>
        int sonAsama = -1;
        /// <summary>
        /// Kept so Bitir can mark the last header step of whichever step set is current.
        /// </summary>
        string[] adimAdlari;

        public MainWindow(Manifest m, ZipArchive paket)
        {
            InitializeComponent();
            this.m = m;
            this.paket = paket;
            // Motor shares the same Gunluk, so its log lines and the wizard's go to the same file
            // once one is attached.
            motor = new Motor(m, paket, log);
            // A null archive means there are no files to install, so only uninstall is possible.
            yalnizKaldirma = paket == null;
            txtPencereBaslik.Text = m.Urun + " " + (yalnizKaldirma ? "Kaldırma" : "Kurulumu");
            Title = txtPencereBaslik.Text;
            txtModul.Text = string.IsNullOrWhiteSpace(m.Modul) ? "Acente" : m.Modul;
            txtWeb.Text = m.Web;
            txtAltSurum.Text = "Sürüm " + m.Surum + " · Powered by GALNENIA Software";
            // Spaces out the badge letters, e.g. "KURULUM" becomes "K U R U L U M".
            txtRozet.Text = string.Join(" ", (yalnizKaldirma ? "KALDIRMA" : "KURULUM").ToCharArray());
            log.Yaz(m.Urun + " " + m.Surum + " kurulum programı başladı (" + App.Exe + ")");

            if (yalnizKaldirma)
            {
                // Without a "klasor" argument the product folder is taken as two levels above the
                // running exe, e.g. C:\PSPforSQL\Kurulum\BravoTec.exe gives C:\PSPforSQL.
                string klasor = App.Arg.TryGetValue("klasor", out string k) ? k : Path.GetDirectoryName(Path.GetDirectoryName(App.Exe));
                // The uninstall route builds the previous-install record by hand and takes the
                // version from the manifest, without asking Motor.
                onceki = new OncekiKurulum { Klasor = klasor, Surum = m.Surum };
                // Uninstall logs go to the temp folder because the product folder is about to be
                // deleted.
                log.DosyayaBagla(Path.Combine(Path.GetTempPath(), $"PSPforSQL_Kaldirma_{DateTime.Now:yyyyMMdd_HHmmss}.log"));
                yapilacak = Is.Kaldirma;
                AdimlariKur("Onay", "Kaldırma", "Tamamlandı");
                Git(Sayfa.Kaldir);
                return;
            }

            // This is only a first log location; Baslat reattaches the log inside the target
            // folder once install or repair starts.
            log.DosyayaBagla(Path.Combine(Path.GetTempPath(), $"PSPforSQL_Kurulum_{DateTime.Now:yyyyMMdd_HHmmss}.log"));
            onceki = motor.OncekiKurulumuBul();

            HosGeldinizHazirla();
            txtLisans.Text = string.IsNullOrWhiteSpace(m.Lisans) ? "Lisans metni bu kurulumda yok." : m.Lisans;
            // Defaults the folder to the earlier install location so an update lands in the same
            // place.
            txtKlasor.Text = onceki?.Klasor ?? m.VarsayilanKlasor;
            // The startup checkbox is shown only when the manifest defines a Baslangic shortcut.
            // Baslat ignores it while it is hidden.
            chkBaslangic.Visibility = m.Kisayollar.Any(x => x.Yer == KisayolYeri.Baslangic) ? Visibility.Visible : Visibility.Collapsed;
            // If no file has Istemcide false (including an empty list), the Istemci option is
            // disabled.
            if (!m.Dosyalar.Any(d => !d.Istemcide)) rbIstemci.IsEnabled = false;

            AdimlariKur("Hoş Geldiniz", "Sözleşme", "Seçenekler", "Hazırlık", "Kurulum", "Tamamlandı");
            // An install found and not marked EskiKurulumProgrami goes to the maintenance choices.
            // One made by the old program goes through the normal wizard with Guncelleme
            // preselected.
            if (onceki != null && !onceki.EskiKurulumProgrami)
            {
                BakimHazirla();
                Git(Sayfa.Bakim);
            }
            else
            {
                if (onceki != null) rbGuncelle.IsChecked = true;
                Git(Sayfa.Hos);
            }
        }

        /// <summary>
        /// Parses a hex color into a frozen brush. Freezing makes it immutable, so the static
        /// brushes can be shared.
        /// </summary>
        static System.Windows.Media.SolidColorBrush Firca(string renk)
        {
            var f = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFromString(renk);
            f.Freeze();
            return f;
        }

        /// <summary>
        /// Fills the welcome page: counts and names of the .exe files, the number of files marked
        /// Kaydet, and the estimated space for a full install.
        /// </summary>
        void HosGeldinizHazirla()
        {
            int exeSayisi = m.Dosyalar.Count(d => d.Tur == DosyaTuru.Exe && d.Ad.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            int kayitSayisi = m.Dosyalar.Count(d => d.Kaydet);
            // Lists at most six exe names. With eight exes, the first six are shown and the count
            // line adds " …".
            string ad = string.Join(", ", m.Dosyalar.Where(d => d.Tur == DosyaTuru.Exe && d.Ad.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .Select(d => Path.GetFileNameWithoutExtension(d.HedefDosyaAdi)).Take(6));
            txtHosAciklama.Text = $"Bu sihirbaz {m.Urun} {m.Surum} sürümünü bilgisayarınıza kurar. Kuruluma başlamadan önce programın bütün bilgisayarlarda kapalı olması önerilir.";
            Madde(stkHosMaddeler, "M2,4 L18,4 M2,10 L18,10 M2,16 L12,16", $"{exeSayisi} program", ad + (exeSayisi > 6 ? " …" : ""));
            Madde(stkHosMaddeler, "M3,10 L8,15 L17,4", $"{kayitSayisi} bileşen Windows'a kaydedilir", "Windows'taki daha yeni sürümlerin üzerine yazılmaz");
            Madde(stkHosMaddeler, "M10,1 L18,5 L18,10 C18,15 14.5,18 10,19 C5.5,18 2,15 2,10 L2,5 Z", "Ayarlarınız korunur", "Mevcut .ini dosyalarının üzerine yazılmaz; yalnız eksik olanlar eklenir");
            Bilgi(wrpHosBilgi, "Windows 10 / 11");
            Bilgi(wrpHosBilgi, "Gerekli alan ≈ " + Mb(motor.GerekliAlan(KurulumTuru.Tam)));
            Bilgi(wrpHosBilgi, "Süre ≈ 1–2 dakika");
        }

        /// <summary>
        /// Sizes under 1 MiB are shown in KB with a minimum of 1, e.g. 500 bytes gives "1 KB".
        /// Larger sizes are shown in MB, e.g. 5,242,880 gives "5 MB".
        /// </summary>
        static string Mb(long b) => b < 1024 * 1024 ? $"{Math.Max(1, b / 1024):N0} KB" : $"{b / 1024.0 / 1024.0:N0} MB";

        /// <summary>
        /// Adds a row to a panel: a rounded icon drawn from the path geometry in simge, a bold
        /// heading and an optional dimmer second line that is omitted when alt is empty.
        /// </summary>
        void Madde(Panel p, string simge, string ust, string alt)
        {
            var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var ikon = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9), Background = Firca("#E2F1FA"),
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(simge), Stroke = (Brush)FindResource("Mavi"), StrokeThickness = 2, Width = 20, Height = 20,
                    Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            DockPanel.SetDock(ikon, Dock.Left); dp.Children.Add(ikon);
            var yazi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            yazi.Children.Add(new TextBlock { Text = ust, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Baslik") });
            if (!string.IsNullOrEmpty(alt)) yazi.Children.Add(new TextBlock { Text = alt, FontSize = 12, Foreground = (Brush)FindResource("YaziSoluk"), TextTrimming = TextTrimming.CharacterEllipsis });
            dp.Children.Add(yazi);
            p.Children.Add(dp);
        }

        /// <summary>
        /// Adds a pill-shaped info label to the panel. The right margin spaces consecutive pills.
        /// </summary>
        void Bilgi(Panel p, string metin)
        {
            p.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = (Brush)FindResource("Cizgi"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(11, 4, 11, 4), Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = metin, FontSize = 12, Foreground = (Brush)FindResource("YaziSoluk") }
            });
        }

        /// <summary>
        /// Offers choices based on how the installed version compares with the package version. If
        /// either string fails to parse, fark defaults to 1 and the package is treated as newer.
        /// </summary>
        void BakimHazirla()
        {
            txtBakimBaslik.Text = m.Urun + " Zaten Kurulu";
            Version.TryParse(onceki.Surum, out Version dk);
            Version.TryParse(m.Surum, out Version pk);
            // Example: installed 1.2.0 and package 1.3.0 give fark 1, so update. Equal versions
            // hide update and preselect repair. An older package offers a downgrade, hides repair
            // and preselects uninstall.
            int fark = dk != null && pk != null ? pk.CompareTo(dk) : 1;
            txtBakimAciklama.Text = "Bu bilgisayarda " + onceki.Surum + " sürümü kurulu (" + onceki.Klasor + "). Ne yapmak istiyorsunuz?";
            if (fark > 0) txtBakimGuncelle.Text = m.Surum + " sürümüne güncelle";
            else if (fark == 0) { rbBakimGuncelle.Visibility = Visibility.Collapsed; rbBakimOnar.IsChecked = true; }
            else { txtBakimGuncelle.Text = "Eski sürüme (" + m.Surum + ") dön"; rbBakimOnar.Visibility = Visibility.Collapsed; rbBakimKaldir.IsChecked = true; }
        }

        /// <summary>
        /// Rebuilds the step header from scratch for the given names. Both step sets reuse it, so
        /// it clears the columns, children and the adimlar list first.
        /// </summary>
        void AdimlariKur(params string[] adlar)
        {
            adimAdlari = adlar;
            grdAdimlar.Children.Clear(); grdAdimlar.ColumnDefinitions.Clear(); adimlar.Clear();
            for (int i = 0; i < adlar.Length; i++)
            {
                grdAdimlar.ColumnDefinitions.Add(new ColumnDefinition());
                var blok = new Grid(); Grid.SetColumn(blok, i);
                Border cizgi = null;
                // The connector for step i sits in a grid spanning columns i-1 and i with a 1:2:1
                // split. Its middle column therefore runs from the center of the previous circle
                // to the center of this one, and the 16 px margins keep it clear of both circles.
                if (i > 0)
                {
                    var satir = new Grid();
                    satir.ColumnDefinitions.Add(new ColumnDefinition()); satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); satir.ColumnDefinitions.Add(new ColumnDefinition());
                    cizgi = new Border { Height = 2, Background = Gri, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 10, 16, 0) };
                    Grid.SetColumn(cizgi, 1); satir.Children.Add(cizgi);
                    Grid.SetColumn(satir, i - 1); Grid.SetColumnSpan(satir, 2); grdAdimlar.Children.Add(satir);
                }
                var ust = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1.5), BorderBrush = Gri, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
                var sayi = new TextBlock { Text = (i + 1).ToString(), FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Soluk, FontFamily = (System.Windows.Media.FontFamily)FindResource("Poppins") };
                ust.Child = sayi;
                var ad = new TextBlock { Text = adlar[i], FontSize = 11, Foreground = Soluk, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 27, 0, 0), FontFamily = (System.Windows.Media.FontFamily)FindResource("Poppins"), TextTrimming = TextTrimming.CharacterEllipsis };
                blok.Children.Add(ust); blok.Children.Add(ad); grdAdimlar.Children.Add(blok);
                adimlar.Add((ust, sayi, ad, cizgi));
            }
        }

        /// <summary>
        /// Colors every step relative to the active index. Steps before etkin get a check mark,
        /// etkin is highlighted as current, and later steps stay grey. When bitti is set, etkin
        /// itself is drawn as done.
        /// </summary>
        void AdimGoster(int etkin)
        {
            for (int i = 0; i < adimlar.Count; i++)
            {
                var (ust, sayi, ad, cizgi) = adimlar[i];
                // Example: with etkin 2 and bitti false, steps 0 and 1 are done and step 2 is
                // current. With bitti true, step 2 is also done.
                bool yapildi = i < etkin || (bitti && i == etkin);
                bool suAnki = i == etkin && !bitti;
                ust.Background = yapildi ? Mavi : suAnki ? Firca("#E2F3FB") : Brushes.White;
                ust.BorderBrush = yapildi || suAnki ? Mavi : Gri;
                sayi.Text = yapildi ? "✓" : (i + 1).ToString();
                sayi.Foreground = yapildi ? Brushes.White : suAnki ? Firca("#0B6E9C") : Soluk;
                ad.Foreground = suAnki ? Koyu : (yapildi ? Firca("#3D6178") : Soluk);
                ad.FontWeight = suAnki ? FontWeights.SemiBold : FontWeights.Normal;
                // A connector belongs to the step it leads into, so it turns blue once that step
                // is reached (i <= etkin).
                if (cizgi != null) cizgi.Background = i <= etkin ? Mavi : Gri;
            }
        }

        /// <summary>
        /// Shows only the panel for s and first resets the buttons and footer to defaults.
        /// Page-specific settings then override them, and the Kur and Son blocks at the end
        /// override those again for both modes.
        /// </summary>
        void Git(Sayfa s)
        {
            sayfa = s;
            foreach (var (panel, hedef) in new (FrameworkElement panel, Sayfa hedef)[] { (pgHos, Sayfa.Hos), (pgSoz, Sayfa.Soz), (pgSec, Sayfa.Sec), (pgHaz, Sayfa.Haz), (pgKur, Sayfa.Kur), (pgSon, Sayfa.Son), (pgBakim, Sayfa.Bakim), (pgKaldir, Sayfa.Kaldir) })
                panel.Visibility = hedef == s ? Visibility.Visible : Visibility.Collapsed;
            btnGeri.Visibility = Visibility.Visible; btnIptal.Visibility = Visibility.Visible; btnIleri.IsEnabled = true;
            btnGeri.IsEnabled = true;
            btnIleri.Style = (Style)FindResource("BirincilDugme");
            txtAltBilgi.Text = "";

            if (yalnizKaldirma)
            {
                // The three-step uninstall header maps Kaldir to 0, Kur to 1 and any other page to
                // 2.
                AdimGoster(s == Sayfa.Kaldir ? 0 : (s == Sayfa.Kur ? 1 : 2));
                if (s == Sayfa.Kaldir)
                {
                    txtKaldirAciklama.Text = m.Urun + " bu bilgisayardan kaldırılacak (" + onceki.Klasor + ").";
                    btnGeri.Visibility = Visibility.Collapsed; btnIleri.Content = "_Kaldır";
                    btnIleri.Style = (Style)FindResource("TehlikeDugme");
                }
            }
            else
            {
                switch (s)
                {
                    case Sayfa.Hos:
                        AdimGoster(0); btnGeri.IsEnabled = false; btnIleri.Content = "_İleri"; txtAltBilgi.Text = "Adım 1 / " + adimlar.Count; break;
                    case Sayfa.Soz:
                        // Next stays disabled until the agreement checkbox is ticked.
                        // Kabul_Degisti keeps it in sync afterwards.
                        AdimGoster(1); btnIleri.Content = "_İleri"; btnIleri.IsEnabled = chkKabul.IsChecked == true; txtAltBilgi.Text = "Adım 2 / " + adimlar.Count; break;
                    case Sayfa.Sec:
                        AdimGoster(2); btnIleri.Content = "_İleri"; txtAltBilgi.Text = "Adım 3 / " + adimlar.Count; DiskGoster(); break;
                    case Sayfa.Haz:
                        // Denetle runs on every entry to the preparation page, so the checks
                        // reflect the current folder and running programs. It may disable Next
                        // again.
                        AdimGoster(3); btnIleri.Content = yapilacak == Is.Onarim ? "_Onar" : "_Kur"; txtAltBilgi.Text = "Adım 4 / " + adimlar.Count; Denetle(); break;
                    case Sayfa.Bakim:
                        // Maintenance has no earlier page, so Back is hidden.
                        AdimGoster(0); btnGeri.Visibility = Visibility.Collapsed; btnIleri.Content = "_Devam"; txtAltBilgi.Text = "Kurulu sürüm: " + onceki.Surum; break;
                    case Sayfa.Kaldir:
                        AdimGoster(0); btnIleri.Content = "_Kaldır"; btnIleri.Style = (Style)FindResource("TehlikeDugme");
                        txtKaldirAciklama.Text = m.Urun + " " + onceki.Surum + " bu bilgisayardan kaldırılacak (" + onceki.Klasor + ").";
                        break;
                }
            }
            // While work runs, every button is hidden or disabled. OnClosing also refuses to close
            // while calisiyor is set.
            if (s == Sayfa.Kur)
            {
                AdimGoster(yalnizKaldirma ? 1 : 4);
                btnGeri.Visibility = btnIptal.Visibility = Visibility.Collapsed;
                btnIleri.IsEnabled = false; btnIleri.Content = "Bekleyiniz…";
            }
            if (s == Sayfa.Son) { btnGeri.Visibility = btnIptal.Visibility = Visibility.Collapsed; btnIleri.Content = "_Bitir"; btnIleri.IsEnabled = true; }
        }

        /// <summary>
        /// Advances from the current page. Sec validates the folder first, Kaldir asks for
        /// confirmation, and Haz or a confirmed Kaldir start the work.
        /// </summary>
        void Ileri_Click(object sender, RoutedEventArgs e)
        {
            switch (sayfa)
            {
                case Sayfa.Bakim:
                    // Choosing uninstall from maintenance swaps the header to the three-step set.
                    // Geri_Click swaps it back when returning from Kaldir.
                    if (rbBakimKaldir.IsChecked == true) { yapilacak = Is.Kaldirma; AdimlariKur("Onay", "Kaldırma", "Tamamlandı"); Git(Sayfa.Kaldir); return; }
                    yapilacak = rbBakimOnar.IsChecked == true ? Is.Onarim : Is.Kurulum;
                    txtKlasor.Text = onceki.Klasor;
                    // For a repair, the type recorded in kurulu.xml under the earlier folder
                    // selects the matching option. Without a record, or for an update, Guncelleme
                    // is selected.
                    var kayit = KuruluKayit.Oku(Path.Combine(onceki.Klasor, "Kurulum", "kurulu.xml"));
                    if (yapilacak == Is.Onarim && kayit != null) (kayit.Tur == KurulumTuru.Istemci ? rbIstemci : rbTam).IsChecked = true;
                    else rbGuncelle.IsChecked = true;
                    Git(Sayfa.Haz); break;
                case Sayfa.Hos: Git(Sayfa.Soz); break;
                case Sayfa.Soz: Git(Sayfa.Sec); break;
                case Sayfa.Sec:
                    // On an invalid folder, the reason is shown, focus returns to the folder box
                    // and the page does not change.
                    if (!KlasorGecerli(out string neden)) { Mesaj.Goster(this, MesajTuru.Uyari, "Kurulum klasörü uygun değil", neden); txtKlasor.Focus(); return; }
                    Git(Sayfa.Haz); break;
                case Sayfa.Haz: Baslat(); break;
                case Sayfa.Kaldir:
                    if (!Mesaj.Goster(this, MesajTuru.Soru, m.Urun + " kaldırılsın mı?", "Program dosyaları ve kısayollar silinecek. SQL Server'daki verilerinize ve ayar dosyalarınıza dokunulmaz.", "Evet, Kaldır", "Vazgeç")) return;
                    yapilacak = Is.Kaldirma; Baslat(); break;
                case Sayfa.Son: Close(); break;
            }
        }

        void Geri_Click(object sender, RoutedEventArgs e)
        {
            switch (sayfa)
            {
                case Sayfa.Soz: Git(Sayfa.Hos); break;
                case Sayfa.Sec: Git(Sayfa.Soz); break;
                // The preparation page was reached from maintenance when a non-legacy earlier
                // install exists, so Back returns there instead of to the options page.
                case Sayfa.Haz: Git(onceki != null && !onceki.EskiKurulumProgrami ? Sayfa.Bakim : Sayfa.Sec); break;
                case Sayfa.Kaldir: AdimlariKur("Hoş Geldiniz", "Sözleşme", "Seçenekler", "Hazırlık", "Kurulum", "Tamamlandı"); Git(Sayfa.Bakim); break;
            }
        }

        void Kabul_Degisti(object sender, RoutedEventArgs e) { if (sayfa == Sayfa.Soz) btnIleri.IsEnabled = chkKabul.IsChecked == true; }
        /// <summary>
        /// The IsLoaded guard skips these handlers until the window has loaded, e.g. when the
        /// constructor sets txtKlasor.Text. DiskGoster reads the bar container's ActualWidth.
        /// </summary>
        void Tur_Degisti(object sender, RoutedEventArgs e) { if (IsLoaded) DiskGoster(); }
        void Klasor_Degisti(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (IsLoaded) DiskGoster(); }

        /// <summary>
        /// Lets the user pick a folder. If the choice looks like a parent location rather than the
        /// program folder itself, the default folder's last name is appended.
        /// </summary>
        void Gozat_Click(object sender, RoutedEventArgs e)
        {
            using (var fb = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Kurulum klasörünü seçiniz",
                SelectedPath = Directory.Exists(txtKlasor.Text) ? txtKlasor.Text : "",
                ShowNewFolderButton = true
            })
            {
                if (fb.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string yol = fb.SelectedPath;
                string ad = Path.GetFileName(m.VarsayilanKlasor.TrimEnd('\\'));
                // Appends when the path is a drive root (length 3 or less), or when it is missing
                // or non-empty and lacks the program to start. Example: picking D:\ with a default
                // ending in \App gives D:\App. An empty folder or one already holding the program
                // is kept as chosen.
                if (yol.Length <= 3 || ((!Directory.Exists(yol) || Directory.EnumerateFileSystemEntries(yol).Any()) && !File.Exists(Path.Combine(yol, Path.GetFileName(m.BaslatilacakProgram)))))
                {
                    if (!yol.EndsWith(ad, StringComparison.OrdinalIgnoreCase)) yol = Path.Combine(yol, ad);
                }
                txtKlasor.Text = yol;
            }
        }

        /// <summary>
        /// Checks the folder text and, when valid, writes the full path back without a trailing
        /// backslash. Any exception from path parsing or DriveInfo is turned into a reason instead
        /// of propagating.
        /// </summary>
        bool KlasorGecerli(out string neden)
        {
            neden = null;
            string yol = txtKlasor.Text.Trim();
            try
            {
                // Rejects relative paths and anything shorter than four characters, such as a bare
                // root like C:\.
                if (yol.Length < 4 || !Path.IsPathRooted(yol)) { neden = "Tam bir klasör yolu yazınız (örneğin C:\\PSPforSQL)."; return false; }
                string tam = Path.GetFullPath(yol);
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Rejects the Windows folder itself and anything below it. The trailing separator
                // in the StartsWith test keeps a sibling such as C:\WindowsApps from matching.
                if (string.Equals(tam.TrimEnd('\\'), win, StringComparison.OrdinalIgnoreCase) || tam.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)) { neden = "Program Windows klasörüne kurulamaz."; return false; }
                var d = new DriveInfo(Path.GetPathRoot(tam));
                if (!d.IsReady) { neden = d.Name + " sürücüsüne ulaşılamıyor."; return false; }
                if (d.DriveType != DriveType.Fixed) { neden = "Program yerel bir diske kurulmalıdır (ağ sürücüsü ya da çıkarılabilir disk olamaz)."; return false; }
                txtKlasor.Text = tam.TrimEnd('\\');
                return true;
            }
            catch (Exception ex) { neden = "Klasör yolu geçersiz: " + ex.Message; return false; }
        }

        /// <summary>
        /// Istemci wins over Guncelleme, and Tam is the fallback when neither is checked.
        /// </summary>
        KurulumTuru SecilenTur => rbIstemci.IsChecked == true ? KurulumTuru.Istemci : (rbGuncelle.IsChecked == true ? KurulumTuru.Guncelleme : KurulumTuru.Tam);

        /// <summary>
        /// Shows free space and required size for the drive of the typed folder. The bar width is
        /// the used fraction of the drive, e.g. 500 GB total and 100 GB free give 0.8 of the
        /// container width, with a 4 px minimum.
        /// </summary>
        void DiskGoster()
        {
            long gerekli = motor.GerekliAlan(SecilenTur);
            try
            {
                var d = new DriveInfo(Path.GetPathRoot(txtKlasor.Text.Trim()));
                if (!d.IsReady) throw new IOException();
                txtDisk.Text = $"{d.Name.TrimEnd('\\')} sürücüsünde {d.AvailableFreeSpace / 1024.0 / 1024 / 1024:N0} GB boş · Kurulum için {Mb(gerekli)} gerekli";
                double oran = d.TotalSize > 0 ? 1 - (double)d.AvailableFreeSpace / d.TotalSize : 0;
                brdDisk.Width = Math.Max(4, ((FrameworkElement)brdDisk.Parent).ActualWidth * oran);
            }
            catch { txtDisk.Text = "Kurulum için " + Mb(gerekli) + " gerekli"; brdDisk.Width = 0; }
        }

        /// <summary>
        /// Rebuilds the check list. Each failing check sets dur, and dur decides whether Next is
        /// enabled. The Windows version row is only a warning and never blocks.
        /// </summary>
        void Denetle()
        {
            stkDenetim.Children.Clear();
            bool dur = false;
            string klasor = txtKlasor.Text.Trim();
            string surum = WindowsAdi(out bool destekli);
            Satir(destekli ? 0 : 1, surum, destekli ? "Desteklenen sürüm" : "Bu Windows sürümünde denenmedi; kurulum yine de yapılabilir");

            bool yonetici = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            Satir(yonetici ? 0 : 2, "Yönetici izni", yonetici ? "Bileşenler Windows'a kaydedilebilir" : "Kurulum yönetici olarak çalıştırılmalıdır");
            dur |= !yonetici;

            try
            {
                var d = new DriveInfo(Path.GetPathRoot(klasor));
                // Requires 20% over the estimate plus 20 MiB, e.g. 100 MiB needed gives 140 MiB.
                long yer = (long)(motor.GerekliAlan(SecilenTur) * 1.2) + 20L * 1024 * 1024;
                bool tamam = d.AvailableFreeSpace > yer;
                Satir(tamam ? 0 : 2, tamam ? "Disk alanı yeterli" : "Disk alanı yetersiz", $"{d.Name.TrimEnd('\\')} {d.AvailableFreeSpace / 1024.0 / 1024 / 1024:N1} GB boş, gerekli {Mb(yer)}");
                dur |= !tamam;
            }
            catch { Satir(2, "Kurulum sürücüsüne ulaşılamadı", klasor); dur = true; }

            var acik = motor.AcikProgramlar(klasor);
            if (acik.Count == 0) Satir(0, "Açık program yok", "Kurulumun değiştireceği programların hiçbiri çalışmıyor");
            else
            {
                // Running programs always block, even though the row uses the warning style. Its
                // button closes them and reruns these checks.
                dur = true;
                string ad = string.Join(", ", acik.Select(p => p.ProcessName + ".exe").Distinct(StringComparer.OrdinalIgnoreCase));
                Satir(1, "Açık program: " + ad, "Kurulumdan önce kapatılmalı (kaydedilmemiş işiniz varsa önce kaydediniz)", "Programları Kapat", () => ProgramlariKapat(acik));
            }

            if (onceki != null)
                Satir(0, "Önceki kurulum bulundu: " + (string.IsNullOrEmpty(onceki.Surum) ? "sürümü okunamadı" : onceki.Surum), onceki.Klasor + " — ayarlar korunacak, değişecek dosyaların önce yedeği alınacak" + (onceki.EskiKurulumProgrami ? " (eski kurulum programıyla kurulmuş)" : ""));
            else
                Satir(0, "Yeni kurulum", klasor);

            btnIleri.IsEnabled = !dur;
            txtHazAciklama.Text = dur ? "Kurulumdan önce aşağıdaki sorun giderilmelidir." : "Bilgisayar kuruluma hazır.";
            btnIleri.ToolTip = dur ? "Önce işaretli sorunu gideriniz" : null;
        }

        /// <summary>
        /// Reads the product name and build from the registry. On any failure it falls back to
        /// "Windows" with build 0, which reports the version as unsupported.
        /// </summary>
        static string WindowsAdi(out bool destekli)
        {
            int build = 0; string ad = "Windows";
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    int.TryParse(rk?.GetValue("CurrentBuildNumber") as string, out build);
                    string urun = rk?.GetValue("ProductName") as string ?? "Windows";
                    // For builds 22000 and above, "Windows 10" in the product name is replaced
                    // with "Windows 11".
                    if (build >= 22000) urun = urun.Replace("Windows 10", "Windows 11");
                    ad = urun;
                }
            }
            catch { }
            destekli = build >= 10240;
            return ad + ", " + (Environment.Is64BitOperatingSystem ? "64" : "32") + " bit";
        }

        /// <param name="durum">0 tamam, 1 uyarı, 2 olumsuz</param>
        void Satir(int durum, string ust, string alt, string dugme = null, Action tikla = null)
        {
            // The value of durum picks the background, border, icon background, icon glyph and
            // glyph color together.
            Brush fon = durum == 1 ? (Brush)FindResource("UyariZemin") : (durum == 0 ? Brushes.White : (Brush)FindResource("KotuZemin"));
            Brush kenar = durum == 1 ? Firca("#F0D29A") : (durum == 0 ? (Brush)FindResource("Cizgi") : Firca("#F1B5AE"));
            var satir = new Border { Background = fon, BorderBrush = kenar, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 7) };
            var dp = new DockPanel();
            var simge = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = durum == 1 ? Firca("#FFE2AD") : (durum == 0 ? (Brush)FindResource("IyiZemin") : Firca("#F8CFC9")), Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock { Text = durum == 0 ? "✓" : "!", Foreground = durum == 1 ? (Brush)FindResource("Uyari") : (durum == 0 ? YesilF : (Brush)FindResource("Kotu")), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            DockPanel.SetDock(simge, Dock.Left); dp.Children.Add(simge);
            if (dugme != null)
            {
                var dg = new Button { Content = dugme, Style = (Style)FindResource("Dugme"), Height = 30, MinWidth = 0, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(10, 0, 0, 0) };
                // The button calls tikla without a null check, so a caller that passes dugme must
                // also pass tikla.
                dg.Click += (gonderen, args) => tikla();
                DockPanel.SetDock(dg, Dock.Right); dp.Children.Add(dg);
            }
            var yazi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            yazi.Children.Add(new TextBlock { Text = ust, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            yazi.Children.Add(new TextBlock { Text = alt, FontSize = 12, Foreground = (Brush)FindResource("YaziSoluk"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = alt });
            dp.Children.Add(yazi);
            satir.Child = dp;
            stkDenetim.Children.Add(satir);
        }

        /// <summary>
        /// Asks first, then disables the window while processes are asked to close and then, with a
        /// second confirmation, killed. It finally reruns Denetle. As async void, its exceptions
        /// are not returned to the caller.
        /// </summary>
        async void ProgramlariKapat(List<Process> acik)
        {
            if (!Mesaj.Goster(this, MesajTuru.Soru, "Açık programlar kapatılsın mı?", "Kaydedilmemiş işiniz varsa önce kaydediniz. Programlar kapanmazsa zorla kapatılması istenecek.", "Kapat", "Vazgeç")) return;
            IsEnabled = false;
            try
            {
                // CloseMainWindow asks each program to close its main window. Errors for processes
                // that are gone are ignored.
                foreach (var p in acik) { try { if (!p.HasExited) p.CloseMainWindow(); } catch { } }
                // Waits run on a worker thread so the UI stays responsive. Each process gets up to
                // 10 s in turn, so three stuck processes can take about 30 s.
                await System.Threading.Tasks.Task.Run(() => { foreach (var p in acik) { try { p.WaitForExit(10000); } catch { } } });
                // A process whose state cannot be read is treated as exited.
                var kalan = acik.Where(p => { try { return !p.HasExited; } catch { return false; } }).ToList();
                if (kalan.Count > 0 && Mesaj.Goster(this, MesajTuru.Soru, "Bazı programlar kapanmadı", string.Join(", ", kalan.Select(p => p.ProcessName + ".exe").Distinct()) + " kendiliğinden kapanmadı (açık bir pencere ya da soru bekliyor olabilir). Zorla kapatılsın mı? Kaydedilmemiş bilgiler kaybolur.", "Zorla Kapat", "Vazgeç"))
                {
                    foreach (var p in kalan) { try { p.Kill(); log.Yaz("Zorla kapatıldı: " + p.ProcessName); } catch (Exception ex) { log.Yaz("Kapatılamadı " + p.ProcessName + ": " + ex.Message); } }
                    await System.Threading.Tasks.Task.Run(() => { foreach (var p in kalan) { try { p.WaitForExit(5000); } catch { } } });
                }
            }
            finally { IsEnabled = true; }
            Denetle();
        }

        /// <summary>
        /// Collects the options, prepares the progress page, then runs Motor.Kaldir or Motor.Kur on
        /// a background task. Any exception it throws is passed to Bitir instead of escaping this
        /// async void method.
        /// </summary>
        async void Baslat()
        {
            calisiyor = true;
            // Uninstall always targets the earlier install folder, ignoring the folder box.
            var s = new KurulumSecenekleri { Klasor = yapilacak == Is.Kaldirma ? onceki.Klasor : txtKlasor.Text.Trim(), Tur = SecilenTur, Masaustu = chkMasaustu.IsChecked == true, BaslatMenusu = chkBaslat.IsChecked == true, Baslangic = chkBaslangic.IsChecked == true && chkBaslangic.Visibility == Visibility.Visible, HerkesIcin = chkHerkes.IsChecked == true };

            // Moves the log into the target folder's Kurulum\Gunluk before work starts.
            if (yapilacak != Is.Kaldirma) log.DosyayaBagla(Path.Combine(s.Klasor, "Kurulum", "Gunluk", $"Kurulum_{DateTime.Now:yyyyMMdd_HHmmss}.log"));
            string[] asamalar;
            if (yapilacak == Is.Kaldirma)
            {
                txtKurBaslik.Text = "Kaldırılıyor"; txtKurAciklama.Text = "Lütfen bekleyiniz.";
                asamalar = new[] { "Kısayollar siliniyor", "Bileşen kayıtları siliniyor", "Program dosyaları siliniyor", "Windows kaydı siliniyor" };
                if (!yalnizKaldirma) AdimlariKur("Onay", "Kaldırma", "Tamamlandı");
            }
            else
            {
                txtKurBaslik.Text = yapilacak == Is.Onarim ? "Onarılıyor" : "Kuruluyor";
                asamalar = new[] { "Önceki sürümün yedeği alınıyor", "Dosyalar kopyalanıyor", "Bileşenler kaydediliyor", "Kısayollar ve Windows kaydı" };
            }
            AsamalariKur(asamalar);
            Git(Sayfa.Kur);
            // Git set the Kur step for the six-step header, so on an uninstall from maintenance
            // the three-step header is corrected to its second step.
            if (yapilacak == Is.Kaldirma && !yalnizKaldirma) AdimGoster(1);

            // Motor raises these from the worker thread, so each update is queued onto the UI
            // dispatcher before touching controls.
            motor.Asama += (no, ad, sayac) => Dispatcher.BeginInvoke(new Action(() => AsamaGoster(no, ad, sayac)));
            motor.Ilerleme += (yuzde, dosya) => Dispatcher.BeginInvoke(new Action(() => IlerlemeGoster(yuzde, dosya)));
            motor.Satir += satir => Dispatcher.BeginInvoke(new Action(() => MiniGunluk(satir)));

            Exception hata = null;
            try
            {
                if (yapilacak == Is.Kaldirma) await System.Threading.Tasks.Task.Run(() => motor.Kaldir(s.Klasor));
                else await System.Threading.Tasks.Task.Run(() => motor.Kur(s, yapilacak == Is.Onarim));
            }
            catch (Exception ex) { hata = ex; }
            // bitti is set before Bitir so its final AdimGoster call shows the last step as done
            // only on success.
            calisiyor = false; bitti = hata == null;
            Bitir(s, hata);
        }

        /// <summary>
        /// Builds one row per stage, each with a status dot, the stage name and a counter on the
        /// right, and records them in asamalar for AsamaGoster.
        /// </summary>
        void AsamalariKur(string[] adlar)
        {
            stkAsamalar.Children.Clear(); asamalar.Clear();
            foreach (var ad in adlar)
            {
                var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var dot = new System.Windows.Shapes.Ellipse { Width = 14, Height = 14, StrokeThickness = 2, Stroke = Gri, Margin = new Thickness(2, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(dot, Dock.Left);
                var sayac = new TextBlock { FontSize = 12, Foreground = (Brush)FindResource("YaziSoluk"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(sayac, Dock.Right);
                var yazi = new TextBlock { Text = ad, VerticalAlignment = VerticalAlignment.Center, Foreground = Soluk };
                dp.Children.Add(dot); dp.Children.Add(sayac); dp.Children.Add(yazi);
                stkAsamalar.Children.Add(dp);
                asamalar.Add((dot, yazi, sayac));
            }
        }

        /// <summary>
        /// Stages before no turn green, and stage no gets a blue ring, bold text and the counter.
        /// The pulse starts only when no differs from the previous call, so repeated reports for
        /// the same stage do not restart it.
        /// </summary>
        void AsamaGoster(int no, string ad, string sayac)
        {
            for (int i = 0; i < asamalar.Count; i++)
            {
                var (dot, yazi, altyazi) = asamalar[i];
                if (i < no) { dot.Fill = YesilF; dot.Stroke = YesilF; yazi.Foreground = (Brush)FindResource("Yazi"); yazi.FontWeight = FontWeights.Normal; dot.BeginAnimation(UIElement.OpacityProperty, null); dot.Opacity = 1; }
                else if (i == no)
                {
                    dot.Fill = Brushes.Transparent; dot.Stroke = Mavi;
                    yazi.Foreground = (Brush)FindResource("Yazi"); yazi.FontWeight = FontWeights.SemiBold;
                    altyazi.Text = sayac;
                    if (sonAsama != no) dot.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(600)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
                }
            }
            sonAsama = no;
            txtSimdiki.Text = ad;
        }

        void IlerlemeGoster(double yuzde, string dosya)
        {
            yuzde = Math.Max(0, Math.Min(100, yuzde));
            txtYuzde.Text = $"{yuzde:0}%";
            // StrokeDashArray lengths are in multiples of the stroke thickness, so the
            // circumference of the stroke centerline is divided by it. Example: width 100 and
            // thickness 8 give π·92/8 ≈ 36.1, so 50% draws a dash of about 18.1. The 1000 gap
            // leaves the rest empty.
            double cevre = Math.PI * (elpHalka.ActualWidth - elpHalka.StrokeThickness) / elpHalka.StrokeThickness;
            elpHalka.StrokeDashArray = new DoubleCollection { cevre * yuzde / 100.0, 1000 };
            if (!string.IsNullOrEmpty(dosya)) txtDosya.Text = dosya;
        }

        /// <summary>
        /// Keeps the four newest timestamped lines and shows them newest first.
        /// </summary>
        void MiniGunluk(string satir)
        {
            miniGunluk.Enqueue(DateTime.Now.ToString("HH:mm:ss") + "  " + satir);
            while (miniGunluk.Count > 4) miniGunluk.Dequeue();
            txtMiniGunluk.Text = string.Join("\n", miniGunluk.Reverse());
        }

        /// <summary>
        /// Fills the final page. On success every stage dot turns solid green, and failure leaves
        /// the dots as they were. It then writes the title, summary rows and up to two warnings and
        /// moves to the Son page.
        /// </summary>
        void Bitir(KurulumSecenekleri s, Exception hata)
        {
            for (int i = 0; i < asamalar.Count && hata == null; i++) { asamalar[i].dot.BeginAnimation(UIElement.OpacityProperty, null); asamalar[i].dot.Opacity = 1; asamalar[i].dot.Fill = YesilF; asamalar[i].dot.Stroke = YesilF; }

            grdOzet.Children.Clear(); grdOzet.RowDefinitions.Clear();
            // Column definitions are added before the rows, so the summary has a label column
            // sized to content and a value column filling the rest.
            grdOzet.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grdOzet.ColumnDefinitions.Add(new ColumnDefinition());
            bool kaldir = yapilacak == Is.Kaldirma;
            if (hata != null)
            {
                brdSonSimge.Background = (Brush)FindResource("KotuZemin");
                pthSon.Data = Geometry.Parse("M2,2 L16,16 M16,2 L2,16"); pthSon.Stroke = (Brush)FindResource("Kotu");
                txtSonBaslik.Text = kaldir ? "Kaldırma Tamamlanamadı" : "Kurulum Tamamlanamadı";
                txtSonAciklama.Text = kaldir ? "Kaldırma sırasında bir sorun oluştu." : "Kurulum sırasında bir sorun oluştu. Yapılan değişiklikler geri alındı; program önceki durumunda.";
                OzetSatir("Sorun", hata.Message);
                Mesaj.Goster(this, MesajTuru.Hata, txtSonBaslik.Text, hata.Message + "\n\nAyrıntılar kurulum günlüğündedir.");
            }
            else if (kaldir)
            {
                txtSonBaslik.Text = "Kaldırma Tamamlandı";
                txtSonAciklama.Text = m.Urun + " bu bilgisayardan kaldırıldı. SQL Server'daki verileriniz ve ayar dosyalarınız yerinde duruyor.";
                OzetSatir("Klasör", s.Klasor);
                // Only a standalone uninstall removes its own leftover files and folders.
                if (yalnizKaldirma) KendiniTemizle(s.Klasor);
            }
            else
            {
                txtSonBaslik.Text = yapilacak == Is.Onarim ? "Onarım Tamamlandı" : "Kurulum Tamamlandı";
                txtSonAciklama.Text = m.Urun + " " + m.Surum + " kullanıma hazır. Programı kullanmadan önce SQL Server kurulumu ve bağlantı ayarlarının yapılmış olması gerekir.";
                OzetSatir("Klasör", s.Klasor);
                OzetSatir("Kopyalanan", $"{motor.KopyalananSayisi} dosya" + (motor.KorunanSayisi > 0 ? $" ({motor.KorunanSayisi} dosya korundu)" : ""));
                OzetSatir("Kaydedilen bileşen", motor.KaydedilenSayisi.ToString());
                if (!string.IsNullOrEmpty(motor.YedekKlasoru)) OzetSatir("Önceki sürümün yedeği", motor.YedekKlasoru);
            }

            stkSonUyarilar.Children.Clear();
            var uyarilar = motor.Uyarilar.ToList();
            // The restart notice is placed first so it is always among the two warnings shown.
            if (motor.YenidenBaslatmaGerekli) uyarilar.Insert(0, "Kullanımdaki bazı dosyalar Windows yeniden başlatılınca yenilenecek. Programı kullanmadan önce bilgisayarı yeniden başlatınız.");
            foreach (var u in uyarilar.Take(2))
                stkSonUyarilar.Children.Add(new Border { Background = (Brush)FindResource("UyariZemin"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 5), Child = new TextBlock { Text = u, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)FindResource("Uyari"), MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis } });
            // Example: five warnings show two boxes plus a line counting the other three.
            if (uyarilar.Count > 2) stkSonUyarilar.Children.Add(new TextBlock { Text = $"ve {uyarilar.Count - 2} uyarı daha (kurulum günlüğünde)", FontSize = 12, Foreground = (Brush)FindResource("Uyari") });

            lnkGunluk.Inlines.Clear(); lnkGunluk.Inlines.Add(kaldir ? "Kaldırma günlüğünü aç" : "Kurulum günlüğünü aç");
            Git(Sayfa.Son);
            // Git sets no step for Son in the six-step header, so the last step is marked here.
            // With bitti true it shows as done.
            AdimGoster(adimAdlari.Length - 1);
            if (hata == null)
            {
                var anim = new System.Windows.Media.Animation.DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(450)) { EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.5 } };
                sclSon.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
                sclSon.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim);
            }
        }

        /// <summary>
        /// Appends one label and value row to the summary grid. The row index is the current row
        /// count, so rows appear in call order.
        /// </summary>
        void OzetSatir(string ad, string deger)
        {
            int sira = grdOzet.RowDefinitions.Count;
            grdOzet.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var a = new TextBlock { Text = ad, Foreground = (Brush)FindResource("YaziSoluk"), Margin = new Thickness(0, 0, 18, 6) };
            var d = new TextBlock { Text = deger, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = deger, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(a, sira); Grid.SetRow(d, sira); Grid.SetColumn(d, 1);
            grdOzet.Children.Add(a); grdOzet.Children.Add(d);
        }

        /// <summary>
        /// Opens the log in Notepad only when a log file was attached and still exists.
        /// </summary>
        void Gunluk_Click(object sender, RoutedEventArgs e)
        {
            if (log.Dosya != null && File.Exists(log.Dosya)) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + log.Dosya + "\"") { UseShellExecute = true });
        }

        /// <summary>
        /// Deletes the setup's own files under Kurulum, then that folder if no files remain in any
        /// subfolder, and then the product folder if it is empty. Failures are logged and do not
        /// stop the finish page.
        /// </summary>
        void KendiniTemizle(string klasor)
        {
            try
            {
                string dur = Path.Combine(klasor, "Kurulum");
                foreach (var ad in new[] { "kurulu.xml", "kurulum.xml", "BravoTec.exe" })
                    try { File.Delete(Path.Combine(dur, ad)); } catch { }
                // Checks for files rather than entries, so a tree holding only empty folders is
                // still removed.
                if (Directory.Exists(dur) && !Directory.EnumerateFileSystemEntries(dur, "*", SearchOption.AllDirectories).Any(File.Exists)) Directory.Delete(dur, true);
                if (Directory.Exists(klasor) && !Directory.EnumerateFileSystemEntries(klasor).Any()) Directory.Delete(klasor);
            }
            catch (Exception ex) { log.Yaz("Temizlik: " + ex.Message); }
            string gecici = Path.GetDirectoryName(App.Exe);
            // The temp folder is removed only if its name starts with BravoTec_ and the path has no
            // quote or percent sign, since it is inserted into a cmd line. The ping gives this
            // process about two seconds to exit before rmdir runs, because the running exe's
            // folder cannot be deleted while it is loaded.
            if (Path.GetFileName(gecici).StartsWith("BravoTec_", StringComparison.OrdinalIgnoreCase) && gecici.IndexOfAny(new[] { '"', '%' }) < 0)
                Closed += (gonderen, args) => { try { Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + gecici + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden }); } catch { } };
        }

        void Kucult_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        void Kapat_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Refuses to close while work runs. Before the Son page it asks for confirmation. On the
        /// Son page it closes without asking.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (calisiyor) { Mesaj.Goster(this, MesajTuru.Uyari, "İşlem sürüyor", "Yarıda kesilirse program kullanılamaz duruma gelebilir. Lütfen bitmesini bekleyiniz."); e.Cancel = true; return; }
            if (sayfa != Sayfa.Son && !Mesaj.Goster(this, MesajTuru.Soru, yalnizKaldirma ? "Kaldırmadan çıkılsın mı?" : "Kurulumdan çıkılsın mı?", "Bilgisayarınızda hiçbir değişiklik yapılmadı.", "Çık", "Vazgeç")) { e.Cancel = true; return; }
            base.OnClosing(e);
        }

        /// <summary>
        /// The archive stays open for the whole window lifetime, because Motor reads from it during
        /// the work.
        /// </summary>
        protected override void OnClosed(EventArgs e) { paket?.Dispose(); base.OnClosed(e); }
    }
}
