namespace MekmTranslator
{
    /// <summary>
    /// Labels shown in lists in place of names that are not decrypted.
    /// </summary>
    public static class CommonTranslations
    {
        public static string User = "User";
        public static string Softwareuser = "Softwareuser";
        public static string Crypted = "Crypted";
    }
}
