/*
 * Wraps the PlugPag native library in P/Invoke calls for a card terminal reached over a Bluetooth
 * serial port. Prepare must run first. It finds a folder holding both the library and its driver,
 * points the Windows loader at that folder, and installs a one-time DllImport resolver so the
 * imports load from there. Configure then opens the COM connection and registers the app name and
 * version. Pay, Refund and LastApproved each hand the library a zeroed unmanaged block laid out by
 * ResultFields, then parse its fixed-width fields into a NativeResult before the block is freed.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using PdvHibrido.Core.Integrations;

namespace PdvHibrido.Infrastructure.Integrations.PagBank;

/// <summary>
/// PInvoke direto para PPPagSeguro.dll.
///
/// A biblioteca nativa e carregada sob demanda: da pasta do executavel
/// (AppContext.BaseDirectory), da pasta plugpag ao lado dele ou da pasta plugpag
/// do diretorio de dados.
/// </summary>
internal static class PlugPagNative
{
    public const string LibraryName = "PPPagSeguro.dll";
    public const string DriverName = "BTSerial.dll";
    public const int RetOk = 0;

    /// <summary>
    /// These are the sizes of the fixed input buffers, and Fixed always keeps one trailing zero
    /// byte, so a COM port name fits at most 8 characters.
    /// </summary>
    private const int ComPortLen = 9;
    private const int AmountLen = 33;
    private const int UserReferenceLen = 11;
    private const int AppNameLen = 26;
    private const int AppVersionLen = 11;

    /// <summary>
    /// This is the layout of the native result block in declaration order, and each offset is the
    /// running sum of the sizes before it. For example, rawBuffer fills bytes 0 to 65542 and
    /// message starts at 65543. The order and sizes must match the native structure, or every field
    /// after a mismatch is read from the wrong offset.
    /// </summary>
    private static readonly (string Name, int Size)[] ResultFields =
    {
        ("rawBuffer", 65543), ("message", 1024), ("transactionCode", 33),
        ("date", 11), ("time", 9), ("hostNsu", 13), ("cardBrand", 31),
        ("bin", 7), ("holder", 5), ("userReference", 11), ("terminalSerialNumber", 66),
    };
    private static readonly int ResultSize = ResultFields.Sum(f => f.Size);
    private static readonly object ResolverLock = new();
    /// <summary>
    /// The flag is guarded by ResolverLock. SetDllImportResolver can be set only once per assembly,
    /// so the flag stops a second Prepare from calling it again.
    /// </summary>
    private static bool _resolverInstalled;
    private static string? _libraryDirectory;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint GetVersionLib();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int InitBTConnection(byte[] comPort);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SetVersionName(byte[] appName, byte[] version);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SimplePaymentTransaction(int paymentMethod, int installmentType,
        uint installments, byte[] amount, byte[] userReference, nint result);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CancelTransaction(nint result);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetLastApprovedTransactionStatus(nint result);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void UnloadDriverConnection();

    /// <summary>
    /// FindLibraryDirectory takes the first folder in this order that has both DLLs.
    /// </summary>
    public static IEnumerable<string> CandidateDirectories(string dataDirectory)
    {
        yield return AppContext.BaseDirectory;
        yield return Path.Combine(AppContext.BaseDirectory, "plugpag");
        yield return Path.Combine(dataDirectory, "plugpag");
    }

    public static string? FindLibraryDirectory(string dataDirectory) =>
        CandidateDirectories(dataDirectory).FirstOrDefault(d =>
            File.Exists(Path.Combine(d, LibraryName)) && File.Exists(Path.Combine(d, DriverName)));

    /// <summary>
    /// Procura a PlugPag, aponta o carregador do Windows para ela e redireciona as
    /// declarações DllImport deste assembly para a pasta encontrada.
    /// </summary>
    public static bool Prepare(string dataDirectory, out string? directory)
    {
        // A folder with only one of PPPagSeguro.dll and BTSerial.dll is skipped.
        directory = FindLibraryDirectory(dataDirectory);
        if (directory is null) return false;

        lock (ResolverLock)
        {
            // A later Prepare with another folder changes the path that Resolve uses for later
            // resolutions.
            _libraryDirectory = directory;
            // This lets the native library find BTSerial.dll in the same folder when it loads its
            // driver.
            SetDllDirectory(directory);
            if (!_resolverInstalled)
            {
                NativeLibrary.SetDllImportResolver(typeof(PlugPagNative).Assembly, Resolve);
                _resolverInstalled = true;
            }
        }

        return true;
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        // Only the PlugPag library is redirected. Returning zero for other names, or before any
        // Prepare, leaves them to the runtime's default probing.
        if (!string.Equals(name, LibraryName, StringComparison.OrdinalIgnoreCase) ||
            _libraryDirectory is null) return nint.Zero;

        return NativeLibrary.TryLoad(Path.Combine(_libraryDirectory, LibraryName), out var handle) ? handle : nint.Zero;
    }

    public static string? GetVersion()
    {
        var ptr = GetVersionLib();
        // The pointer refers to a string owned by the library, so it is only read and never freed
        // here.
        return ptr == nint.Zero ? null : Marshal.PtrToStringAnsi(ptr);
    }

    public static int Configure(string comPort, string appName, string appVersion)
    {
        // The return code of InitBTConnection is not passed on, so the caller sees only the result
        // of SetVersionName.
        InitBTConnection(Fixed(comPort, ComPortLen));
        return SetVersionName(Fixed(appName, AppNameLen), Fixed(appVersion, AppVersionLen));
    }

    public static (int ReturnCode, NativeResult Result) Pay(
        TerminalCardType type, int installments, decimal amount, string reference)
    {
        // The amount goes as a string of whole cents. For example, 12.345m times 100 is 1234.5,
        // which decimal.Round rounds to even as 1234 and sends as "1234".
        var cents = ((long)decimal.Round(amount * 100m, 0)).ToString(CultureInfo.InvariantCulture);
        // The type is 1 for a single payment and 2 for more than one installment. Zero or negative
        // counts are sent as 1 installment.
        var installmentType = installments > 1 ? 2 : 1;

        return WithResult(ptr => SimplePaymentTransaction((int)type, installmentType,
            (uint)Math.Max(1, installments), Fixed(cents, AmountLen), Fixed(reference, UserReferenceLen), ptr));
    }

    public static (int ReturnCode, NativeResult Result) Refund() =>
        WithResult(CancelTransaction);

    public static (int ReturnCode, NativeResult Result) LastApproved() =>
        WithResult(GetLastApprovedTransactionStatus);

    public static void Unload()
    {
        try { UnloadDriverConnection(); } catch { }
    }

    private static (int, NativeResult) WithResult(Func<nint, int> call)
    {
        // The block is zeroed first so fields the library leaves untouched read as empty strings.
        // The NativeResult is built before the finally block frees the memory, and the memory is
        // freed even if the call throws.
        var ptr = Marshal.AllocHGlobal(ResultSize);
        try
        {
            Marshal.Copy(new byte[ResultSize], 0, ptr, ResultSize);
            var code = call(ptr);
            return (code, ReadResult(ptr));
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static NativeResult ReadResult(nint ptr)
    {
        var fields = new Dictionary<string, string>();
        var offset = 0;
        foreach (var (name, size) in ResultFields)
        {
            // rawBuffer is not read, but its size still advances the offset for the fields after
            // it.
            if (name != "rawBuffer") fields[name] = ReadAnsi(ptr + offset, size);
            offset += size;
        }

        return new NativeResult(
            fields["message"], fields["transactionCode"], fields["date"], fields["time"],
            fields["hostNsu"], fields["cardBrand"], fields["bin"], fields["holder"],
            fields["userReference"], fields["terminalSerialNumber"]);
    }

    private static string ReadAnsi(nint ptr, int size)
    {
        var buffer = new byte[size];
        Marshal.Copy(ptr, buffer, 0, size);
        // The text ends at the first zero byte, or at the full width if there is none. Each byte
        // is decoded as Latin-1 and the result is trimmed.
        var nul = Array.IndexOf(buffer, (byte)0);
        return Encoding.Latin1.GetString(buffer, 0, nul < 0 ? size : nul).Trim();
    }

    internal static byte[] Fixed(string value, int size)
    {
        var buffer = new byte[size];
        var bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
        // At most size minus 1 bytes are copied, so the last byte stays zero and longer values are
        // cut. For example, a 12-character reference in an 11-byte buffer keeps its first 10
        // characters. Encoding.ASCII turns non-ASCII characters into question marks.
        Array.Copy(bytes, buffer, Math.Min(bytes.Length, size - 1));
        return buffer;
    }

    // Códigos de retorno da biblioteca.
    public static readonly IReadOnlyDictionary<int, string> ErrorMessages =
        new Dictionary<int, string>
        {
            [-1001] = "Buffer de resposta insuficiente.",
            [-1002] = "Parametro nulo enviado a biblioteca.",
            [-1003] = "Maquininha nao esta pronta. Verifique se esta ligada, pareada e na tela inicial.",
            [-1004] = "Transacao negada.",
            [-1005] = "Resposta da maquininha invalida.",
            [-1006] = "Valor invalido.",
            [-1007] = "Valor total invalido.",
            [-1008] = "Codigo de venda invalido.",
            [-1009] = "Estrutura de resultado invalida.",
            [-1010] = "Driver Bluetooth da PlugPag (BTSerial.dll) nao encontrado.",
            [-1011] = "Falha no driver Bluetooth da PlugPag.",
            [-1012] = "Formato de valor invalido.",
            [-1013] = "Codigo de venda com tamanho invalido.",
            [-1014] = "Buffer invalido.",
            [-1015] = "Nome do aplicativo invalido.",
            [-1016] = "Versao do aplicativo invalida.",
            [-1017] = "Nome/versao do aplicativo nao informados.",
            [-1018] = "A maquininha nao retornou dados da transacao.",
            [-1019] = "Falha de comunicacao com a maquininha. Confira o Bluetooth, a porta COM e se ela esta ligada e perto do computador.",
            [-1020] = "A porta COM esta em uso por outro programa.",
            [-1999] = "Erro desconhecido na maquininha.",
        };
}

/// <summary>
/// Holds the trimmed text fields that ReadResult takes from the native result block, with an empty
/// string for any field the library left blank.
/// </summary>
internal sealed record NativeResult(string Message, string TransactionCode, string Date, string Time,
    string HostNsu, string CardBrand, string Bin, string Holder, string UserReference, string TerminalSerial);
