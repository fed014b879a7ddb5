// Stand-in for Zen.Barcode's BarcodeDrawFactory: hands out the EAN-13 drawer with its check digit.
namespace Zen.Barcode
{
    public static class BarcodeDrawFactory
    {
        public static CodeEan13BarcodeDraw CodeEan13WithChecksum { get; } = new CodeEan13BarcodeDraw();
    }
}
