namespace Internal.Assets.Loader
{
    /// <summary>
    /// The servers' addresses and credentials, each read from a setting of the environment
    /// (named in the README); null when the setting is not there.
    /// </summary>
    public static class Git
    {
        // MySQL connection string.
        public static string GetCoString() => Environment.GetEnvironmentVariable("QRXPRESS_DB");

        // Host whose port 443 tells that the backend can be reached.
        public static string GetMString() => Environment.GetEnvironmentVariable("QRXPRESS_HOST");

        // Mail domain: the SMTP server is "smtp." + this.
        public static string GetHString() => Environment.GetEnvironmentVariable("QRXPRESS_MAIL_DOMAIN");

        // Sender and support address.
        public static string GetSString() => Environment.GetEnvironmentVariable("QRXPRESS_MAIL");

        // Sender's password.
        public static string GetFString() => Environment.GetEnvironmentVariable("QRXPRESS_MAIL_PASSWORD");

        // Version file, without "https://" and ".txt".
        public static string GetMvString() => Environment.GetEnvironmentVariable("QRXPRESS_VERSION_FILE");
    }
}
