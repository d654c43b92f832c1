/*
 * Wraps one example process started through dotnet. Its standard output is collected line by line
 * into a locked list, and tests send input lines and wait for the next matching line through a
 * shared cursor. Server and Client start the process and read its uid from the first announcing
 * line. OwnerOf, Owns and Confirmed are built on Send and Expect. Dispose quits the process and
 * kills it if quitting fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace TooManyLagsStandalone.Tests;

// Runs the built example host as a child process, as a user runs it: typed lines in, printed
// lines out.
internal sealed class Game : IDisposable
{
    private readonly Process process;
    private readonly List<string> output = new();
    /// <summary>
    /// Index of the next unread output line; each match moves it past the matched line, so a later
    /// Expect never matches that line or anything before it.
    /// </summary>
    private int cursor;
    internal readonly string Dir;
    internal readonly int Port;
    /// <summary>
    /// Set only by Server and Client, from the uid the process prints.
    /// </summary>
    internal long Uid;

    internal Game(string arguments, int port, string dir = null)
    {
        Port = port;
        Dir = dir ?? NewDir();
        // The caller's arguments come first, then the port and directory this instance owns.
        var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" " + arguments + " --port " + port + " --dir \"" + Dir + "\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        process = Process.Start(start);
        // Runs on a reader thread; PulseAll wakes a Next call waiting on the same lock. A null
        // Data marks the end of the stream and is not stored.
        process.OutputDataReceived += (_, line) => { if (line.Data != null) lock (output) { output.Add(line.Data); Monitor.PulseAll(output); } };
        process.BeginOutputReadLine();
    }

    internal static string NewDir() => Directory.CreateTempSubdirectory("tml").FullName;

    /// <summary>
    /// Port 0 lets the system choose a free loopback port; the probe stops before returning so the
    /// example process can bind it.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    internal static Game Server(string options = "", string dir = null)
    {
        var game = new Game("server " + options, FreePort(), dir);
        // The server's uid is read from the first line that ends with " uid" and a number.
        game.Uid = long.Parse(game.Expect(@" uid (\d+)$").Groups[1].Value);
        return game;
    }

    internal static Game Client(Game server, string name, string options = "")
    {
        var game = new Game("client --name " + name + " " + options, server.Port);
        game.Uid = long.Parse(game.Expect(@"^Connected to server, uid (\d+)$").Groups[1].Value);
        return game;
    }

    internal void Send(string line) => process.StandardInput.WriteLine(line);

    // The next printed line matching the pattern; lines before it are passed over.
    internal Match Expect(string pattern, double seconds = 15)
    {
        Match found = Next(pattern, seconds);
        if (found == null) throw new Xunit.Sdk.XunitException("No line matching '" + pattern + "' within " + seconds + " s. Output:\n" + Output);
        return found;
    }

    internal Match Next(string pattern, double seconds)
    {
        var regex = new Regex(pattern);
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (output)
            while (true)
            {
                for (; cursor < output.Count; cursor++)
                {
                    Match match = regex.Match(output[cursor]);
                    // The return skips the loop's own increment, so the cursor is moved past the
                    // match here.
                    if (match.Success) { cursor++; return match; }
                }
                // Each pass waits only for the time left until the deadline.
                TimeSpan left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return null;
                // Monitor.Wait releases the lock while waiting. Once the process has exited, it
                // waits at most 300 ms so late output is still read, and it gives up when a wait
                // times out after exit.
                if (!Monitor.Wait(output, process.HasExited ? TimeSpan.FromMilliseconds(300) : left) && process.HasExited) return null;
            }
    }

    internal string Output { get { lock (output) return string.Join("\n", output); } }

    internal long OwnerOf(string label)
    {
        Send("owners");
        // The trailing space in the pattern keeps one label from matching a longer one that starts
        // with it.
        return long.Parse(Expect("^owner " + label + @" (\d+) ").Groups[1].Value);
    }

    // Asks for the owners until the object has the owner, or the time is up.
    internal bool Owns(string label, long uid, double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The do-while always asks at least once, even with no time given, and waits 300 ms
        // between asks.
        do
        {
            if (OwnerOf(label) == uid) return true;
            Thread.Sleep(300);
        } while (DateTime.UtcNow < until);
        return false;
    }

    // A modded client is confirmed once the server answers its config request; it asks again
    // only while it is refused at once.
    internal void Confirmed()
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            Send("tml_config HighTargetPingMs");
            // A reply naming a compatible version means the request was refused at once, so the
            // loop asks again; the admin or value replies mean the server answered.
            Match reply = Expect("admin rights|^HighTargetPingMs = |compatible TooManyLags");
            if (!reply.Value.Contains("compatible")) return;
            Thread.Sleep(200);
        }
        throw new Xunit.Sdk.XunitException("Not confirmed by the server. Output:\n" + Output);
    }

    internal int Quit()
    {
        Send("quit");
        // After 10 s the whole process tree is killed; the second wait lets ExitCode be read.
        if (!process.WaitForExit(10000)) process.Kill(true);
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        // If quitting throws, for example when writing to a closed input stream, the process is
        // killed instead.
        try { if (!process.HasExited) Quit(); }
        catch (Exception) { process.Kill(true); }
        process.Dispose();
    }
}
