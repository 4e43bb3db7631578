// Stand-in for the proxy filter.example:3128 and the news site behind it, which can't be had here.
// It listens on 127.0.0.1:3128 and answers each proxied GET (absolute URL in the request line) with the
// file under the folder given at its start whose path is the URL's path, or 404 where there is none.
// Usage: NewsProxy <folder>
using System.Net;
using System.Net.Sockets;
using System.Text;

var root = Path.GetFullPath(args[0]);
var listener = new TcpListener(IPAddress.Loopback, 3128);
listener.Start();
Console.WriteLine("News proxy stand-in on 127.0.0.1:3128, serving " + root);
while (true)
{
    using var client = listener.AcceptTcpClient();
    try
    {
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var target = reader.ReadLine()?.Split(' ')[1];
        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        var file = Path.Combine(root, Uri.UnescapeDataString(new Uri(new Uri("http://localhost"), target).AbsolutePath).TrimStart('/'));
        bool found = File.Exists(file);
        var body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not Found");
        stream.Write(Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
            + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
        stream.Write(body);
    }
    catch (IOException) { } // the client went away
}
