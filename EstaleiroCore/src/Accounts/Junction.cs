using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Estaleiro.Core.Accounts;

/// <summary>Junction NTFS (mount point), criada com FSCTL_SET_REPARSE_POINT.</summary>
public static class Junction
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
                                             uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuffer, int inSize,
                                       IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

    /// <summary>Cria (ou refaz) a junction do caminho <paramref name="link"/>.</summary>
    public static void Create(string link, string target)
    {
        link = Path.GetFullPath(link);
        target = Path.GetFullPath(target).TrimEnd('\\');
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        Directory.CreateDirectory(link);      // materializa o slot
        try
        {
            // Access 0 share: no other handle may be open while the reparse data is set.
            using var h = CreateFileW(link, 0x40000000,   // GENERIC_WRITE
                                      0, IntPtr.Zero,
                                      3,                  // OPEN_EXISTING
                                      0x02200000,         // FILE_FLAG_BACKUP_SEMANTICS | OPEN_REPARSE_POINT
                                      IntPtr.Zero);
            if (h.IsInvalid) throw new Win32Exception();
            // The substitute name needs the \??\ NT prefix; the print name is the plain path.
            var mount = MountPointBuffer(@"\??\" + target, target);
            if (!DeviceIoControl(h, 0x900A4 /* FSCTL_SET_REPARSE_POINT */, mount, mount.Length,
                                 IntPtr.Zero, 0, out _, IntPtr.Zero))
                throw new Win32Exception();
        }
        catch (Win32Exception e)
        {
            // slot limpo se não virou junction; o erro sobe ao chamador
            try { Directory.Delete(link, recursive: false); } catch (IOException) { }
            throw new IOException($"Não consegui criar o link {link} → {target}: {e.Message}", e);
        }
        // Checked again after the call, since a successful ioctl alone does not confirm a readable
        // target.
        if (!IsJunction(link)) throw new IOException($"Não consegui criar o link {link} → {target}.");
    }

    /// <summary>Reparse point MOUNT_POINT_REPARSE_DATA_BUFFER v1.</summary>
    static byte[] MountPointBuffer(string substitute, string print)
    {
        var sub = Encoding.Unicode.GetBytes(substitute);
        var pri = Encoding.Unicode.GetBytes(print);
        // 16 bytes of header (8 generic + 4 offset/length pairs of 2 bytes), then each name plus a
        // 2-byte null terminator. For "C:\x": sub = 14 bytes, pri = 8, total 16+14+2+8+2 = 42.
        var buf = new byte[16 + sub.Length + 2 + pri.Length + 2];
        BitConverter.GetBytes(0xA0000003u).CopyTo(buf, 0);               // IO_REPARSE_TAG_MOUNT_POINT
        // The length excludes the 8-byte tag/length/reserved header: 42 - 8 = 34.
        BitConverter.GetBytes((ushort)(buf.Length - 8)).CopyTo(buf, 4);  // ReparseDataLength
        // Reserved 0 (buf já é zerado)
        BitConverter.GetBytes((ushort)sub.Length).CopyTo(buf, 10);       // SubstituteNameLength
        // Skips the substitute name and its null terminator; SubstituteNameOffset stays 0.
        BitConverter.GetBytes((ushort)(sub.Length + 2)).CopyTo(buf, 12); // PrintNameOffset
        BitConverter.GetBytes((ushort)pri.Length).CopyTo(buf, 14);       // PrintNameLength
        sub.CopyTo(buf, 16);
        pri.CopyTo(buf, 16 + sub.Length + 2);
        return buf;
    }

    /// <summary>True se <paramref name="path"/> existe e é reparse point com alvo.</summary>
    public static bool IsJunction(string path)
    {
        try { var d = new DirectoryInfo(path); return d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint) && d.LinkTarget is not null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Alvo da junction em <paramref name="path"/> (sem o "\??\" que o Windows põe na frente); null se não for junction.</summary>
    public static string? TargetOf(string path)
    {
        if (!IsJunction(path)) return null;
        var t = new DirectoryInfo(path).LinkTarget!;
        return t.StartsWith(@"\??\", StringComparison.Ordinal) ? t[4..] : t;
    }

    /// <summary>Apaga o link sem tocar no que está do outro lado.</summary>
    public static void Remove(string link)
    {
        if (!IsJunction(link)) throw new IOException(link + " não é um link; nada foi apagado.");
        // A non-recursive delete removes only the reparse point; the target's contents stay
        // untouched.
        Directory.Delete(link, recursive: false);
    }
}
