// Stand-in for Spire.Xls's ExcelVersion and FileFormat: the one format read and the one written.
namespace Spire.Xls
{
    public enum ExcelVersion
    {
        Version2016
    }

    public enum FileFormat
    {
        PDF
    }
}
