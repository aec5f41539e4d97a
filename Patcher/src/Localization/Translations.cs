using System;
using System.Collections.Generic;
using System.IO;

namespace Patcher.Localization
{
    /// <summary>
    /// The launcher's languages, in the order of the columns of <see cref="Translations"/>. Their names are
    /// shown on the language button and choose its flag.
    /// </summary>
    public enum AppLanguage { FR, EN, ES, DE, RO, IT, TR }

    /// <summary>
    /// The texts of the launcher in each language. The language chosen is kept in language.txt beside the
    /// program, so that the next start opens in it.
    /// </summary>
    public static class Translations
    {
        private static readonly string LanguageFile =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.txt");

        // One column a language, in the order of AppLanguage: FR, EN, ES, DE, RO, IT, TR.
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "DownloadComplete", new[] { "Téléchargement terminé", "Download complete", "Descarga completada", "Download abgeschlossen", "Descărcare finalizată", "Download completato", "İndirme tamamlandı" } },
            { "CanStartGame", new[] { "Vous pouvez lancer le jeu", "You can start the game", "Puedes iniciar el juego", "Sie können das Spiel starten", "Puteți porni jocul", "Puoi avviare il gioco", "Oyunu başlatabilirsiniz" } },
            { "CheckingLauncherUpdate", new[] { "Vérification de la mise à jour du launcher...", "Checking for a launcher update...", "Buscando una actualización del launcher...", "Suche nach einem Launcher-Update...", "Se caută o actualizare a launcherului...", "Ricerca di un aggiornamento del launcher...", "Başlatıcı güncellemesi denetleniyor..." } },
            { "DownloadingUpdater", new[] { "Téléchargement de la mise à jour du launcher...", "Downloading the launcher update...", "Descargando la actualización del launcher...", "Launcher-Update wird heruntergeladen...", "Se descarcă actualizarea launcherului...", "Download dell'aggiornamento del launcher...", "Başlatıcı güncellemesi indiriliyor..." } },
            { "LauncherUpdateAvailable", new[] { "Une mise à jour du launcher est disponible. L'installer maintenant ?", "A launcher update is available. Install it now?", "Hay una actualización del launcher. ¿Instalarla ahora?", "Ein Launcher-Update ist verfügbar. Jetzt installieren?", "Este disponibilă o actualizare a launcherului. O instalați acum?", "È disponibile un aggiornamento del launcher. Installarlo ora?", "Başlatıcı güncellemesi var. Şimdi yüklensin mi?" } },
            { "UpdateSearch", new[] { "Recherche des mises à jour...", "Searching for updates...", "Buscando actualizaciones...", "Suche nach Updates...", "Se caută actualizări...", "Ricerca degli aggiornamenti...", "Güncellemeler aranıyor..." } },
            { "ProgressFiles", new[] { "{0} sur {1} fichiers", "{0} of {1} files", "{0} de {1} archivos", "{0} von {1} Dateien", "{0} din {1} fișiere", "{0} di {1} file", "{0} / {1} dosya" } },
            { "Downloading", new[] { "Téléchargement : {0}", "Downloading: {0}", "Descargando: {0}", "Herunterladen: {0}", "Se descarcă: {0}", "Download: {0}", "İndiriliyor: {0}" } },
            { "Processing", new[] { "Traitement...", "Processing...", "Procesando...", "Verarbeitung...", "Se procesează...", "Elaborazione...", "İşleniyor..." } },
            { "RepairInProgress", new[] { "Réparation en cours...", "Repair in progress...", "Reparación en curso...", "Reparatur läuft...", "Reparare în curs...", "Riparazione in corso...", "Onarım sürüyor..." } },
            { "RepairGame", new[] { "Réparer", "Repair", "Reparar", "Reparieren", "Repară", "Ripara", "Onar" } },
            { "Settings", new[] { "Paramètres", "Settings", "Ajustes", "Einstellungen", "Setări", "Impostazioni", "Ayarlar" } },
            { "Website", new[] { "Site web", "Website", "Sitio web", "Webseite", "Site web", "Sito web", "Web sitesi" } },
            { "Support", new[] { "Support", "Support", "Soporte", "Support", "Asistență", "Supporto", "Destek" } },
            { "Play", new[] { "Jouer", "Play", "Jugar", "Spielen", "Joacă", "Gioca", "Oyna" } },
        };

        public static AppLanguage Current { get; private set; }

        /// <summary>
        /// Restores the language chosen last, French when none was.
        /// </summary>
        public static void LoadLanguage()
        {
            AppLanguage saved;
            Current = File.Exists(LanguageFile) && Enum.TryParse(File.ReadAllText(LanguageFile).Trim(), out saved)
                ? saved
                : AppLanguage.FR;
        }

        public static void SetLanguage(AppLanguage language)
        {
            Current = language;
            File.WriteAllText(LanguageFile, language.ToString());
        }

        /// <summary>
        /// The text of the key in the current language, with the arguments filled in.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            return string.Format(Texts[key][(int)Current], args);
        }
    }
}
