namespace Cydemex.TalroZa.Tools.Settings
{
    /// <summary>
    /// Källan som en användare loggar in genom; skickas som talvärde till spiRegistreraAnv.
    /// Okänd är 0, standardvärdet för ett fält som inte satts.
    /// </summary>
    public enum EnumInloggningsTyp
    {
        inloggningsTypOkant = 0,
        inloggningsTypKlient = 1,
        inloggningsTypWebb = 2,
        inloggningsTypTjanst = 3
    }
}
