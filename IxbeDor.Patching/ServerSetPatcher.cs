using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace IxbeDor.Patching;

/// <summary>
/// Points the client's server list, system/serverset.txt, at the resolved game server.
/// </summary>
public static class ServerSetPatcher
{
    private static readonly Regex Ipv4 = new(
        @"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?!\.?\d)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Latin-1 maps each byte to one character and back, so every byte other than the addresses
    /// stays as it was, whatever the file's code page.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    public static async Task PatchFileAtomicallyAsync(string root, IPAddress address, CancellationToken cancellationToken)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("Адрес игрового сервера должен быть IPv4.", nameof(address));
        var path = PathSecurity.ResolveUnderRoot(root, "system/serverset.txt", allowLeafSymlink: false);
        if (!File.Exists(path))
            throw new FileNotFoundException("Не найден system/serverset.txt.", path);
        var text = Latin1.GetString(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        if (!Ipv4.IsMatch(text))
            throw new InvalidDataException("В system/serverset.txt нет IPv4-адреса.");
        var patched = Ipv4.Replace(text, address.ToString());
        await AtomicFile.WriteAsync(path, Latin1.GetBytes(patched), cancellationToken).ConfigureAwait(false);
    }
}
