using Belrivel.Passwords.UI;

namespace Belrivel.Tests.Passwords.UI;

public class QrCodeTests
{
    [Fact]
    public void PairingLinkEncodesWithFinderPatternsInTheCorners()
    {
        QrCode code = QrCode.EncodeText("belrivel://pair?c=123456&k=7K3QDABCDEFGHJKMNPQRSTVWXY", QrCode.Ecc.Medium);

        // 21 modules a side for version 1, four more per version; the light border is not counted.
        Assert.True(code.Size >= 21 && (code.Size - 17) % 4 == 0);
        foreach ((int x, int y) in new[] { (0, 0), (code.Size - 7, 0), (0, code.Size - 7) })
        {
            // Dark outer ring, light ring inside it, dark centre.
            Assert.True(code[x, y] && code[x + 6, y + 6] && code[x + 3, y + 3]);
            Assert.False(code[x + 1, y + 1]);
        }
        // The light separator beside the top-left pattern, and the one module every code has dark
        // at column 8, eight rows from the bottom: [x, y] is column then row.
        Assert.False(code[7, 0]);
        Assert.True(code[8, code.Size - 8]);
    }
}
