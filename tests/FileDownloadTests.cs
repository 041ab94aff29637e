/*
 * These xUnit tests run FileDownload against a local HttpListener and check the status it ends
 * with, the progress it reports and the bytes left in the target file. The constructor finds a
 * free port and clears the temp file. Serve answers the next request on a background task, and
 * Download starts the transfer and blocks until the first status other than Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Status = FileDownload.FileDownloadStatusChange;

// Each test serves one request from an HttpListener on 127.0.0.1.
public class FileDownloadTests : IDisposable
{
    /// <summary>
    /// 65536 bytes where byte i is i*7 truncated to a byte; for example, i = 40 gives 280, which is
    /// stored as 24.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 64 * 1024).Select(i => (byte)(i * 7)).ToArray();
    readonly HttpListener listener = new HttpListener();
    readonly string file = Path.GetTempFileName();
    readonly Uri uri;

    public FileDownloadTests()
    {
        // Binding to port 0 lets the system pick a free port; stopping the probe releases it for
        // the HttpListener prefix.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(prefix);
        listener.Start();
        uri = new Uri(prefix + "update.exe");
        // GetTempFileName creates an empty file, so it is deleted here and each test starts with
        // no file unless it writes one itself.
        File.Delete(file);
    }

    public void Dispose()
    {
        listener.Close();
        File.Delete(file);
    }

    void Serve(Action<HttpListenerResponse, string> respond)
    {
        Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            // The Range header is handed to the responder so a test can record what was asked for;
            // closing in finally ends the response even if the responder throws.
            try { respond(context.Response, context.Request.Headers["Range"]); }
            finally { context.Response.Close(); }
        });
    }

    static void Send(HttpListenerResponse response, int offset)
    {
        // The length is set before any body is written; with offset 4000 the body is the remaining
        // 61536 bytes.
        response.ContentLength64 = Data.Length - offset;
        response.OutputStream.Write(Data, offset, Data.Length - offset);
    }

    static Status Download(FileDownload download)
    {
        TaskCompletionSource<Status> end = new TaskCompletionSource<Status>();
        // TrySetResult keeps only the first final status (Complete, Stop or Exception) and ignores
        // any later ones.
        download.OnStatusChange += (sender, status) => { if (status != Status.Start) end.TrySetResult(status); };
        Assert.True(download.Start());
        Assert.True(end.Task.Wait(20000));
        return end.Task.Result;
    }

    [Fact]
    public void WholeDownloadCompletesWithTheSameBytes()
    {
        Serve((response, range) => Send(response, 0));
        FileDownload download = new FileDownload(uri, file);
        int progress = 0;
        download.OnProgressChanged += (sender, value) => progress = value;

        Assert.Equal(Status.Complete, Download(download));
        Assert.Equal(100, progress);
        Assert.Equal(Data, File.ReadAllBytes(file));
    }

    [Theory]
    [InlineData(true, true, 4000)]
    [InlineData(false, false, 70000)]
    // The Accept-Ranges header does not tell whether this response honours the range.
    [InlineData(true, false, 4000)]
    [InlineData(false, true, 70000)]
    public void PartialFileIsResumedOnlyWhereTheServerTakesByteRanges(bool partialContent, bool acceptRanges, int partial)
    {
        // A partial file that cannot be resumed may be a stale one, longer than the new download.
        File.WriteAllBytes(file, partialContent ? Data.Take(partial).ToArray() : new byte[partial]);
        string requested = null;
        Serve((response, range) =>
        {
            requested = range;
            if (acceptRanges) response.AddHeader("Accept-Ranges", "bytes");
            if (partialContent)
            {
                response.StatusCode = 206;
                Send(response, partial);
            }
            else Send(response, 0);
        });

        Assert.Equal(Status.Complete, Download(new FileDownload(uri, file)));
        // The client always asks to resume from the existing file's length, whether or not the
        // server then honours the range.
        Assert.Equal("bytes=" + partial + "-", requested);
        Assert.Equal(Data, File.ReadAllBytes(file));
    }

    [Fact]
    public void StopDuringDownloadRaisesStopAndRemovesTheFile()
    {
        Serve((response, range) => Send(response, 0));
        FileDownload download = new FileDownload(uri, file);
        // Stop is requested at the first progress report, which is well before all 64 KB have
        // arrived.
        download.OnProgressChanged += (sender, value) => download.Stop();

        Assert.Equal(Status.Stop, Download(download));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void ErrorStatusFromTheServerRaisesException()
    {
        // The server answers 404 with an empty body.
        Serve((response, range) => response.StatusCode = 404);

        Assert.Equal(Status.Exception, Download(new FileDownload(uri, file)));
    }
}
