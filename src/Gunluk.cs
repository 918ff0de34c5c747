using System;
using System.Collections.Generic;
using System.IO;

namespace BravoTec
{
    /// <summary>
    /// Kurulum günlüğü — App, MainWindow ve Motor aynı günlüğe yazar.
    ///
    ///   Yaz          : satır tarih ve saatle tutulur; dosyaya bağlıysa sonuna eklenir.
    ///   DosyayaBagla : o ana kadarki bütün satırlar yeni dosyaya yazılır, sonrakiler
    ///                  oraya eklenir.
    /// </summary>
    public class Gunluk
    {
        // Motor writes from its worker thread while the window writes from the UI thread.
        private readonly object kilit = new object();
        private readonly List<string> satirlar = new List<string>();

        /// <summary>Bağlı günlük dosyası; bağlanmadıysa null.</summary>
        public string Dosya { get; private set; }

        public void Yaz(string satir)
        {
            lock (kilit)
            {
                var s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + satir;
                satirlar.Add(s);
                if (Dosya != null) File.AppendAllText(Dosya, s + Environment.NewLine);
            }
        }

        public void DosyayaBagla(string yol)
        {
            lock (kilit)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(yol));
                File.WriteAllLines(yol, satirlar);
                Dosya = yol;
            }
        }
    }
}
