using System.Collections;
using QRCoder;

namespace Belrivel.Passwords.UI;

/// <summary>A QR code's dark and light modules, made by QRCoder; [x, y] is true for a dark module.</summary>
internal sealed class QrCode
{
    public enum Ecc { Low, Medium, Quartile, High }

    private readonly List<BitArray> _rows;
    private readonly int _quiet;

    /// <summary>Modules per side, without the light border.</summary>
    public int Size { get; }

    private QrCode(List<BitArray> rows, int size)
    {
        _rows = rows;
        Size = size;
        // QRCoder's matrix already carries a light border; callers draw their own, so it is skipped here.
        _quiet = (rows.Count - size) / 2;
    }

    public bool this[int x, int y] => _rows[y + _quiet][x + _quiet];

    public static QrCode EncodeText(string text, Ecc ecc)
    {
        QRCodeGenerator.ECCLevel level = ecc switch
        {
            Ecc.Low => QRCodeGenerator.ECCLevel.L,
            Ecc.Quartile => QRCodeGenerator.ECCLevel.Q,
            Ecc.High => QRCodeGenerator.ECCLevel.H,
            _ => QRCodeGenerator.ECCLevel.M,
        };
        using QRCodeData data = QRCodeGenerator.GenerateQrCode(text, level);
        // Version 1 is 21 modules a side, and each version adds 4.
        return new QrCode(data.ModuleMatrix.Select(r => new BitArray(r)).ToList(), 17 + 4 * data.Version);
    }
}
