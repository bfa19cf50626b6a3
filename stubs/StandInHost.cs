// Shared by the stand-ins of stubs/ that serve on 127.0.0.1, each a program that links this file: the HTTP listener
// (SpsServer, OfficeScanServer, DeepSecurityManager, BifServer) that gives each request to the stand-in's answer on a
// background thread, with their Main (a port and one argument, then serve until the process is killed), and the TCP
// listener (CommandProcessor, SmtpServer) that gives each connection to the stand-in on a pool thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal sealed class HttpStandIn : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Action<HttpListenerRequest, HttpListenerResponse> answer;

    public HttpStandIn(int port, string path, Action<HttpListenerRequest, HttpListenerResponse> answer)
    {
        this.answer = answer;
        listener.Prefixes.Add("http://127.0.0.1:" + port + path);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            using (HttpListenerResponse response = context.Response)
                answer(context.Request, response);
        }
    }

    /// <summary>A stand-in's Main: "&lt;port&gt; &lt;argument&gt;", then the line saying where it listens ({0}: the port).</summary>
    public static int Run(string[] args, string usage, Func<int, string, IDisposable> start, string listening)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: " + usage);
            return 1;
        }
        start(int.Parse(args[0]), args[1]);
        Console.WriteLine(listening, args[0]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose() { listener.Stop(); }
}

internal sealed class TcpStandIn : IDisposable
{
    readonly TcpListener listener;
    readonly Action<TcpClient> serve;

    public TcpStandIn(int port, Action<TcpClient> serve)
    {
        this.serve = serve;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => serve(client));
            }
        }
        catch (SocketException) { } // stopped
        catch (ObjectDisposedException) { }
    }

    public void Dispose() { listener.Stop(); }
}
