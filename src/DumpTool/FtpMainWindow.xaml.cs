/*
 * Provides a WPF window that connects to an FTP server and copies the plain files from a fixed
 * list of remote dump directories into subfolders of a local folder the user picks. The connect
 * button's handler drives the whole flow. It checks the server text, asks for a target folder,
 * builds credentials from SecureStrings, connects with FluentFTP, then lists and downloads each
 * directory in turn. Progress and errors go to a console text box through AppendConsole.
 * IsInsideFolder checks each local path before a file is created there.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace DumpTool
{
    public partial class FtpMainWindow : Window
    {
        /// <summary>
        /// Remote directories to export; each one maps to a local subfolder named after its last
        /// path segment.
        /// </summary>
        private static readonly List<string> DumpFilePath;

        static FtpMainWindow()
        {
            DumpFilePath = new List<string>
            {
                "/dmp/ds",
                "/dmp/hm"
            };
        }

        /// <summary>
        /// Replaced on every connect click and disconnected when that click's work ends.
        /// </summary>
        private FtpClient client;
        /// <summary>
        /// Created once in the constructor and reused on every connect click.
        /// </summary>
        private readonly FolderBrowserDialog folderBrowserDialog;

        public FtpMainWindow()
        {
            InitializeComponent();
            folderBrowserDialog = new FolderBrowserDialog();
        }

        //链接到控制台文本框
        public void AppendConsole(string message)
        {
            // BeginInvoke queues the update on the UI thread, so this method can be called from
            // any thread; each message ends with a newline.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txt_AppendConsole.Text += message;
                txt_AppendConsole.Text += "\n";
                txt_AppendConsole.ScrollToEnd();
            }), DispatcherPriority.Background);
        }

        private Uri ParseUrlForFTP(string url, string port)
        {
            if (url.StartsWith("ftp://"))
            {
                return new Uri(url + ":" + port);
            }

            return new Uri("ftp://" + url + ":" + port);
        }

        /// <summary>
        /// Being async void, this handler returns to the UI at each await; exceptions after the
        /// dialog are caught below.
        /// </summary>
        private async void Btn_connect_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txt_server.Text))
            {
                AppendConsole("请输入下位机的ip地址");
                return;
            }

            // Closes any earlier session before a new client replaces the field.
            if (client != null && client.IsConnected)
            {
                client.Disconnect();
            }

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string folderPath = folderBrowserDialog.SelectedPath;
                SecureString username = GetUserName();
                SecureString password = GetPassword();
                // The BSTR copies are unmanaged and are zeroed and freed in the finally block,
                // which also covers the early returns.
                var usernameptr = Marshal.SecureStringToBSTR(username);
                string stringUserName = Marshal.PtrToStringBSTR(usernameptr);
                var passwordptr = Marshal.SecureStringToBSTR(password);
                string stringPwd = Marshal.PtrToStringBSTR(passwordptr);

                try
                {
                    var url = ParseUrlForFTP(txt_server.Text, "21");
                    client = new FtpClient(url, stringUserName, stringPwd);
                    AppendConsole("正在连接" + url);
                    var profile = await client.AutoConnectAsync();

                    // A null profile means no connection setting worked; the finally block still
                    // disconnects and frees the credentials.
                    if (profile == null)
                    {
                        AppendConsole("连接失败");
                        return;
                    }

                    AppendConsole("连接成功");

                    foreach (var item in DumpFilePath)
                    {
                        // For "/dmp/hm" this gives "hm", so those files land in <chosen
                        // folder>/hm.
                        string saveFolderName = Path.GetFileNameWithoutExtension(item);
                        string saveFileFolderPath = folderPath + "/" + saveFolderName;
                        Directory.CreateDirectory(saveFileFolderPath);
                        var list = await client.GetListingAsync(item);
                        foreach (var fileItem in list)
                        {
                            AppendConsole(fileItem.Name);

                            // Directories and other entries are only logged by name; just plain
                            // files are downloaded.
                            if (fileItem.Type == FtpFileSystemObjectType.File)
                            {
                                string localFilePath = saveFileFolderPath + "/" + fileItem.Name;
                                // A name that resolves outside the target subfolder is logged as a
                                // failure and skipped.
                                if (!IsInsideFolder(saveFileFolderPath, localFilePath))
                                {
                                    AppendConsole("下载" + fileItem.Name + "失败");
                                    continue;
                                }

                                // FileMode.Create overwrites any local file of the same name, and
                                // the stream closes whether or not the download succeeded.
                                using (FileStream fileStream
                                       = new FileStream(localFilePath,
                                           FileMode.Create))
                                {
                                    AppendConsole("开始下载文件" + fileItem.Name);
                                    bool isDownloaded = await client.DownloadAsync(fileStream, fileItem.FullName);
                                    AppendConsole(isDownloaded
                                        ? "下载" + fileItem.Name + "成功"
                                        : "下载" + fileItem.Name + "失败");
                                }
                            }
                        }
                    }

                    AppendConsole("导出完成");
                }
                catch (Exception exception)
                {
                    // A SocketException gets a short connection-failure message; any other
                    // exception is logged in full.
                    if (exception is SocketException)
                    {
                        AppendConsole("连接失败");
                        return;
                    }

                    AppendConsole(exception.ToString());
                }
                finally
                {
                    // The finally block also runs on the early returns, so the session is closed and
                    // the secure strings and unmanaged BSTR copies are always released.
                    client?.Disconnect();
                    username.Dispose();
                    password.Dispose();
                    Marshal.ZeroFreeBSTR(usernameptr);
                    Marshal.ZeroFreeBSTR(passwordptr);
                }
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator keeps a sibling such as C:\out\ds2 from matching C:\out\ds.
            // Example: path C:\out\ds\..\x resolves to C:\out\x, which does not start with
            // C:\out\ds\, so the result is false.
            string baseFull = Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a new SecureString that the caller owns and must dispose.
        /// </summary>
        private SecureString GetUserName()
        {
            SecureString ss = new SecureString();
            ss.AppendChar('r');
            ss.AppendChar('o');
            ss.AppendChar('o');
            ss.AppendChar('t');
            return ss;
        }

        private SecureString GetPassword()
        {
            SecureString ss = new SecureString();
            ss.AppendChar('P');
            ss.AppendChar('A');
            ss.AppendChar('S');
            ss.AppendChar('S');
            ss.AppendChar('W');
            ss.AppendChar('O');
            ss.AppendChar('R');
            ss.AppendChar('D');
            return ss;
        }

        /// <summary>
        /// Clears only the console text; the connection state is not affected.
        /// </summary>
        private void Btn_clear_Click(object sender, RoutedEventArgs e)
        {
            txt_AppendConsole.Text = "";
        }
    }
}
