/*
 * End-to-end tests that run a Python forms server stub and the built pipeline.exe against real
 * files. Before each run, the uploads and SRR folders are emptied and the generated PDFs are
 * written into uploads. Each test then polls the file system or the server until the pipeline has
 * acted, and kills both processes in finally. Forms carry one SRN text field, and Sign adds
 * self-signed signatures on top of them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Security;
using Xunit;

public class PipelineTests
{
    const string Uploads = "/var/www/forms-server.example/uploads/", Srr = "/var/www/forms-server.example/SRR/";
    /// <summary>
    /// Goes four levels up from the test binaries to the folder holding stubs/ and src/.
    /// </summary>
    static readonly string Root = Path.GetFullPath(AppContext.BaseDirectory + "../../../../");

    static byte[] Sign(byte[] pdf, string field, string signer)
    {
        var key = RSA.Create();
        var certificate = new CertificateRequest("CN=" + signer, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var output = new MemoryStream();
        // Append mode (true) keeps earlier signatures intact, so e holds both signatures and both
        // stay verifiable.
        var stamper = PdfStamper.CreateSignature(new PdfReader(pdf), output, '\0', null, true);
        stamper.SignatureAppearance.SetCrypto(DotNetUtilities.GetRsaKeyPair(key).Private, new[] { DotNetUtilities.FromX509Certificate(certificate) }, null, PdfSignatureAppearance.WincerSigned);
        stamper.SignatureAppearance.SetVisibleSignature(new Rectangle(50, 600, 250, 650), 1, field);
        stamper.Close();
        return output.ToArray();
    }

    static (Process, Process, int) Start(params (string, byte[])[] uploads)
    {
        foreach (var folder in new[] { Uploads, Srr })
            foreach (var file in Directory.CreateDirectory(folder).GetFiles()) file.Delete();
        foreach (var (name, pdf) in uploads) File.WriteAllBytes(Uploads + name, pdf);
        // Port 0 makes the OS choose a free port, which is read and released for the server to
        // take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start("python3", $"{Root}stubs/forms_server.py {port}");
        // Waits up to 10 s for the server to accept TCP connections before the pipeline is
        // started.
        Assert.True(SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch { return false; } }, 10000));
        return (server, Process.Start("mono", $"{Root}src/bin/Debug/net48/pipeline.exe 127.0.0.1:{port}"), port);
    }

    static byte[] Form(string srn)
    {
        var output = new MemoryStream();
        var document = new Document();
        var writer = PdfWriter.GetInstance(document, output);
        document.Open();
        writer.AddAnnotation(new TextField(writer, new Rectangle(50, 700, 250, 720), "SRN") { Text = srn }.GetTextField());
        document.Close();
        return output.ToArray();
    }

    [Fact]
    public void NewFormsAreFiledUnderNewSrns()
    {
        // Two forms with a blank SRN must each be filed as <SRN>.pdf with the field filled in,
        // giving two files.
        var (server, pipeline, _) = Start(("a.pdf", Form("")), ("b.pdf", Form("")));
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(Srr).Length == 2, 60000));
            foreach (var filed in Directory.GetFiles(Srr))
                Assert.Equal(Path.GetFileNameWithoutExtension(filed), new PdfReader(filed).AcroFields.GetField("SRN"));
            // The pipeline must still be running 2 s after filing.
            Assert.False(SpinWait.SpinUntil(() => pipeline.HasExited, 2000));
        }
        finally { server.Kill(); pipeline.Kill(); }
    }

    [Fact]
    public async Task OnlyValidListedSignaturesRaiseTheRevision()
    {
        var b = Sign(Form("7"), "Approver", "Jane Doe");
        var e = Sign(b, "Reviewer", "Jane Doe");
        var d = (byte[])e.Clone();
        // The byte 8 past "/M(D:" is the fourth digit of the last signature's time; flipping its
        // low bit breaks that signature's digest.
        d[Encoding.Latin1.GetString(d).LastIndexOf("/M(D:") + 8] ^= 1;
        var (server, pipeline, port) = Start(("a.pdf", Sign(Form("7"), "Approver", "John Roe")), ("b.pdf", b), ("c.pdf", b), ("d.pdf", d), ("e.pdf", e));
        try
        {
            // When e has left uploads, b has gone as well. a (other signer), c (same bytes as b)
            // and d (tampered) must remain, and e is filed as 7.pdf with revision 2.
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(Uploads + "e.pdf"), 60000));
            Assert.Equal(new[] { "a.pdf", "c.pdf", "d.pdf" }, Directory.GetFiles(Uploads).Select(Path.GetFileName).Order());
            Assert.Equal(e, File.ReadAllBytes(Srr + "7.pdf"));
            Assert.Equal("2", await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/pip/revi.php?srn=7"));
        }
        finally { server.Kill(); pipeline.Kill(); }
    }
}
