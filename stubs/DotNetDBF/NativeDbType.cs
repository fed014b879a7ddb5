// Stand-in for DotNetDBF's NativeDbType: the field types DRAROLIO.Core uses, by their dBase letter.
namespace DotNetDBF
{
    public enum NativeDbType : byte
    {
        Char = (byte)'C',
        Date = (byte)'D',
        Logical = (byte)'L',
        Numeric = (byte)'N',
        // dBase III keeps every number as text, so a double is written as a Numeric field with
        // its decimals.
        Double = (byte)'O'
    }
}
