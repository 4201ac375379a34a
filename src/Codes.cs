namespace TelviVan
{
    /// <summary>The customers' discount codes: 4 digits.</summary>
    internal static class Codes
    {
        public static bool Valid(string code)
        {
            if (code == null || code.Length != 4) return false;
            foreach (char c in code)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>A digit of any numeral set as its ASCII digit; '\0' for anything else.</summary>
        public static char Normalize(char ch)
        {
            return char.IsDigit(ch) ? (char)('0' + (int)char.GetNumericValue(ch)) : '\0';
        }
    }
}
