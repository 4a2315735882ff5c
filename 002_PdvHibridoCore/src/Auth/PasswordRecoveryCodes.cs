using System.Security.Cryptography;
using System.Text;

namespace PdvHibrido.Core.Auth;

/// <summary>
/// Recuperação "offline" de senha: o suporte gera, por telefone, um código de
/// liberação que vale só para a máquina do cliente e por uma janela curta de
/// tempo. O código é derivado do código de máquina, que o cliente lê na tela.
/// Código velho ou de outra máquina não abre nada.
/// </summary>
public static class PasswordRecoveryCodes
{
    /// <summary>Segredo do instalador.</summary>
    private static readonly byte[] Key =
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");

    public const int WindowSeconds = 900;

    public const string SupportArgument = "--liberacao";

    /// <summary>
    /// 32 symbols, one per 5-bit value. I, L, O and U are absent, so Normalize's I/L→1 and O→0
    /// mapping cannot turn one valid code into another.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Código que identifica a máquina: a impressão digital normalizada e
    /// codificada — 8 caracteres agrupados. Determinístico sem persistir nada.
    /// </summary>
    public static string MachineCode(string fingerprint)
    {
        // The fingerprint is trimmed and lower-cased before hashing, so case or surrounding spaces
        // do not change the machine code; a null fingerprint hashes as empty.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("pdv-maquina|" + (fingerprint ?? string.Empty).Trim().ToLowerInvariant()));
        // Only the first 5 hash bytes (40 bits) are used, giving 8 characters of 5 bits each.
        return Group(Encode40(hash));
    }

    /// <summary>Código de liberação desta máquina para a janela <paramref name="window"/>.</summary>
    private static string UnlockCode(string machineCode, long window)
    {
        // The machine code is normalized first, so "abcd-efgh" and "ABCDEFGH" yield the same
        // unlock code; the window number is part of the MAC input, so each 900-second window has
        // its own code.
        var data = Encoding.UTF8.GetBytes("pdv-liberacao|" + Normalize(machineCode) + "|" + window);
        return Group(Encode40(HMACSHA256.HashData(Key, data)));
    }

    public static string UnlockCode(string machineCode, DateTimeOffset utc) =>
        UnlockCode(machineCode, Window(utc));

    /// <summary>
    /// Confere digitação (aceita o erro crônico I/L→1, O→0), com janela anterior
    /// e seguinte; comparação em tempo constante.
    /// </summary>
    public static bool Matches(string machineCode, string typedCode, DateTimeOffset utc)
    {
        // Typed codes go through the same normalization as the expected ones, so hyphens, spaces,
        // case and I/L/O typos do not cause a mismatch.
        var typed = Normalize(typedCode);
        if (typed.Length != 8)
        {
            return false;
        }

        var window = Window(utc);
        // Windows w-1, w and w+1 are accepted. A code issued in one window keeps working through
        // the next one, so it lives at least 15 and up to about 30 minutes and tolerates small
        // clock differences.
        for (var delta = -1; delta <= 1; delta++)
        {
            var expected = Normalize(UnlockCode(machineCode, window + delta));
            // Comparação em tempo constante: "==" de string vaza o tempo até o
            // primeiro caractere diferente.
            if (FixedEquals(typed, expected))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Entrada do modo suporte: <c>Padaria.exe --liberacao &lt;codigo-da-maquina&gt;</c>
    /// mostra o código do momento para a cliente ler no telefone. Retorna falso, com
    /// <paramref name="message"/> vazio, quando não é o argumento de suporte.
    /// </summary>
    public static bool TrySupportMessage(string[] args, DateTimeOffset utc, out string message)
    {
        // The flag may appear anywhere in args and is matched ignoring case; only the argument
        // right after it is read as the machine code.
        var index = Array.FindIndex(args, a => string.Equals(a, SupportArgument, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            message = string.Empty;
            return false;
        }

        // When the flag is present but the code is missing or not 8 characters after
        // normalization, the result is still true, with usage text as the message.
        if (index + 1 >= args.Length || Normalize(args[index + 1]).Length != 8)
        {
            message = "Informe o código da máquina: Padaria.exe " + SupportArgument + " XXXX-XXXX";
            return true;
        }

        // The code is re-grouped as XXXX-XXXX for display; UnlockCode normalizes it again, so the
        // grouping does not change the result.
        var machine = Group(Normalize(args[index + 1]));
        message = $"Código de liberação para {machine}:\n\n{UnlockCode(machine, utc)}\n\nVálido por cerca de 15 minutos, só nesta máquina.";
        return true;
    }

    /// <summary>
    /// Integer division gives 900-second buckets. For example, 1800 s after the epoch is window 2,
    /// and 2699 s is still window 2.
    /// </summary>
    public static long Window(DateTimeOffset utc) => utc.ToUnixTimeSeconds() / WindowSeconds;

    /// <summary>
    /// Reads the first 5 bytes big-endian into 40 bits, then fills the 8 characters from the right,
    /// 5 bits per character (0-31), taken as indexes into Alphabet. The hash must be at least 5
    /// bytes long.
    /// </summary>
    private static string Encode40(byte[] hash)
    {
        ulong acc = 0;
        for (var index = 0; index < 5; index++)
        {
            acc = (acc << 8) | hash[index];
        }

        var chars = new char[8];
        for (var index = 7; index >= 0; index--)
        {
            chars[index] = Alphabet[(int)(acc & 31)];
            acc >>= 5;
        }

        return new string(chars);
    }

    /// <summary>Maiúsculas, sem espaços/hífens, aceitando o erro crônico I/L→1 e O→0 na digitação.</summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var s = new StringBuilder(raw.Length);
        foreach (var c in raw.Trim().ToUpperInvariant())
        {
            // Only plain spaces and hyphens are dropped; any other character stays and makes the
            // length check fail.
            if (c is ' ' or '-')
            {
                continue;
            }

            s.Append(c switch
            {
                'I' => '1',
                'L' => '1',
                'O' => '0',
                _ => c
            });
        }

        return s.ToString();
    }

    /// <summary>
    /// Only 8-character strings are grouped; other lengths come back unchanged.
    /// </summary>
    private static string Group(string eight) => eight.Length == 8 ? eight[..4] + "-" + eight[4..] : eight;

    /// <summary>
    /// The length check comes first because FixedTimeEquals requires equal-length inputs.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var a = Encoding.UTF8.GetBytes(left);
        var b = Encoding.UTF8.GetBytes(right);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
