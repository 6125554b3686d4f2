namespace Talmezo.Connect
{
    /// <summary>
    /// Identifiers for the user (both when we had users and not).
    /// </summary>
    class UserInfo
    {
        public string Username { get; set; }
        public string Rights { get; set; }

        /// <summary>
        /// Both values are stored as given, with no checks, so null is accepted.
        /// </summary>
        public UserInfo(string username, string rights)
        {
            this.Username = username;
            this.Rights = rights;
        }
    }
}
