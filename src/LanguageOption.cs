namespace SurfsharkGuardianNative
{
    /// <summary>
    /// One entry of the language list: the code stored in the settings and the name shown.
    /// </summary>
    internal sealed class LanguageOption
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
