/*
 * Compares a version string fetched from a URL with the running assembly's version. If the user
 * accepts, it downloads the installer to the temp folder, starts it and ends the process. Progress
 * and status reach the caller only through the callback and the returned UpdateModel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using USB_TOKEN_SIGNER_NET_CORE.Customs;
using USB_TOKEN_SIGNER_NET_CORE.Models;

namespace USB_TOKEN_SIGNER_NET_CORE.Services
{
    public static class UpdateService
    {

        /// <summary>
        /// Counts failures for the life of the process and is only ever incremented. Once it passes
        /// 10, each later failure shows the error after a single delay, with no retry.
        /// </summary>
        private static int retry { get; set; } = 0;

        /// <summary>
        /// Loaded on first use of the class. If appsettings.json or its UpdateConfig section is
        /// missing, the type initializer throws and every use of UpdateService fails.
        /// </summary>
        public static UpdateConfig updateConfig { get; set; } = GetUpdateConfig();

        public static UpdateConfig GetUpdateConfig()
        {
            var json = System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"));
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var updateConfigJson = root.GetProperty("UpdateConfig");
            // Deserialized with default options, so the property names must match VersionUrl,
            // FileName and InstallerUrl exactly, including case.
            return JsonSerializer.Deserialize<UpdateConfig>(updateConfigJson.ToString());
        }

        public static UpdateModel CheckForUpdates(Action<string> GetPercentDownload)
        {

            try
            {
                HttpWebRequest request = WebRequest.Create(updateConfig.VersionUrl) as HttpWebRequest;
                request.Method = "GET";
                using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using Stream dataStream = response.GetResponseStream();
                    if (dataStream != null)
                    {
                        using var clientStreamReader = new StreamReader(dataStream);
                        var latestVersion = clientStreamReader.ReadToEnd().Trim();

                        if (new Version(latestVersion) > Assembly.GetExecutingAssembly().GetName().Version) // có phiên bản mới
                        {
                            // On Yes, a successful install ends the process. If the install fails,
                            // the method falls through and reports no update.
                            if (MessageDialog.Show("Đã có phiên bản mới, bạn có muốn cập nhật không?",
                                    $"{Assembly.GetExecutingAssembly().GetName().Name} thông báo",
                                    EnumMessageButton.YesNo) ==
                                DialogResult.Yes)
                                DownloadAndUpdate(GetPercentDownload);
                            else
                                return new UpdateModel { Text = "Có bản cập nhật!", UpdateAvailable = true };
                        }
                        else
                            return new UpdateModel { UpdateAvailable = false };
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and version strings that cannot be parsed wait ten minutes and
                // retry by recursion. With a fresh counter, the eleventh failure shows the error
                // after 110 minutes.
                Thread.Sleep(60000 * 10); // Delay 10 phút
                retry++;
                if (retry > 10)
                {
                    MessageBox.Show($"Gặp lỗi trong quá trình cập nhật! Vui lòng kiểm tra lại kết nối mạng.\n {ex.Message}",
                        "Thông báo",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                    return CheckForUpdates(GetPercentDownload);
            }

            return new UpdateModel { UpdateAvailable = false };
        }

        public static void DownloadAndUpdate(Action<string> GetPercentDownload)
        {
            try
            {
                // Any leftover copy from an earlier attempt is deleted before the new download.
                var tempInstallerPath = Path.Combine(Path.GetTempPath(), updateConfig.FileName);
                if (File.Exists(tempInstallerPath))
                    File.Delete(tempInstallerPath);
                WebRequest request = WebRequest.Create(updateConfig.InstallerUrl);
                request.Method = "GET";
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var fs = new FileStream(tempInstallerPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[4096];
                    int bytesRead;
                    long totalBytesRead = 0;
                    long totalBytesToRead = response.ContentLength;
                    var percentage = 0.0;
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        fs.Write(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;
                        if (totalBytesToRead > 0) // máy chủ không gửi Content-Length thì ContentLength là -1
                            percentage = (double)totalBytesRead / totalBytesToRead * 100;
                        // Progress is reported after each chunk. For example, 499,712 of 1,000,000
                        // bytes is 49.97%, shown as 50%. Without a content length it stays at 0%.
                        GetPercentDownload.Invoke($"Đang tải {percentage:F0}%");
                    }
                }

                // Thực hiện cài đặt sau khi đã tải về
                Thread.Sleep(2000);
                var startInfo = new ProcessStartInfo
                {
                    FileName = tempInstallerPath,
                    UseShellExecute = true
                };
                // UseShellExecute opens the file by its association. The kill also ends the
                // listener thread.
                Process.Start(startInfo);
                Application.Exit();
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Có lỗi trong quá trình cài đặt phiên bản mới: {ex.Message}", "Thông báo",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
