using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace USB_TOKEN_SIGNER_NET_CORE.Tests
{
    // Starts the built program under Mono, with HOME in a temporary folder whose Mono store holds
    // a freshly made RSA certificate with its key (in place of the Windows store and the USB token).
    public class ProgramFixture : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "vsigner-" + Guid.NewGuid().ToString("N"));
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:9000/") };
        public readonly X509Certificate2 Certificate;
        private readonly Process program;

        public ProgramFixture()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"));
            // Under Mono the legacy Windows folder is a plain name in the working folder; the machine's registry
            // holds another product of the legacy installer, and a stand-in msiexec.exe records an uninstall.
            Directory.CreateDirectory(Path.Combine(Home, @"C:\Program Files (x86)\FENDANIA Group\FENDANIA Signer"));
            Directory.CreateDirectory(Path.Combine(Home, "machine/LocalMachine/software/caphyon/advanced installer/lzma/{11111111-2222-3333-4444-555555555555}"));
            Directory.CreateDirectory(Path.Combine(Home, "bin"));
            File.WriteAllText(Path.Combine(Home, "bin/msiexec.exe"), "#!/bin/sh\necho \"$@\" > uninstalled\n");
            Run("chmod", "+x bin/msiexec.exe");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj \"/CN=Test Signer\"");
            Run("openssl", "pkcs12 -export -legacy -inkey k.pem -in c.pem -out t.pfx -passout pass:1234");
            Run("certmgr", "-add -c -p 1234 My t.pfx");
            Run("certmgr", "-importKey -c -p 1234 My t.pfx");
            Run("openssl", "x509 -in c.pem -outform DER -out c.der");
            Certificate = new X509Certificate2(Path.Combine(Home, "c.der")); // its SerialNumber has the store's form (openssl's drops a leading 00)

            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "USB_TOKEN_SIGNER_NET_CORE.exe");
            program = Start("mono", $"\"{exe}\"");
            program.BeginOutputReadLine(); // drain what it prints, so it never blocks on a full pipe
            for (var i = 0; i < 120 && !Answers(); i++)
                Thread.Sleep(500);
        }

        private bool Answers()
        {
            try { Client.GetAsync("").Result.Dispose(); return true; }
            catch (AggregateException) { return false; }
        }

        private Process Start(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = Home,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["HOME"] = Home;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "machine");
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(startInfo);
        }

        private void Run(string fileName, string arguments)
        {
            using var process = Start(fileName, arguments);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{fileName} {arguments}: {output}");
        }

        public void Dispose()
        {
            program.Kill();
            program.WaitForExit();
            Directory.Delete(Home, true);
        }
    }
}
