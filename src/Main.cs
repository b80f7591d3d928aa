/*
 * Runs as a hidden tray application that serves a local HTTP API for listing certificates and
 * signing hashes, while a separate thread checks for updates. The constructor sets things up in
 * order: it removes the legacy install, sets the tray icon and the autostart entry, and builds the
 * tray menu. It then starts the update thread and finally the listener thread, which hands each
 * request to the thread pool. HandleRequest routes each request by method and path to
 * TasksController and writes back the JSON that is already serialized. The first tray menu item is
 * state shared by several methods: it shows the version, then the download progress or an update
 * prompt.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using USB_TOKEN_SIGNER_NET_CORE.Controllers;
using USB_TOKEN_SIGNER_NET_CORE.Extensions;
using USB_TOKEN_SIGNER_NET_CORE.Models;
using USB_TOKEN_SIGNER_NET_CORE.Services;

namespace USB_TOKEN_SIGNER_NET_CORE
{
    public class Main : Form
    {
        /// <summary>
        /// Owns notifyIcon1, so disposing this container also removes the tray icon.
        /// </summary>
        private IContainer components;
        private NotifyIcon notifyIcon1;

        public Main()
        {
            InitializeComponent();
            CleanupLegacyInstallation();

            // The icon comes from an embedded resource. If the resource name does not match, the
            // stream is null and the tray icon gets no image.
            using (var iconStream = typeof(Main).Assembly
                .GetManifestResourceStream("USB_TOKEN_SIGNER_NET_CORE.Vsigner.ico"))
            {
                if (iconStream != null)
                    notifyIcon1.Icon = new System.Drawing.Icon(iconStream);
            }
            SetStartup();

            // Menu order matters because CheckForUpdates and DownLoadProcessing address the
            // version item as Items[0], so it must stay first. It has no click handler until an
            // update is declined.
            var contextMenu = new ContextMenuStrip();
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            contextMenu.Items.Add("Phiên bản: " + version, null, null);
            contextMenu.Items.Add("Thoát", null, OnExit);
            notifyIcon1.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            notifyIcon1.ContextMenuStrip = contextMenu;

            // The update check can block for minutes on network calls, retry sleeps and dialogs,
            // so it runs on its own thread and not on the UI thread.
            new Thread(() => { CheckForUpdates(); }) { Priority = ThreadPriority.BelowNormal }.Start();

            // Only requests sent to localhost on port 9000 are accepted. Start throws if the
            // prefix cannot be registered, which aborts construction of the form.
            var listener = new HttpListener();
            listener.Prefixes.Add(@"http://localhost:9000/");
            listener.Start();
            // Each accepted context goes to the thread pool, so a slow signing call does not hold
            // up new connections.
            var threadListener = new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(o => HandleRequest(context));
                }
            });
            threadListener.Start();
        }

        /// <summary>
        /// Handles one request from start to finish and always closes the response, either early
        /// for OPTIONS or after writing the body. Controller results already hold serialized JSON
        /// in Message, so this method only copies the status and the text.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            var responseString = string.Empty;
            var request = context.Request;
            var response = context.Response;

            // These headers are added before routing so every reply, including the OPTIONS
            // preflight, carries them.
            response.Headers.Add("Access-Control-Allow-Origin", "*");
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");


            try
            {
                // The path is lowercased, so /API/Tasks/Sign also matches. The method must match
                // exactly, so a GET to this path falls through to 404.
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath.ToLower() == "/api/tasks/sign") // Sign
                {
                    using (var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        // The body is read with the encoding the client declared. An empty body or
                        // malformed JSON throws, and the catch below turns that into a 400.
                        var requestData = JsonSerializer.Deserialize<USB_TOKEN_SIGNER_NET_CORE.Models.Request>(reader.ReadToEnd());
                        HttpResponseMessage result = TasksController.Sign(requestData);
                        response.StatusCode = (int)result.StatusCode;
                        responseString = result.Message;
                    }
                }
                else if (request.HttpMethod == "GET" && request.Url.AbsolutePath.ToLower() == "/api/tasks/getcertificates") // GetCertificates
                {
                    HttpResponseMessage result = TasksController.GetCertificates();
                    response.StatusCode = (int)result.StatusCode;
                    responseString = result.Message;
                }
                else if (request.HttpMethod == "POST" && request.Url.AbsolutePath.ToLower() == "/api/tasks/getcertificate") // GetCertificate
                {
                    using (var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        var requestData = JsonSerializer.Deserialize<USB_TOKEN_SIGNER_NET_CORE.Models.Request>(reader.ReadToEnd());
                        HttpResponseMessage result = TasksController.GetCertificate(requestData);
                        response.StatusCode = (int)result.StatusCode;
                        responseString = result.Message;
                    }
                }
                else if (request.HttpMethod == "OPTIONS") // OPTIONS
                {
                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.Close();
                    return;
                }
                else
                {
                    responseString = "404 Not Found";
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex) // JSON hỏng hoặc thiếu dữ liệu: trả lỗi thay vì làm dừng chương trình
            {
                // Any exception from routing, parsing or the controller becomes a 400. The body is
                // a Response whose Errors holds the messages that GetAllExceptionMessages returns
                // for the exception.
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.BadRequest, new Response<object> { Errors = ex.GetAllExceptionMessages().ToList() });
                response.StatusCode = (int)result.StatusCode;
                responseString = result.Message;
            }


            // ContentLength64 uses the UTF-8 byte count, not the string length, because Vietnamese
            // characters take several bytes. Closing the output stream sends the reply.
            var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
            response.ContentLength64 = buffer.Length;
            response.ContentType = "application/json; charset=utf-8";
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// The form only hosts the tray icon, so on load it hides itself and shows the designer's
        /// balloon text for five seconds.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Hide();
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.
            notifyIcon1.ShowBalloonTip(5000);
            notifyIcon1.Visible = true;
        }

        /// <summary>
        /// Runs on the update thread, and again on the UI thread when the menu item is clicked. If
        /// an update exists but is declined, the first item shows the returned text and repeats the
        /// check when clicked.
        /// </summary>
        private void CheckForUpdates()
        {
            var result = UpdateService.CheckForUpdates(DownLoadProcessing);
            if (result.UpdateAvailable) // Có bản cập mới 
            {
                // Removing before adding keeps exactly one handler attached across repeated
                // checks.
                notifyIcon1.ContextMenuStrip.Items[0].Click -= ClickUpdates;
                notifyIcon1.ContextMenuStrip.Items[0].Click += ClickUpdates;
                DownLoadProcessing(result.Text);
            }
        }

        private void ClickUpdates(object sender, EventArgs e)
        {
            CheckForUpdates();
        }

        private void DownLoadProcessing(string percent)
        {
            notifyIcon1.ContextMenuStrip.Items[0].Text = percent;
        }

        /// <summary>
        /// Application.Exit closes the form, but the listener thread is a foreground thread blocked
        /// in GetContext, so the process is killed to end it.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            Application.Exit();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Gỡ bản cài đặt cũ (nếu còn) — gọi một lần lúc khởi động.
        /// </summary>
        private static void CleanupLegacyInstallation()
        {
            // Any failure, such as a declined elevation prompt or a registry error, is swallowed
            // so that startup continues.
            try
            {
                if (!Directory.Exists("C:\\Program Files (x86)\\FENDANIA Group\\FENDANIA Signer")) return;

                string productCode = null;
                // Every subkey name under this installer key is treated as a candidate product
                // code. The 64-bit view is tried before the WOW6432Node view.
                var lzmaKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Caphyon\Advanced Installer\LZMA")
                              ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Caphyon\Advanced Installer\LZMA");
                if (lzmaKey != null)
                {
                    foreach (var sub in lzmaKey.GetSubKeyNames())
                    {
                        // A candidate is confirmed when an Uninstall entry with the same name has
                        // the legacy DisplayName. The first match ends the search.
                        using var sk = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{sub}")
                                       ?? Registry.LocalMachine.OpenSubKey($@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{sub}");
                        if (sk?.GetValue("DisplayName") as string == "FENDANIA Signer") { productCode = sub; break; }
                    }
                }

                if (!string.IsNullOrEmpty(productCode))
                {
                    // The runas verb needs UseShellExecute. The uninstall runs quietly without a
                    // restart, and the wait is capped at 30 seconds.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        Arguments = $"/x {productCode} /quiet /norestart",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    Process.Start(psi)?.WaitForExit(30000);
                }
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Registers the executable under HKCU Run, named after the assembly, after first deleting
        /// the legacy product's entry.
        /// </summary>
        private static void SetStartup()
        {
            try
            {
                var appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                var exePath = Process.GetCurrentProcess().MainModule.FileName;

                var rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (rk?.GetValue("FENDANIA Signer") != null)
                    rk.DeleteValue("FENDANIA Signer", false);
                // The path is quoted so a path containing spaces is read as a single command.
                rk?.SetValue(appName, $"\"{exePath}\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to set startup: " + ex.Message);
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The tray text set here is replaced in the constructor, which also assigns the tray icon
        /// image.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "Ký số đang chạy";
            this.notifyIcon1.BalloonTipTitle = "Thông báo";
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            // 
            // Application
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(120, 0);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "Application";
            this.Text = "VSigner";
            this.ResumeLayout(false);
        }
    }
}
