/*
 * Replaces a launcher executable with a newer copy and restarts it, showing progress in a small
 * fixed dialog. The constructor builds the controls in code. When the form is first shown,
 * Form1_Shown resolves maj/new_patcher.exe and Patcher.exe next to the updater's exe and checks
 * that the new file exists. It then calls PerformUpdate, which kills, deletes, moves and restarts,
 * reporting each step on the labels. Shown finally waits five seconds and exits, except when the
 * new file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Updater
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// lblStatus holds the current step title and turns red only when the move fails; lblDetail
        /// holds each step's outcome or exception message.
        /// </summary>
        private Label lblStatus;
        /// <summary>
        /// The bar never shows real progress: it runs as a marquee and is switched to Blocks at
        /// value 0 to stop the animation on failure.
        /// </summary>
        private ProgressBar progressBar;
        private Label lblDetail;

        public Form1()
        {
            InitializeComponent();

            // ====== Design ======
            this.Text = "Mise à jour du launcher";
            // The fixed size and FixedDialog border keep the hand-placed controls inside the
            // 420-pixel window; each is 380 wide at x=20, stacked at y=20, 70 and 110.
            this.Size = new System.Drawing.Size(420, 200);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ControlBox = true;

            lblStatus = new Label
            {
                Text = "Démarrage de la mise à jour...",
                Location = new System.Drawing.Point(20, 20),
                Size = new System.Drawing.Size(380, 40),
                Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.Black,
                AutoSize = false
            };
            this.Controls.Add(lblStatus);

            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Location = new System.Drawing.Point(20, 70),
                Size = new System.Drawing.Size(380, 30),
                MarqueeAnimationSpeed = 60
            };
            this.Controls.Add(progressBar);

            lblDetail = new Label
            {
                Text = "Veuillez patienter...",
                Location = new System.Drawing.Point(20, 110),
                Size = new System.Drawing.Size(380, 60),
                Font = new System.Drawing.Font("Segoe UI", 10),
                ForeColor = System.Drawing.Color.DimGray
            };
            this.Controls.Add(lblDetail);
        }

        /// <summary>
        /// The whole update runs on the UI thread inside Shown, so the labels repaint only through
        /// DoEvents or once the handler returns.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string newPath = Path.Combine(exeDir, "maj", "new_patcher.exe");
            string oldPath = Path.Combine(exeDir, "Patcher.exe");

            lblDetail.Text = $"Nouveau : {Path.GetFileName(newPath)}\nAncien : {Path.GetFileName(oldPath)}";

            // This return comes before the try, so the finally's delayed Application.Exit does not
            // run and the window stays open after the message box.
            if (!File.Exists(newPath))
            {
                lblStatus.Text = "Échec : new_patcher.exe introuvable";
                lblDetail.Text = "Vérifiez maj/new_patcher.exe";
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = 0;
                MessageBox.Show("Fichier manquant dans maj/.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Only a finished update says so; a failed step keeps its own message.
                if (PerformUpdate(newPath, oldPath))
                {
                    lblStatus.Text = "Mise à jour terminée";
                    lblDetail.Text = "Le launcher va redémarrer...";
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Échec de la mise à jour";
                lblDetail.Text = ex.Message;
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = 0;
                try
                {
                    // Appends a timestamp and the full exception text, stack trace included, next
                    // to the exe; a failure to write the log is swallowed so the error box still
                    // appears.
                    File.AppendAllText(Path.Combine(exeDir, "update_error.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{ex}\n\n");
                }
                catch { }
                MessageBox.Show($"Erreur critique :\n{ex.Message}", "Échec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Reached after success, after a step failure reported by PerformUpdate, or after
                // an exception; the pause blocks the UI thread for five seconds before the updater
                // closes.
                Thread.Sleep(5000);
                Application.Exit();
            }
        }

        /// <summary>
        /// The steps run in order: kill, delete, move, restart. Each step's expected failure is
        /// reported here and returns false without throwing, so Shown's catch sees only unexpected
        /// errors.
        /// </summary>
        private bool PerformUpdate(string newPath, string oldPath)
        {
            lblStatus.Text = "Étape 1 : Fermeture du launcher...";
            Application.DoEvents();

            // GetProcessesByName takes the name without ".exe" and returns every running process
            // with that name, whatever folder it runs from.
            string processName = "Patcher";
            int killedCount = 0;
            foreach (var proc in Process.GetProcessesByName(processName))
            {
                try
                {
                    // A process that exits between the lookup and Kill throws; the empty catch
                    // skips it, and finally disposes each Process either way.
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                        proc.WaitForExit(4000);
                        // The count also includes a process whose Kill returned but which had not
                        // exited within the 4-second wait.
                        killedCount++;
                    }
                }
                catch { }
                finally { proc.Dispose(); }
            }

            lblDetail.Text = $"{killedCount} instance(s) fermée(s)";
            // With no DoEvents before this pause, the count is painted together with the step 2
            // title.
            Thread.Sleep(1200);

            lblStatus.Text = "Étape 2 : Suppression de l'ancien...";
            Application.DoEvents();

            if (File.Exists(oldPath))
            {
                bool deleted = false;
                // Up to three attempts with a 1.5 s sleep after each failure, so three failures
                // wait 4.5 s before the file is reported as locked.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        File.Delete(oldPath);
                        deleted = true;
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(1500);
                    }
                }
                lblDetail.Text = deleted ? "Ancien supprimé" : "Impossible de supprimer (verrouillé ?)";
                Application.DoEvents();
                if (!deleted) return false;
            }

            lblStatus.Text = "Étape 3 : Installation du nouveau...";
            Application.DoEvents();

            // GetDirectoryName returns null for a root path, in which case the current directory
            // "." is used.
            string destDir = Path.GetDirectoryName(oldPath) ?? ".";
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            // File.Move does not overwrite an existing destination, so any file at oldPath must be
            // gone first; any failure here is reported and returns false.
            try
            {
                // Si Patcher.exe existe encore, on le supprime d'abord
                if (File.Exists(oldPath))
                {
                    File.Delete(oldPath);
                    lblDetail.Text = "Ancien fichier supprimé";
                    Application.DoEvents();
                }

                // Maintenant on déplace le nouveau fichier
                File.Move(newPath, oldPath);
                lblDetail.Text = "Nouveau launcher installé avec succès";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Échec du remplacement";
                lblDetail.Text = ex.Message;
                lblStatus.ForeColor = System.Drawing.Color.Red;
                MessageBox.Show($"Impossible de déplacer le fichier :\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            lblStatus.Text = "Étape 4 : Redémarrage du launcher...";
            Application.DoEvents();

            try
            {
                // UseShellExecute starts the new launcher through the shell as a separate process,
                // with its current folder set to the folder of oldPath.
                Process.Start(new ProcessStartInfo
                {
                    FileName = oldPath,
                    UseShellExecute = true,
                    WorkingDirectory = destDir
                });
                lblDetail.Text = "Nouveau launcher lancé !";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Échec redémarrage";
                lblDetail.Text = ex.Message;
                MessageBox.Show($"Impossible de relancer :\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // The InitializeComponent shown here never assigns components; base.Dispose disposes
            // the labels and bar held in Controls.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
