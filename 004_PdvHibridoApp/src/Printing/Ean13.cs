namespace PdvHibrido.App.Printing;

/// <summary>Codificação EAN-13 em módulos (barra escura = true) para desenhar o código de barras.</summary>
public static class Ean13
{
    private static readonly string[] L = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] G = ["0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111"];
    private static readonly string[] R = ["1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100"];
    // Paridade L/G dos seis primeiros dígitos, escolhida pelo dígito inicial.
    private static readonly string[] Parity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    /// <summary>Os 95 módulos do código, ou null quando não é um EAN-13 válido (13 dígitos com dígito verificador certo).</summary>
    public static bool[]? Modules(string? barcode)
    {
        var code = barcode?.Trim();
        if (code is null || code.Length != 13 || !code.All(char.IsAsciiDigit)) return null;
        var digits = code.Select(c => c - '0').ToArray();
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += digits[i] * (i % 2 == 0 ? 1 : 3);
        if ((10 - sum % 10) % 10 != digits[12]) return null;

        var bits = new System.Text.StringBuilder("101");
        var parity = Parity[digits[0]];
        for (var i = 1; i <= 6; i++) bits.Append(parity[i - 1] == 'L' ? L[digits[i]] : G[digits[i]]);
        bits.Append("01010");
        for (var i = 7; i <= 12; i++) bits.Append(R[digits[i]]);
        bits.Append("101");
        return bits.ToString().Select(c => c == '1').ToArray();
    }
}
