// Identità compilata per ogni eseguibile. La pagina non può scegliere
// un’applicazione diversa aggiungendo parametri.
internal static class Edition
{
    /// <summary>
    /// Id feeds the start URL's app parameter and Can's checks; Name goes into the window title.
    /// </summary>
    public static readonly string Id = "impara-pc";
    public static readonly string Group = "extra";
    public static readonly string Name = "PC Basics";
}
