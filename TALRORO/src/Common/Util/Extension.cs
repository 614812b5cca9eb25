/*
 * A string hash that stays the same across processes and runs (string.GetHashCode does not on .NET),
 * for keys that are stored, such as the parent-folder id of the local lock rows.
 */
namespace TALRORO.Common.Util
{
    public static class Extension
    {
        public static int GetStableHashCode(this string str)
        {
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;
                for (int i = 0; i < str.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];
                    if (i == str.Length - 1)
                    {
                        break;
                    }
                    hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                }
                return hash1 + (hash2 * 1566083941);
            }
        }
    }
}
