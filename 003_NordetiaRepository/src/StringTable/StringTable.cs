// Stand-in for the class that hides the program's own strings (called as StringTable.StringTable,
// Strings2.StringTable and StringTables.Strings in the sources; those callers point here). The real
// strings are not decoded or replaced: each call returns a placeholder made from the number alone.
namespace StringTable
{
    public static class StringTable
    {
        public static string GetResourceString(int id)
        {
            return "#" + id;
        }
    }
}
