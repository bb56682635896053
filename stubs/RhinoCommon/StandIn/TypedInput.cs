// Stands in for Rhino's command line input: the answers typed at the stand-in program's console, or queued by whoever
// drives it. Namespace Rhino.StandIn is the stand-in's own.
using System.Collections.Concurrent;
using System.Text;

namespace Rhino.StandIn;

public static class TypedInput
{
    private static readonly object Gate = new();
    private static LinkedList<string> _pending = new();
    private static BlockingCollection<string?>? _lines;

    /// <summary>Whether answers not already queued are read from the console; off unless the host attaches.</summary>
    public static bool UseConsole { get; set; }

    /// <summary>Queues typed answers, each as if typed and followed by Enter.</summary>
    public static void Type(params string[] answers)
    {
        lock (Gate)
            foreach (var answer in answers) _pending.AddLast(answer);
    }

    public static int Pending
    {
        get { lock (Gate) return _pending.Count; }
    }

    /// <summary>Drops the queued answers.</summary>
    public static void Clear()
    {
        lock (Gate) _pending.Clear();
    }

    /// <summary>Swaps the queued answers for others; gives back the ones that were queued.</summary>
    internal static LinkedList<string> Swap(LinkedList<string> pending)
    {
        lock (Gate)
        {
            var old = _pending;
            _pending = pending;
            return old;
        }
    }

    /// <summary>The next word: a queued one, else the words of a new line read from the console. Null at the end of input.</summary>
    public static string? Next(string prompt)
    {
        if (TakeQueued(prompt) is { } queued) return queued;
        var line = ReadLine(prompt);
        if (line is null) return null;
        var words = Words(line);
        if (words.Count == 0) return "";
        lock (Gate)
            for (var i = words.Count - 1; i > 0; i--) _pending.AddFirst(words[i]);
        return words[0];
    }

    /// <summary>A queued word, else a whole line read from the console.</summary>
    public static string? NextLine(string prompt) => TakeQueued(prompt) ?? ReadLine(prompt);

    /// <summary>The next queued word, without showing it; null when none is queued.</summary>
    internal static string? Take() => TakeQueued(null);

    private static string? TakeQueued(string? prompt)
    {
        string answer;
        lock (Gate)
        {
            if (_pending.Count == 0) return null;
            answer = _pending.First!.Value;
            _pending.RemoveFirst();
        }
        if (prompt is not null) Console.Out.WriteLine($"{prompt}: {answer}");
        return answer;
    }

    /// <summary>A line from the console, pumping the UI thread's work while waiting. Null at the end of input.</summary>
    public static string? ReadLine(string prompt)
    {
        if (!UseConsole) return null;
        Console.Out.Write(prompt + ": ");
        Console.Out.Flush();
        var lines = Lines();
        while (true)
        {
            if (lines.TryTake(out var line, 50))
            {
                if (line is null) lines.Add(null);
                // Piped input is not echoed by a terminal, so the transcript shows it here.
                else if (Console.IsInputRedirected) Console.Out.WriteLine(line);
                return line;
            }
            if (lines.IsCompleted) return null;
            Host.Pump();
        }
    }

    private static BlockingCollection<string?> Lines()
    {
        lock (Gate)
        {
            if (_lines is not null) return _lines;
            _lines = new BlockingCollection<string?>();
            var lines = _lines;
            new Thread(() =>
            {
                while (true)
                {
                    var line = Console.In.ReadLine();
                    lines.Add(line);
                    if (line is null) return;
                }
            }) { IsBackground = true, Name = "command line" }.Start();
            return lines;
        }
    }

    /// <summary>Splits a line into words at spaces, keeping "quoted text" as one word.</summary>
    public static List<string> Words(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var quoted = false;
        var any = false;
        foreach (var c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(word.ToString());
                word.Clear();
                any = false;
                continue;
            }
            word.Append(c);
            any = true;
        }
        if (any) words.Add(word.ToString());
        return words;
    }
}
