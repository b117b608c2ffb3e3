/*
 * Drives a tabbed wizard: it makes an RSA key and certificate request for a user ID, lets the user
 * copy or save the request, loads the issued certificate from a file, and then exports it as a
 * password-protected PFX or installs it, along with root and intermediate certificates from local
 * folders, into the current user's Windows stores. Most steps select the next tab page and focus
 * its main control. Key generation runs on a BackgroundWorker, which reads and writes only the
 * threaded fields and leaves the key pair in userCert. The pages must be passed in order, since
 * acceptResponse_Click, saveCert_Click and addCert_Click all use the userCert made in the request
 * step. canClose makes closing ask for confirmation from the moment a request is shown until the
 * certificate is installed.
 */
using com.dalnerix.cdc;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cdcTechCertWizard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window 
    {
        /// <summary>
        /// Holds the key pair and, once a response is accepted, the issued certificate. It is
        /// created on the worker thread in doGenerateCsr and replaced on every new request.
        /// </summary>
        private TechnicalCertificate userCert;
        /// <summary>
        /// Starts true, so closing before any request needs no confirmation. It is false from the
        /// moment a request is shown until addCert_Click installs the certificate, and while false
        /// Window_Closing asks before closing.
        /// </summary>
        private bool canClose = true;
        /// <summary>
        /// Keeps the current worker so generateCsr_Click can see through IsBusy that a generation
        /// is still running.
        /// </summary>
        private BackgroundWorker bw;
        /// <summary>
        /// Trimmed user ID, copied on the UI thread because the worker does not touch the text box.
        /// </summary>
        private string threadedUserCn;
        /// <summary>
        /// PEM request text made by the worker; the completion handler, saveCsr_Click and
        /// copyCsr_Click read it.
        /// </summary>
        private string threadedCsr;
        private Microsoft.Win32.OpenFileDialog openFileDialog;
        private Microsoft.Win32.SaveFileDialog saveFileDialog;

        public MainWindow()
        {
            InitializeComponent();
            
            welcomePage.IsSelected = true;
            start.Focus();
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            generateCsrPage.IsSelected = true;
            // Lays out the newly selected tab so its text box exists on screen before Focus is
            // called.
            UpdateLayout();
            cdcUserId.Focus();
        }

        private void generateCsr_Click(object sender, RoutedEventArgs e)
        {
            // A second click while the key is still being generated starts nothing.
            if (bw != null && bw.IsBusy) return;

            // The ID box stays disabled while the worker runs, so the ID sent in the request
            // matches the one copied below.
            generateCsr.IsEnabled = false;
            cdcUserId.IsEnabled = false;
            threadedUserCn = cdcUserId.Text.Trim();
            Cursor = Cursors.Wait;

            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = false;
            bw.WorkerSupportsCancellation = false;
            // DoWork runs on a pool thread; RunWorkerCompleted is raised back on the UI thread,
            // where the controls may be touched.
            bw.DoWork += new DoWorkEventHandler(doGenerateCsr);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(generateCsrCompleted);
            bw.RunWorkerAsync();
        }

        private void doGenerateCsr(object sender, DoWorkEventArgs e)
        {
            // A 2048-bit key is the slow part and the reason for the worker; any exception here
            // reaches the completion handler as e.Error.
            userCert = new TechnicalCertificate(2048);
            threadedCsr = userCert.prepareCsr(threadedUserCn);
        }

        /// <summary>
        /// Runs back on the UI thread. If the worker failed, threadedCsr is left as it was, and it
        /// is null if the request did not verify; either way the wizard stays on this page.
        /// </summary>
        private void generateCsrCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Cursor = Cursors.Arrow;
            generateCsr.IsEnabled = true;
            cdcUserId.IsEnabled = true;
            if (e.Error != null || threadedCsr == null)
            {
                MessageBox.Show(this, "Nie udało się wygenerować żądania wydania certyfikatu", "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            csrPage.IsSelected = true;
            csr.Text = threadedCsr;
            csr.SelectAll();
            UpdateLayout();
            copyCsr.Focus();
            // The key pair is held only in memory until a response is accepted, so closing from
            // here on loses it and needs confirmation.
            canClose = false;
        }

        private void saveCsr_Click(object sender, RoutedEventArgs e)
        {
            saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".csr";
            saveFileDialog.Filter = "Żądanie wydania certyfikatu (*.csr)|*.csr|Wszystkie pliki (*.*)|*.*";
            saveFileDialog.AddExtension = true;
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.Title = "Żądanie wydania certyfikatu komunikacyjnego";
            // A cancelled dialog writes nothing.
            if (saveFileDialog.ShowDialog() == true)
            {
                Stream fileStream = saveFileDialog.OpenFile();
                StreamWriter sw = new StreamWriter(fileStream);
                sw.Write(threadedCsr);
                // Flushes the writer before the stream is closed so its buffered text reaches the
                // file.
                sw.Flush();
                fileStream.Close();
            }
        }

        private void copyCsr_Click(object sender, RoutedEventArgs e)
        {
            // The null check skips the copy before any request exists.
            if (threadedCsr != null) Clipboard.SetText(threadedCsr);
        }

        private void goToResponse_Click(object sender, RoutedEventArgs e)
        {
            responsePage.IsSelected = true;
            UpdateLayout();
            responseFilePath.Focus();
        }

        private void selectResponse_Click(object sender, RoutedEventArgs e)
        {
            openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.DefaultExt = ".cer";
            openFileDialog.Filter = "Certyfikaty (*.cer, *.crt, *.pem)|*.cer;*.crt;*.pem|Wszystkie pliki (*.*)|*.*";
            openFileDialog.Multiselect = false;
            openFileDialog.Title = "Certyfikat komunikacyjny";
            if (openFileDialog.ShowDialog() == true)
            {
                // Only the path is set here; the file is read in acceptResponse_Click.
                responseFilePath.Text = openFileDialog.FileName;
            }
        }

        private void responsePage_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Accepts exactly one existing file; two dropped files, for example, give Length 2 and
            // the effect None. Data without a file list leaves success true and the effect All,
            // and PreviewDrop then ignores it because GetData returns null.
            bool success = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                string[] filenames = (string[]) e.Data.GetData(DataFormats.FileDrop, true);
                if (filenames.Length != 1)
                {
                    success = false;
                }
                else if (!File.Exists(filenames[0]))
                {
                    success = false;
                }
            }
            if (success)
            {
                e.Effects = DragDropEffects.All;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void responsePage_PreviewDrop(object sender, DragEventArgs e)
        {
            string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop, true);
            // Anything other than a single existing file leaves the path unchanged.
            if ((fileNames != null) && (fileNames.Length == 1) && File.Exists(fileNames[0]))
            {
                responseFilePath.Text = fileNames[0];
            }
        }

        private void backToCsr_Click(object sender, RoutedEventArgs e)
        {
            // The request and key stay as they were, and canClose is not changed.
            csrPage.IsSelected = true;
            UpdateLayout();
            goToResponse.Focus();
        }

        private void acceptResponse_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(responseFilePath.Text))
            {
                MessageBox.Show(this, "Wskazany plik nie istnieje", "Błąd", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var fi = new FileInfo(responseFilePath.Text);
            // Files over 10000 bytes are refused before ReadAllText loads them; a file of exactly
            // 10000 bytes passes.
            if (fi.Length > 10000)
            {
                MessageBox.Show(this, "Plik certyfikatu zbyt duży", "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // Imports the private key, parses the PEM certificate, checks that it matches this
                // key, and sets the certificate that later steps read through getCertificate.
                userCert.acceptResponse(File.ReadAllText(responseFilePath.Text));
            }
            catch (System.Security.Cryptography.CryptographicUnexpectedOperationException ex)
            {
                MessageBox.Show(this, "Wskazano nieprawidłowy certyfikat ("+ex.Message+")", "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            catch(Exception)
            {
                MessageBox.Show(this, "Wskazano nieprawidłowy plik", "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The wizard moves on only after the response has been accepted.
            savePage.IsSelected = true;
            UpdateLayout();
            addCert.Focus();
        }

        private void saveCert_Click(object sender, RoutedEventArgs e)
        {
            // Returns early until a response has been accepted.
            if (userCert == null || userCert.getCertificate() == null) return;
            saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".pfx";
            saveFileDialog.Filter = "Certyfikat (*.pfx, *.p12)|*.pfx;*.p12|Wszystkie pliki (*.*)|*.*";
            saveFileDialog.AddExtension = true;
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.Title = "Certyfikat komunikacyjny";
            if (saveFileDialog.ShowDialog() == true)
            {
                PasswordDialog passwd = new PasswordDialog();
                passwd.Owner = this;
                passwd.Title = "Hasło do certyfikatu";
                // PasswordDialog returns true only when both entries match and are not empty;
                // otherwise nothing is written.
                if (passwd.ShowDialog() == true)
                {
                    // Exports the certificate as PFX bytes protected by the entered password, then
                    // writes them out whole.
                    var exported = userCert.getCertificate().Export(X509ContentType.Pfx, passwd.password.Password);
                    Stream fileStream = saveFileDialog.OpenFile();
                    fileStream.Write(exported, 0, exported.GetLength(0));
                    fileStream.Close();
                }
            }
        }

        private void addCert_Click(object sender, RoutedEventArgs e)
        {
            if (userCert == null || userCert.getCertificate() == null) return;
            // Installs the root folder's certificates first, then the intermediate folder's, then
            // the user's own certificate, all under CurrentUser. If one of them throws, the
            // exception leaves this method before the success message and before canClose is set.
            AddCertsFromDirToStore("root", StoreName.Root);
            AddCertsFromDirToStore("middle", StoreName.CertificateAuthority);
            userCert.addCertToStore(StoreName.My, StoreLocation.CurrentUser);
            MessageBox.Show(this, "Certyfikat pomyślnie dodany do magazynu kluczy systemu Windows.", "Sukces",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            canClose = true;
        }

        private void AddCertsFromDirToStore(string subdir, StoreName storeName)
        {
            // The folder is taken from the process's current working directory: for subdir "root"
            // and current directory D it reads D\root. A missing folder is skipped, and every file
            // in it is loaded as a certificate.
            string certDir = Directory.GetCurrentDirectory() + "\\" + subdir;
            if (Directory.Exists(certDir))
            {
                foreach (string file in Directory.EnumerateFiles(certDir))
                {
                    TechnicalCertificate.addCertToStore(file, storeName);
                }
            }
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Close from close_Click also raises this event, so the close button and the title bar
            // ask alike. Any answer except OK cancels the close.
            if (!canClose)
            {
                if (MessageBoxResult.OK != MessageBox.Show(this, "Wygenerowane zostało żądanie wydania certyfikatu"+
                " lecz certyfikat nie został jeszcze zapisany w systemie. Jeżeli aplikacja zostanie zamknięta"+
                 " konieczne będzie przeprowadzenie całego procesu generowania certyfikatu od początku." +
                "\nCzy na pewno chcesz zakończyć ?", "Ostrzeżenie",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning))
                {
                    e.Cancel = true;
                }
            }
        }

        private void pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
