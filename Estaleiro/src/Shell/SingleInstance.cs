using System.IO;
using System.IO.Pipes;
using System.Windows;
using PowerClaude;

namespace Estaleiro.Shell;

/// <summary>Uma instância só: a segunda cópia entrega seus argumentos à primeira por um pipe nomeado e sai.</summary>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = "Local\\Estaleiro";
    private const string PipeName = "Estaleiro.Focus";
    public const string UpdateArg = "--atualizar";

    private readonly Mutex _mutex;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// Returns the owner of the mutex, or null when another copy already runs and this one should
    /// exit after forwarding its arguments.
    /// </summary>
    public static SingleInstance? TryAcquire(string[] args)
    {
        Mutex mutex;
        bool created;
        try
        {
            // initiallyOwned makes the first copy hold the mutex until Dispose releases it.
            mutex = new Mutex(true, MutexName, out created);
        }
        catch (UnauthorizedAccessException)
        {
            return Forward(args); // o mutex já existe em outro processo: ali é que vai o pedido
        }
        if (created)
            return new SingleInstance(mutex);
        mutex.Dispose();
        return Forward(args); // a segunda cópia só entrega o recado e se vai
    }

    private static SingleInstance? Forward(string[] args)
    {
        try
        {
            using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.Out);
            // Waits at most two seconds, so a first copy that is stuck does not keep this copy
            // open.
            pipe.Connect(2000);
            using StreamWriter writer = new(pipe);
            writer.WriteLine(string.Join('\x1f', args)); // separador que nenhum caminho leva
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // a primeira cópia não respondeu: o recado se perde
        }
        return null;
    }

    /// <summary>Escuta os recados das segundas cópias e os passa à janela principal.</summary>
    public async Task ListenAsync(Action<string[]> onArgs)
    {
        // The server accepts one client at a time. A new server is made for each message, and the
        // loop never ends, so the caller must not expect this task to finish.
        while (true)
        {
            await using NamedPipeServerStream server = new(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync();
                using StreamReader reader = new(server);
                string? line = await reader.ReadLineAsync();
                // A connection that closes without a line arrives as an empty argument list.
                // RemoveEmptyEntries also drops arguments that were empty strings.
                onArgs(line is null ? [] : line.Split('\x1f', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (IOException)
            {
                // conexão interrompida: zera e escuta outra vez
            }
        }
    }

    /// <summary>O id que segue `--focus` nos argumentos, só se for um Guid válido.</summary>
    public static Guid? FocusArg(string[] args)
    {
        int i = Array.IndexOf(args, "--focus");
        // Yields null when "--focus" is missing, is the last argument, or is followed by something
        // that is not a Guid.
        return i < 0 || i + 1 >= args.Length || !Guid.TryParse(args[i + 1], out Guid id) ? null : id;
    }

    public void Dispose()
    {
        // ReleaseMutex must run on the thread that created the mutex in TryAcquire, or it throws.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
