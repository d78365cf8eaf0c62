namespace CalvoLio.libCalvoLio.Tools
{
    /// <summary>
    /// An account the login dialog remembers; the password hash is kept only when saveHash is set.
    /// </summary>
    public class SavedAccount
    {
        public string email;
        public bool autoLogin;
        public int userID;
        public bool saveHash;
        public string passwordHash;

        public bool hasSavedHash()
        {
            return saveHash && !string.IsNullOrEmpty(passwordHash);
        }
    }
}
