namespace Cydemex.TalroZa.Tools.Settings
{
    /// <summary>
    /// Det system som servern kör för; DataConnectionManager.BuildConnectionString namnger 0 och 1.
    /// </summary>
    public enum EnumAktivtSystem
    {
        aktivtSystemTalroZa = 0,
        aktivtSystemEntre = 1
    }
}
