// Stand-in for the remote services the program reads: a provider's /models endpoint and the
// release feed with its installer. It serves the files of one folder over HTTP on 127.0.0.1 at a
// given port, GET only; a missing file answers 404.
// Run: dotnet run --project stubs/FileServer -- <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Switchboard.Stubs;

public sealed class FileServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public FileServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public static void Main(string[] args)
    {
        using var server = new FileServer(args[0], int.Parse(args[1]));
        Console.WriteLine("Serving " + args[0] + " at " + server.BaseUrl + "; press Enter to stop.");
        Console.ReadLine();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using var response = context.Response;
            var path = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
            if (context.Request.HttpMethod != "GET") response.StatusCode = 405;
            else if (!path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path)) response.StatusCode = 404;
            else
            {
                var bytes = await File.ReadAllBytesAsync(path);
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
        }
    }

    public void Dispose() => _listener.Close();
}
