// The example host's multiplayer mode (--mp): a host and a client, each in its own load context with its own copy
// of the stand-in, the mod and their state, linked in this process. Each package crosses as the bytes of its own
// write and read. Lines start with who acts: "host <command>", "client <command>", "both frames <n>"; "client join"
// connects the client. Frames deliver what the other side sent before they run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;

internal static partial class Program
{
    // The link from this side's ConnectionManager to the other side, through the process that holds both.
    private sealed class Link : INetLink
    {
        internal Action<byte[]> Out;

        public void Send(int _toEntityId, byte[] _package) { Out(_package); }
    }

    private static int peerId;

    // Called in a side's own context.
    public static void SideStart(string role, string mods, string save, Action<byte[]> send)
    {
        Start(mods, save);
        ConnectionManager.Instance.Link = new Link { Out = send };
        if (role == "host")
        {
            SpawnPlayer(-1);
            return;
        }
        ConnectionManager.Instance.IsServer = false;
        ConnectionManager.Instance.IsClient = true;
    }

    public static int SideAccept() { return NetPackageEntity.Accept(); }

    public static void SideJoin(int id, int hostPlayerId)
    {
        peerId = hostPlayerId;
        SpawnPlayer(id);
    }

    public static void SideLine(string line) { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }

    public static void SideReceive(int from, byte[] bytes)
    {
        ConnectionManager.Instance.Receive(bytes, new ClientInfo { entityId = ConnectionManager.Instance.IsServer ? from : peerId });
    }

    public static void SideFrame()
    {
        Engine.Frame();
        NetPackageEntity.Stream();
    }

    private sealed class Side : AssemblyLoadContext
    {
        internal readonly Queue<byte[]> Inbox = new Queue<byte[]>();
        internal Side Peer;
        internal int PlayerId = 1;
        private readonly Type program;
        private readonly TextWriter output;

        internal Side(string role, TextWriter console) : base(role)
        {
            output = new PrefixWriter("[" + role + "] ", console);
            program = LoadFromAssemblyPath(typeof(Program).Assembly.Location).GetType("Program");
        }

        // Its own stand-in and host; Harmony is shared (its patches are per method, and each side's are its own).
        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return name.Name != "0Harmony" && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }

        internal object Call(string method, params object[] args)
        {
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                using (EnterContextualReflection())
                {
                    return program.GetMethod(method).Invoke(null, args);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        internal void Frame()
        {
            while (Inbox.Count > 0) Call("SideReceive", Peer.PlayerId, Inbox.Dequeue());
            Call("SideFrame");
        }
    }

    private sealed class PrefixWriter : TextWriter
    {
        private readonly string prefix;
        private readonly TextWriter inner;
        private readonly System.Text.StringBuilder line = new System.Text.StringBuilder();

        internal PrefixWriter(string prefix, TextWriter inner) { this.prefix = prefix; this.inner = inner; }

        public override System.Text.Encoding Encoding { get { return inner.Encoding; } }

        public override void Write(char value)
        {
            if (value == '\n')
            {
                inner.WriteLine(prefix + line.ToString().TrimEnd('\r'));
                line.Clear();
            }
            else line.Append(value);
        }
    }

    // Each side saves in its own folder under the save folder.
    private static int Multiplayer(string mods, string save, TextReader input)
    {
        TextWriter console = Console.Out;
        var host = new Side("host", console);
        var client = new Side("client", console);
        host.Peer = client;
        client.Peer = host;
        host.Call("SideStart", "host", mods, Path.Combine(save, "host"), (Action<byte[]>)(bytes => client.Inbox.Enqueue(bytes)));
        client.Call("SideStart", "client", mods, Path.Combine(save, "client"), (Action<byte[]>)(bytes => host.Inbox.Enqueue(bytes)));
        for (string line; (line = input.ReadLine()) != null;)
        {
            string[] a = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length < 2 || a[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            try
            {
                if (a[1] == "join" && a[0] == "client")
                {
                    client.PlayerId = (int)host.Call("SideAccept");
                    client.Call("SideJoin", client.PlayerId, host.PlayerId);
                }
                else if (a[1].StartsWith("frames "))
                {
                    int n = int.Parse(a[1].Substring(7));
                    for (int i = 0; i < n; i++)
                    {
                        if (a[0] != "client") host.Frame();
                        if (a[0] != "host") client.Frame();
                    }
                }
                else (a[0] == "host" ? host : client).Call("SideLine", a[1]);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
        }
        return 0;
    }
}
