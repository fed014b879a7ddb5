// Stand-in for DotNetDBF's DBFField: a column's name, type, width and decimals.
namespace DotNetDBF
{
    public class DBFField
    {
        public DBFField(string name, NativeDbType type)
            : this(name, type, type == NativeDbType.Date ? 8 : 1, 0)
        {
        }

        public DBFField(string name, NativeDbType type, int length, int decimals)
        {
            // A descriptor holds at most 10 characters of the name; a longer one is refused.
            if (name.Length > 10)
                throw new System.ArgumentException("The field name " + name + " is longer than 10 characters");
            Name = name;
            DataType = type;
            FieldLength = length;
            DecimalCount = decimals;
        }

        public string Name { get; }
        public NativeDbType DataType { get; }
        public int FieldLength { get; }
        public int DecimalCount { get; }
    }
}
