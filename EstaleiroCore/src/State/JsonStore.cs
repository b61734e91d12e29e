using System.Text.Json;
using System.Text.Json.Serialization;

namespace Estaleiro.Core.State;

/// <summary>
/// Onde a gravação falhou. Aqui, aparece.
///
/// Transiente: alguém que se inscreve depois de uma falha não recebe o aviso.
/// </summary>
public static class JsonStore
{
    /// <summary>
    /// Raised outside any UI thread guarantee, while the store's lock is held.
    /// </summary>
    public static event Action<string, Exception>? Failed;

    internal static void Report(string file, Exception e) => Failed?.Invoke(file, e);
}

/// <summary>
/// Um arquivo JSON lido e gravado por inteiro. Um arquivo corrompido é guardado ao lado
/// (<c>.corrompido</c>) e vira o valor novo; uma falha de leitura impede a gravação.
/// </summary>
public sealed class JsonStore<T> where T : new()
{
    /// <summary>
    /// Enums are stored by name, so renaming an enum member breaks existing files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _file;
    private readonly object _gate = new();

    public JsonStore(string file) => _file = file;

    public T Read() => Read(out _);

    private T Read(out bool ioFailed)
    {
        ioFailed = false;
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_file)) return new T();
                // A file that holds the JSON literal null is read as a new default value and is
                // not treated as corrupt.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(_file), Json) ?? new T();
            }
            catch (JsonException)
            {
                // The corrupt file is overwritten as a backup on every failed read, so only the
                // latest corrupt copy is kept. A failed backup is ignored.
                try { File.Copy(_file, _file + ".corrompido", true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                return new T();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                JsonStore.Report(_file, e);
                // The caller gets defaults, and Update must not write them back over a file it
                // could not read.
                ioFailed = true;
                return new T();
            }
        }
    }

    public void Update(Action<T> change)
    {
        // The read, change and write all happen under one lock, so two updates through this
        // instance cannot lose each other's changes.
        lock (_gate)
        {
            var value = Read(out var ioFailed);
            // Skipping the write keeps an unreadable file intact instead of replacing it with
            // defaults.
            if (ioFailed) return;
            change(value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // The content is written in full to a temp file and then moved over the target, so
                // readers never see a half-written file.
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
                File.Move(tmp, _file, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                JsonStore.Report(_file, e);
            }
        }
    }
}
