/*
 * Tests UpdateService.CheckForUpdates against a local HttpListener that serves the current value
 * of the version field, reached by overwriting the service's VersionUrl. The constructor picks a
 * free port, starts the listener and a background thread that answers every request, so a test
 * only needs to set version before it calls the check. A newer version must raise a dialog, which
 * the test finds through Application.OpenForms and answers No. An equal version must raise no
 * dialog.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using USB_TOKEN_SIGNER_NET_CORE.Services;
using Xunit;

namespace USB_TOKEN_SIGNER_NET_CORE.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly HttpListener server = new HttpListener();
        private string version;

        public UpdateTests()
        {
            // Binding to port 0 makes the system choose a free port, which is released and then
            // reused for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Prefixes.Add($"http://localhost:{port}/");
            server.Start();
            // As a background thread it does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
            UpdateService.updateConfig.VersionUrl = $"http://localhost:{port}/version.txt";
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = server.GetContext();
                    // The version is read when each request arrives, so it reflects whatever the
                    // running test set.
                    var body = Encoding.UTF8.GetBytes(version);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { /* the listener was stopped */ }
        }

        /// <summary>
        /// Concatenates the Text of a control and all of its descendants, depth first, so the
        /// message can be found wherever its label sits.
        /// </summary>
        private static string Texts(Control control) =>
            control.Text + string.Concat(control.Controls.Cast<Control>().Select(Texts));

        [Fact]
        public void NewerVersion_AsksTheUser_AndOnNoLeavesTheUpdateAvailable()
        {
            version = "99.0.0.0";
            var check = Task.Run(() => UpdateService.CheckForUpdates(_ => { }));

            Form dialog = null;
            // Polls up to 300 times at 100 ms, about 30 seconds, for the dialog to open.
            for (var i = 0; i < 300 && dialog == null; i++, Thread.Sleep(100))
                dialog = Application.OpenForms.Cast<Form>().FirstOrDefault();
            Assert.NotNull(dialog);
            var texts = "";
            // Invoke runs on the dialog's own thread, and setting DialogResult there closes the
            // modal form, so ShowDialog returns No.
            dialog.Invoke((Action)(() =>
            {
                texts = Texts(dialog);
                dialog.DialogResult = DialogResult.No;
            }));

            Assert.Contains("Đã có phiên bản mới, bạn có muốn cập nhật không?", texts);
            Assert.True(check.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(check.Result.UpdateAvailable);
            Assert.Equal("Có bản cập nhật!", check.Result.Text);
        }

        [Fact]
        public void SameVersion_AsksNothing()
        {
            // Serves exactly the assembly's own version, so no update should be found.
            version = typeof(UpdateService).Assembly.GetName().Version.ToString();
            var check = Task.Run(() => UpdateService.CheckForUpdates(_ => { }));

            Assert.True(check.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(check.Result.UpdateAvailable);
            Assert.Empty(Application.OpenForms);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends the Serve loop.
            server.Close();
        }
    }
}
