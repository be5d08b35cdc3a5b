namespace Cydemex.TalroZa.Tools.Settings
{
    /// <summary>
    /// Inställningar som gäller hela processen.
    /// </summary>
    public static class SessionManagementStaticSettings
    {
        private static EnumInloggningsTyp m_LoggningsKalla = EnumInloggningsTyp.inloggningsTypOkant;

        /// <summary>
        /// Inloggningskällan som varje ny DataConnectionManager registrerar användaren med.
        /// </summary>
        public static EnumInloggningsTyp LoggningsKalla
        {
            get { return m_LoggningsKalla; }
            set { m_LoggningsKalla = value; }
        }
    }
}
