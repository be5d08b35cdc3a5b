namespace Cydemex.TalroZa.Tools.Misc
{
    public static class StringTools
    {
        /// <summary>
        /// Returns the first Length characters, or the whole string when it is shorter.
        /// </summary>
        public static string Left(string Text, int Length)
        {
            return Text.Length <= Length ? Text : Text.Substring(0, Length);
        }
    }
}
